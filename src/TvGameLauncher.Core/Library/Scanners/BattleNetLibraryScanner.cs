/*
 * Finds installed Battle.net games by walking the LocalMachine uninstall roots from
 * LibraryScannerHelpers.UninstallRoots and keeping the subkeys that look like Blizzard products.
 * Scan resolves the Battle.net client executable once, before the loop. For each subkey it reads
 * Publisher and UninstallString and pulls the product UID out with ExtractUid. It then filters by
 * display name and install folder, dedupes by id, and emits a GameEntry. The UID picks the launch
 * route: a mapped protocol code, else the client's --exec command line, else a URI built from the
 * UID itself.
 */
using System.Text.RegularExpressions;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Library.Scanners;

/// <summary>
/// Battle.net installed-game scanner. Battle.net has no central manifest
/// folder; installed games show up as HKLM Uninstall entries whose
/// <c>Publisher</c> contains "Blizzard Entertainment" or whose UninstallString
/// carries <c>--uid=&lt;code&gt;</c>.
/// </summary>
public sealed partial class BattleNetLibraryScanner : ILibraryScanner
{
    /// <summary>
    /// Stamped into the Launcher field of every entry this scanner produces.
    /// </summary>
    public string PlatformId => "battlenet";

    /// <summary>
    /// Known-good <c>battlenet://</c> protocol codes per product UID.
    /// </summary>
    private static readonly Dictionary<string, string> UidToProtocolCode =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["pro"]         = "Pro",     // Overwatch 2
            ["fenris"]      = "Fen",     // Destiny 2 (Bungie)
            ["osi"]         = "OSI",     // Diablo II Resurrected
            ["d3"]          = "D3",      // Diablo III
            ["diablo3"]     = "D3",
            ["wow"]         = "WoW",     // World of Warcraft retail
            ["wow_classic"] = "WoW",     // classic variants share the store page
            ["hs_beta"]     = "WTCG",    // Hearthstone
            ["s2"]          = "S2",      // StarCraft II
            ["s1"]          = "S1",      // StarCraft
            ["hero"]        = "Hero",    // Heroes of the Storm
            ["w3"]          = "W3",      // Warcraft III
            ["w2r"]         = "W2R",     // Warcraft II Remastered
            ["w1r"]         = "W1R",     // Warcraft Remastered
            ["wlby"]        = "WLBY",    // Warcraft Legacy
            ["lazr"]        = "LAZR",    // Warcraft I Remastered
            ["rtro"]        = "RTRO",    // Warcraft Rumble
            ["anbs"]        = "ANBS",    // Diablo: Immortal
            ["viper"]       = "VIPR",    // Call of Duty: Black Ops 4
            ["odin"]        = "ODIN",    // Call of Duty: Modern Warfare
            ["zeus"]        = "ZEUS",    // Call of Duty: Black Ops Cold War
            ["fore"]        = "FORE",    // Call of Duty: Vanguard
            ["auks"]        = "AUKS",    // Call of Duty: Modern Warfare II
        };

    /// <summary>
    /// Returns one entry per distinct id, in registry enumeration order, or an empty list when no
    /// subkey qualifies. Every entry gets exactly one launch route: either LaunchUri or LaunchExe
    /// is set, never both.
    /// </summary>
    public IReadOnlyList<GameEntry> Scan(ILibraryEnvironment env)
    {
        var games = new List<GameEntry>();
        // Case-insensitive, so the same product found again under another subkey or another
        // uninstall root is dropped, and the first occurrence wins.
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The client path is the same for every game, so it is resolved once and reused for every
        // game that needs it.
        var battleNetExe = ResolveBattleNetExe(env);

        foreach (var uninstallRoot in LibraryScannerHelpers.UninstallRoots)
        {
            foreach (var subKeyName in env.GetRegistrySubKeyNames(
                         RegistryRoot.LocalMachine, uninstallRoot))
            {
                var subKeyPath = uninstallRoot + "\\" + subKeyName;

                var publisher = env.ReadRegistryString(
                    RegistryRoot.LocalMachine, subKeyPath, "Publisher");
                var uninstallString = env.ReadRegistryString(
                    RegistryRoot.LocalMachine, subKeyPath, "UninstallString");
                // Null when the uninstall string is missing or carries no --uid= flag.
                var uid = ExtractUid(uninstallString);

                // Either test alone admits the subkey. A Publisher containing "Blizzard
                // Entertainment" is enough by itself. Without it, the uninstall string must hold a
                // UID and also mention "Blizzard Uninstaller" or "Battle.net". For example,
                // `...Battle.net.exe --uid=osi` passes, while a Battle.net mention with no --uid
                // fails.
                var publisherIsBlizzard = !string.IsNullOrWhiteSpace(publisher)
                    && publisher.Contains("Blizzard Entertainment", StringComparison.OrdinalIgnoreCase);
                var uninstallMentionsBlizzard = !string.IsNullOrWhiteSpace(uninstallString)
                    && !string.IsNullOrWhiteSpace(uid)
                    && (uninstallString!.Contains("Blizzard Uninstaller", StringComparison.OrdinalIgnoreCase)
                        || uninstallString.Contains("Battle.net", StringComparison.OrdinalIgnoreCase));

                if (!publisherIsBlizzard && !uninstallMentionsBlizzard) continue;

                var displayName = LibraryScannerHelpers.CleanName(
                    env.ReadRegistryString(RegistryRoot.LocalMachine, subKeyPath, "DisplayName"));
                if (string.IsNullOrWhiteSpace(displayName)) continue;
                // Drops the client's own entries: the exact name "Battle.net" or any name starting
                // with "Battle.net " (with the space), so the client is not listed as a game.
                if (displayName.Equals("Battle.net", StringComparison.OrdinalIgnoreCase)
                    || displayName.StartsWith("Battle.net ", StringComparison.OrdinalIgnoreCase))
                    continue;

                var installLocation = env.ReadRegistryString(
                    RegistryRoot.LocalMachine, subKeyPath, "InstallLocation");
                if (string.IsNullOrWhiteSpace(installLocation)) continue;

                // Strips surrounding whitespace and quotes, turns forward slashes into backslashes
                // and drops trailing backslashes. For example, ` "C:/Games/Foo/" ` becomes
                // `C:\Games\Foo`. This normalized folder is what gets stored as InstallDir.
                var normalized = installLocation.Trim().Trim('"').Replace('/', '\\').TrimEnd('\\');
                // Stale registry entries whose folder is gone are skipped.
                if (string.IsNullOrWhiteSpace(normalized) || !env.DirectoryExists(normalized))
                    continue;

                // The UID is lowercased, so "OSI" and "osi" both yield "battlenet-osi". Without a
                // UID, the helper derives the slug from the display name instead.
                var slug = !string.IsNullOrWhiteSpace(uid)
                    ? uid!.ToLowerInvariant()
                    : LibraryScannerHelpers.SlugifyOrHash(displayName);
                var id = "battlenet-" + slug;
                if (!seenIds.Add(id)) continue;

                string? launchUri = null;
                LaunchExecutable? launchExe = null;
                if (!string.IsNullOrWhiteSpace(uid))
                {
                    if (UidToProtocolCode.TryGetValue(uid!, out var protocolCode))
                    {
                        // Prefer the known protocol code.
                        launchUri = "battlenet://" + protocolCode;
                    }
                    else if (!string.IsNullOrWhiteSpace(battleNetExe))
                    {
                        // Unmapped UIDs launch via the Battle.net CLI.
                        launchExe = new LaunchExecutable
                        {
                            Name = "Play",
                            Path = battleNetExe!,
                            Arguments = $"--exec=\"launch {uid!.ToUpperInvariant()}\"",
                            WorkingDir = Path.GetDirectoryName(battleNetExe!) ?? "",
                        };
                    }
                    else
                    {
                        launchUri = "battlenet://" + uid!.ToUpperInvariant();
                    }
                }
                else if (!string.IsNullOrWhiteSpace(battleNetExe))
                {
                    // With no UID, the entry can only open the client itself, with no arguments.
                    launchExe = new LaunchExecutable
                    {
                        Name = "Play",
                        Path = battleNetExe!,
                        Arguments = "",
                        WorkingDir = Path.GetDirectoryName(battleNetExe!) ?? "",
                    };
                }
                else
                {
                    // With neither a UID nor a client, only the bare scheme remains.
                    launchUri = "battlenet://";
                }

                // Cover and background URLs are left empty here.
                games.Add(new GameEntry
                {
                    Id = id,
                    Name = displayName,
                    Installed = true,
                    CoverUrl = "",
                    BgUrl = "",
                    LaunchUri = launchUri,
                    LaunchExe = launchExe,
                    InstallDir = normalized,
                    Launcher = PlatformId,
                });
            }
        }

        return games;
    }

    /// <summary>
    /// Tries the InstallLocation of the "Battle.net" subkey under each uninstall root in turn. It
    /// returns the first Battle.net.exe that exists there, then falls back to
    /// ProgramFilesX86Dir\Battle.net\Battle.net.exe, and returns null if neither file exists.
    /// </summary>
    private static string? ResolveBattleNetExe(ILibraryEnvironment env)
    {
        foreach (var uninstallRoot in LibraryScannerHelpers.UninstallRoots)
        {
            var loc = env.ReadRegistryString(
                RegistryRoot.LocalMachine, uninstallRoot + "\\Battle.net", "InstallLocation");
            if (!string.IsNullOrWhiteSpace(loc))
            {
                // Quotes around the registry value are trimmed so Path.Combine receives a plain
                // folder.
                var candidate = Path.Combine(loc.Trim().Trim('"'), "Battle.net.exe");
                if (env.FileExists(candidate))
                    return candidate;
            }
        }

        var defaultPath = Path.Combine(env.ProgramFilesX86Dir, "Battle.net", "Battle.net.exe");
        return env.FileExists(defaultPath) ? defaultPath : null;
    }

    /// <summary>
    /// Parses a Battle.net uninstall string format like
    /// <c>"...\Battle.net.exe" --type=modify --lang=enUS --uid=osi</c>
    /// into the <c>uid</c> value — the canonical Battle.net product code.
    /// </summary>
    public static string? ExtractUid(string? uninstallString)
    {
        // Null or blank input returns null without running the regex.
        if (string.IsNullOrWhiteSpace(uninstallString)) return null;
        // Only the first --uid= flag counts. The value ends at the first character outside
        // letters, digits, underscore and hyphen, so "--uid=wow_classic --lang=enUS" yields
        // "wow_classic".
        var match = UidRegex().Match(uninstallString);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    /// <summary>
    /// Source-generated regex. IgnoreCase also accepts a flag written as "--UID=".
    /// </summary>
    [GeneratedRegex(@"--uid=([a-zA-Z0-9_\-]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex UidRegex();
}
