/*
 * Finds installed Steam games. It locates the Steam folder from the current user's registry or
 * Program Files, collects library folders from libraryfolders.vdf, and reads every
 * appmanifest_*.acf in their steamapps directories. One regex flattens each manifest into
 * key/value pairs, which are then filtered for tool apps, install state and an existing install
 * folder, and deduplicated by app id in library order. Last-played and playtime figures from each
 * user's localconfig.vdf are read by a small brace-tracking tokenizer and merged in, keeping the
 * newest time and the largest playtime. The diagnostics variant also reports install detection,
 * the steam.exe version and how many manifests were examined.
 */
using System.Text;
using System.Text.RegularExpressions;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Library.Scanners;

public sealed partial class SteamLibraryScanner : ILibraryScanner
{
    public string PlatformId => "steam";

    /// <summary>
    /// Bit mask tested against a manifest's StateFlags. A parsed value without this bit, such as 2,
    /// skips the game, while a missing or non-numeric StateFlags lets the entry through.
    /// </summary>
    private const int StateFullyInstalledFlag = 4;

    private const long MaxValidUnixEpochSeconds = 253402300799L; // 9999-12-31T23:59:59Z

    /// <summary>
    /// Manifests whose appid is in this set are skipped silently: they add nothing to the
    /// discovered count and their keys are never reported.
    /// </summary>
    private static readonly HashSet<string> IgnoredToolAppIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "228980", // Steamworks Common Redistributables
        "1070560", // Steam Linux Runtime
        "1391110",
        "1628350",
        "1493710",
        "1887720",
        "2180100",
        "2348590",
        "2805730",
    };

    public IReadOnlyList<GameEntry> Scan(ILibraryEnvironment env) => ScanWithDiagnostics(env).Games;

    public ScannerProbeResult ScanWithDiagnostics(ILibraryEnvironment env)
    {
        var protocolHandlerDetected = LibraryScannerHelpers.IsUriSchemeRegistered(env, "steam");
        var steamRoot = ResolveSteamRoot(env);
        // Without a root folder nothing can be scanned, so the result has no games, no version and
        // a count of zero, and install detection rests on the protocol handler alone.
        if (string.IsNullOrWhiteSpace(steamRoot))
            return new ScannerProbeResult([], protocolHandlerDetected, null, 0, null, PlatformId, protocolHandlerDetected);

        var steamExe = Path.Combine(steamRoot, "steam.exe");
        var nativeFileVersion = env.GetFileVersion(steamExe);

        // Any one sign is enough: steam.exe, a steamapps folder, or the registered protocol
        // handler.
        var installDetected = env.FileExists(steamExe)
                              || env.DirectoryExists(Path.Combine(steamRoot, "steamapps"))
                              || protocolHandlerDetected;

        // The Steam root comes first in this list, so when an app id is installed in several
        // libraries, the copy under the root is the one kept.
        var libraryRoots = DiscoverLibraryFolders(env, steamRoot);
        var localStats    = LoadLocalConfigStats(env, steamRoot);

        // discoveredCount counts manifests that were unreadable or missing a required field, plus
        // every one whose install folder exists, duplicates included. firstUnrecognizedKeys keeps
        // the key set of the first manifest that lacked appid, name or installdir.
        var seen         = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var games        = new List<GameEntry>();
        var discoveredCount = 0;
        IReadOnlyList<string>? firstUnrecognizedKeys = null;

        foreach (var libraryRoot in libraryRoots)
        {
            var steamApps = Path.Combine(libraryRoot, "steamapps");
            if (!env.DirectoryExists(steamApps))
                continue;

            foreach (var acfPath in env.EnumerateFiles(steamApps, "appmanifest_*.acf"))
            {
                string body;
                // An unreadable manifest still counts as discovered, so the count reflects files
                // found rather than games returned.
                try { body = env.ReadAllText(acfPath); }
                catch { discoveredCount++; continue; }

                var kv = ParseFlatKeyValues(body);
                if (!kv.TryGetValue("appid", out var appId) || string.IsNullOrWhiteSpace(appId))
                {
                    discoveredCount++;
                    firstUnrecognizedKeys ??= [.. kv.Keys];
                    continue;
                }

                if (IgnoredToolAppIds.Contains(appId))
                    continue;

                kv.TryGetValue("name", out var rawName);
                var name = CleanName(rawName);
                // Tool checks run before the empty-name check, so tools are skipped without
                // counting. CleanName turns a missing name into an empty string, which matches
                // none of the prefixes.
                if (IsIgnoredToolName(name))
                    continue;

                if (string.IsNullOrWhiteSpace(name))
                {
                    discoveredCount++;
                    firstUnrecognizedKeys ??= [.. kv.Keys];
                    continue;
                }

                if (kv.TryGetValue("StateFlags", out var flagText)
                    && int.TryParse(flagText, out var flags)
                    && (flags & StateFullyInstalledFlag) == 0)
                {
                    continue;
                }

                kv.TryGetValue("installdir", out var installDirName);
                if (string.IsNullOrWhiteSpace(installDirName))
                {
                    discoveredCount++;
                    firstUnrecognizedKeys ??= [.. kv.Keys];
                    continue;
                }

                // Path.Combine returns installdir unchanged when it is rooted, so the combined
                // path is checked against the common folder. Rejected or missing folders are
                // skipped without counting.
                var commonRoot = Path.Combine(steamApps, "common");
                var installDir = Path.Combine(commonRoot, installDirName);
                if (!LibraryScannerHelpers.IsPathInsideRoot(commonRoot, installDir))
                    continue;

                if (!env.DirectoryExists(installDir))
                    continue;

                // This is counted before the duplicate check, so an app present in two libraries
                // adds two to the count but yields one game.
                discoveredCount++;

                if (!seen.Add(appId))
                    continue;

                string? lastPlayed = null;
                // Manifest LastPlayed is Unix seconds. Zero, negative or out-of-bound values are
                // ignored, and a valid one becomes a round-trip ISO-8601 UTC string so it compares
                // with the localconfig values.
                if (kv.TryGetValue("LastPlayed", out var lastPlayedText)
                    && long.TryParse(lastPlayedText, out var unix)
                    && unix > 0 && unix <= MaxValidUnixEpochSeconds)
                {
                    lastPlayed = DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime.ToString("o");
                }

                // Playtime comes only from localconfig, and its last-played time replaces the
                // manifest's when IsNewerIsoTimestamp reports it as newer.
                long playtime = 0;
                if (localStats.TryGetValue(appId, out var ls))
                {
                    if (LibraryScannerHelpers.IsNewerIsoTimestamp(ls.LastPlayedUtc, lastPlayed))
                        lastPlayed = ls.LastPlayedUtc;
                    if (ls.PlaytimeSec > playtime)
                        playtime = ls.PlaytimeSec;
                }

                var id = PlatformId + "-" + appId;
                games.Add(new GameEntry
                {
                    Id          = id,
                    Name        = name,
                    Installed   = true,
                    CoverUrl    = "",
                    BgUrl       = "",
                    LastPlayed  = lastPlayed,
                    PlaytimeSec = playtime,
                    LaunchUri   = "steam://rungameid/" + appId,
                    InstallDir  = installDir,
                    Launcher    = PlatformId,
                });
            }
        }

        // Unrecognized keys are reported only when no game was found, as a hint for why the scan
        // came up empty.
        return new ScannerProbeResult(games, installDetected, nativeFileVersion, discoveredCount,
            games.Count == 0 ? firstUnrecognizedKeys : null,
            PlatformId, protocolHandlerDetected);
    }

    /// <summary>
    /// Tries the registry SteamPath, then the folder of the registry SteamExe, then Steam under the
    /// 32-bit Program Files folder, returning the first that exists. For SteamPath, c:/steam/
    /// normalizes to c:\steam.
    /// </summary>
    private static string? ResolveSteamRoot(ILibraryEnvironment env)
    {
        var inst = env.ReadRegistryString(RegistryRoot.CurrentUser, @"Software\Valve\Steam", "SteamPath");
        if (!string.IsNullOrWhiteSpace(inst))
        {
            var norm = inst.Replace('/', '\\').TrimEnd('\\');
            if (env.DirectoryExists(norm))
                return norm;
        }

        var exeHint = env.ReadRegistryString(RegistryRoot.CurrentUser, @"Software\Valve\Steam", "SteamExe");
        if (!string.IsNullOrWhiteSpace(exeHint))
        {
            var dir = Path.GetDirectoryName(exeHint.Replace('/', '\\'));
            if (!string.IsNullOrWhiteSpace(dir) && env.DirectoryExists(dir))
                return dir;
        }

        if (!string.IsNullOrWhiteSpace(env.ProgramFilesX86Dir))
        {
            var fallback = Path.Combine(env.ProgramFilesX86Dir, "Steam");
            if (env.DirectoryExists(fallback))
                return fallback;
        }

        return null;
    }

    /// <summary>
    /// Returns the Steam root plus each path from steamapps\libraryfolders.vdf, converted to
    /// backslashes, trimmed of spaces and trailing separators, and deduplicated case-insensitively
    /// in first-seen order. A missing vdf leaves just the root; IO and access failures are
    /// swallowed, while other exceptions propagate.
    /// </summary>
    public static IReadOnlyList<string> DiscoverLibraryFolders(ILibraryEnvironment env, string steamRoot)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void TryAdd(string path)
        {
            var trimmed = path.Replace('/', '\\').Trim().TrimEnd('\\');
            if (string.IsNullOrWhiteSpace(trimmed))
                return;
            if (seen.Add(trimmed))
                result.Add(trimmed);
        }

        TryAdd(steamRoot);

        var vdfPath = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
        if (!env.FileExists(vdfPath))
            return result;

        try
        {
            foreach (var path in ParseLibraryFolderPaths(env.ReadAllText(vdfPath)))
                TryAdd(path);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        return result;
    }

    /// <summary>Extracts library folder paths from <c>libraryfolders.vdf</c> content.</summary>
    public static IReadOnlyList<string> ParseLibraryFolderPaths(string vdfContent)
    {
        // A value under a path key is kept when non-blank. Under a numeric key it is kept only if
        // it contains :\, so numeric keys holding other data are skipped.
        var paths = new List<string>();
        foreach (Match m in VdfKeyValueRegex().Matches(vdfContent))
        {
            var key = m.Groups[1].Value;
            var val = UnescapeVdf(m.Groups[2].Value);
            if (key.Equals("path", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(val))
                    paths.Add(val);
                continue;
            }

            // Legacy format: "1" "C:\SteamLibrary"
            if (int.TryParse(key, out _) && val.Contains(":\\", StringComparison.Ordinal))
                paths.Add(val);
        }

        return paths;
    }

    public static Dictionary<string, string> ParseFlatKeyValues(string acfContent)
    {
        // Flattens every quoted pair regardless of nesting. The first occurrence of a key wins, so
        // a same-named key in a later nested section cannot overwrite it.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in VdfKeyValueRegex().Matches(acfContent))
            dict.TryAdd(m.Groups[1].Value, UnescapeVdf(m.Groups[2].Value));
        return dict;
    }

    private static Dictionary<string, PlatformGameStats> LoadLocalConfigStats(ILibraryEnvironment env, string steamRoot)
    {
        // Merges per-app stats across all users' config\localconfig.vdf files, keeping the newer
        // last-played string and the larger playtime, so users with 60 and 300 seconds give 300.
        var result = new Dictionary<string, PlatformGameStats>(StringComparer.OrdinalIgnoreCase);
        var userData = Path.Combine(steamRoot, "userdata");
        if (!env.DirectoryExists(userData))
            return result;

        foreach (var userDir in env.EnumerateDirectories(userData))
        {
            var configPath = Path.Combine(userDir, "config", "localconfig.vdf");
            if (!env.FileExists(configPath))
                continue;
            // Any exception while reading or parsing one user's file skips that file only; stats
            // from other users are kept.
            try
            {
                foreach (var (appId, stats) in ParseLocalConfigAppStats(env.ReadAllText(configPath)))
                {
                    if (!result.TryGetValue(appId, out var existing))
                    {
                        result[appId] = stats;
                        continue;
                    }

                    var last = LibraryScannerHelpers.IsNewerIsoTimestamp(stats.LastPlayedUtc, existing.LastPlayedUtc)
                        ? stats.LastPlayedUtc
                        : existing.LastPlayedUtc;
                    var pt = Math.Max(existing.PlaytimeSec, stats.PlaytimeSec);
                    result[appId] = new PlatformGameStats(last, pt);
                }
            }
            catch { /* ignore malformed localconfig */ }
        }

        return result;
    }

    /// <summary>
    /// Walks <c>localconfig.vdf</c> and collects values only inside <c>…\Steam\apps\{appid}</c> sections.
    /// </summary>
    public static Dictionary<string, PlatformGameStats> ParseLocalConfigAppStats(string vdfContent)
    {
        // A token followed by an opening brace names the section pushed onto path, a closing brace
        // pops it, and two tokens in a row form a key/value pair. Pairs count only when the
        // innermost sections end in Software, Valve, Steam, apps and a numeric id.
        var result = new Dictionary<string, PlatformGameStats>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(vdfContent))
            return result;

        var path = new List<string>(16);
        string? pendingToken = null;
        var i = 0;
        var len = vdfContent.Length;

        while (i < len)
        {
            var c = vdfContent[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }

            // Line comments are skipped up to the newline; a lone slash instead starts a bare
            // token.
            if (c == '/' && i + 1 < len && vdfContent[i + 1] == '/')
            {
                i += 2;
                while (i < len && vdfContent[i] != '\n')
                    i++;
                continue;
            }

            if (c == '{')
            {
                // The pending token becomes the section name, so "apps" { "730" { leaves the path
                // ending in apps, 730. A brace with no preceding token pushes an empty name.
                path.Add(pendingToken ?? "");
                pendingToken = null;
                i++;
                continue;
            }

            if (c == '}')
            {
                if (path.Count > 0)
                    path.RemoveAt(path.Count - 1);
                // Closing a section discards a half-read pair, so a key left without a value never
                // pairs with a token after the brace.
                pendingToken = null;
                i++;
                continue;
            }

            var token = c == '"'
                ? ReadQuotedVdfToken(vdfContent, ref i)
                : ReadBareVdfToken(vdfContent, ref i);
            // Only an unterminated quoted string yields null, since a bare token always starts on
            // a non-space, non-quote, non-brace character. The walk then stops and returns what
            // was collected.
            if (token is null)
                break;

            if (pendingToken is null)
            {
                pendingToken = token;
                continue;
            }

            var key = pendingToken;
            var val = token;
            pendingToken = null;

            // Pairs outside an apps section are consumed but ignored, keeping the key/value
            // alternation in step.
            if (!TryGetSteamAppsSectionAppId(path, out var appId))
                continue;

            if (key.Equals("LastPlayed", StringComparison.OrdinalIgnoreCase)
                && long.TryParse(val, out var unix)
                && unix > 0 && unix <= MaxValidUnixEpochSeconds)
            {
                var iso = DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime.ToString("o");
                result.TryGetValue(appId, out var before);
                var last = LibraryScannerHelpers.IsNewerIsoTimestamp(iso, before.LastPlayedUtc) ? iso : before.LastPlayedUtc;
                result[appId] = new PlatformGameStats(last, before.PlaytimeSec);
                continue;
            }

            // Playtime is in minutes and becomes seconds, so 90 gives 5400. The cap keeps the
            // multiplication by 60 within long range, and the larger total is kept so repeated
            // keys never lower it.
            if (key.Equals("Playtime", StringComparison.OrdinalIgnoreCase)
                && long.TryParse(val, out var mins)
                && mins > 0)
            {
                const long maxPlausibleMinutes = 153_722_867_280_912_930;
                var sec = Math.Min(mins, maxPlausibleMinutes) * 60L;
                result.TryGetValue(appId, out var before);
                result[appId] = new PlatformGameStats(before.LastPlayedUtc, Math.Max(before.PlaytimeSec, sec));
            }
        }

        return result;
    }

    /// <summary>
    /// Windows localconfig: …\Software\Valve\Steam\apps\{appid} { … }.
    /// </summary>
    private static bool TryGetSteamAppsSectionAppId(List<string> path, out string appId)
    {
        if (path.Count >= 5
            && path[^5].Equals("Software", StringComparison.OrdinalIgnoreCase)
            && path[^4].Equals("Valve", StringComparison.OrdinalIgnoreCase)
            && path[^3].Equals("Steam", StringComparison.OrdinalIgnoreCase)
            && path[^2].Equals("apps", StringComparison.OrdinalIgnoreCase))
        {
            var id = path[^1];
            if (!string.IsNullOrEmpty(id) && id.All(char.IsDigit))
            {
                appId = id;
                return true;
            }
        }

        appId = "";
        return false;
    }

    /// <summary>
    /// Called with i on the opening quote; it leaves i just past the closing quote. A buffer is
    /// created only at the first backslash, so escape-free strings come back as a plain slice. \n,
    /// \t, \\ and \" map to their characters, and any other escaped character is kept without its
    /// backslash.
    /// </summary>
    private static string? ReadQuotedVdfToken(string s, ref int i)
    {
        i++;
        var start = i;
        StringBuilder? buffer = null;
        while (i < s.Length)
        {
            var ch = s[i];
            if (ch == '\\' && i + 1 < s.Length)
            {
                buffer ??= new StringBuilder(s.AsSpan(start, i - start).ToString());
                var e = s[i + 1];
                buffer.Append(e switch { 'n' => '\n', 't' => '\t', '\\' => '\\', '"' => '"', _ => e });
                i += 2;
                continue;
            }

            if (ch == '"')
            {
                var token = buffer?.ToString() ?? s[start..i];
                i++;
                return token;
            }

            buffer?.Append(ch);
            i++;
        }

        return null;
    }

    /// <summary>
    /// Stops at whitespace, a quote or a brace, and returns null only when nothing was consumed.
    /// </summary>
    private static string? ReadBareVdfToken(string s, ref int i)
    {
        var start = i;
        while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '"' && s[i] != '{' && s[i] != '}')
            i++;
        return i > start ? s[start..i] : null;
    }

    /// <summary>
    /// The space after Proton means only names with Proton as a separate first word match.
    /// </summary>
    private static bool IsIgnoredToolName(string name)
        => name.StartsWith("Steamworks Common Redistributables", StringComparison.OrdinalIgnoreCase)
           || name.StartsWith("Steam Linux Runtime", StringComparison.OrdinalIgnoreCase)
           || name.StartsWith("Proton ", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// CR and LF become spaces so a multi-line name shows on one line; null or blank gives an empty
    /// string.
    /// </summary>
    private static string CleanName(string? raw)
        => string.IsNullOrWhiteSpace(raw) ? "" : raw.Replace("\r", " ").Replace("\n", " ").Trim();

    /// <summary>
    /// Undoes only escaped backslashes and quotes, so C:\\Games becomes C:\Games while sequences
    /// such as \n stay as written.
    /// </summary>
    private static string UnescapeVdf(string val)
        => val.Replace("\\\\", "\\").Replace("\\\"", "\"");

    /// <summary>
    /// Matches a quoted non-empty key, spaces or tabs, then a quoted value on the same line.
    /// Backslash escapes are allowed in the value, so an escaped quote does not end it.
    /// </summary>
    [GeneratedRegex(@"""([^""]+)""[ \t]+""((?:[^""\\]|\\.)*)""", RegexOptions.Compiled)]
    private static partial Regex VdfKeyValueRegex();
}
