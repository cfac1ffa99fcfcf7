/*
 * Finds installed EA app and Origin games in two phases. The first phase gathers candidate install
 * folders, each with a display name, from the EA Games registry keys and then from uninstall
 * entries whose Publisher mentions Electronic Arts. Candidates are keyed by normalized folder, so
 * the first source to report a folder supplies its name. The second phase reads
 * __Installer\installerdata.xml in each existing folder, takes the content id and title, and
 * builds entries with origin2 launch URIs. ScanWithDiagnostics also reports client presence and
 * version, the number of XML files attempted, and sample tag names when no game results; Scan
 * returns only the games.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Library.Scanners;

/// <summary>
/// EA app / Origin installed-game scanner. Collects install folders from the
/// EA Games and Uninstall registry keys and reads each folder's
/// <c>__Installer\installerdata.xml</c>.
/// </summary>
public sealed partial class EaLibraryScanner : ILibraryScanner
{
    /// <summary>
    /// Read before the uninstall roots, so a folder listed here keeps the name taken from these
    /// keys.
    /// </summary>
    private static readonly string[] EaRegistryRoots =
    [
        "SOFTWARE\\WOW6432Node\\EA Games",
        "SOFTWARE\\EA Games",
    ];

    private static readonly string[] UninstallRegistryRoots =
    [
        "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
        "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
    ];

    public string PlatformId => "ea";

    public IReadOnlyList<GameEntry> Scan(ILibraryEnvironment env) =>
        ScanWithDiagnostics(env).Games;

    public ScannerProbeResult ScanWithDiagnostics(ILibraryEnvironment env)
    {
        // Checked up front because the result feeds both ClientInstalled and UriRegistered.
        var protocolRegistered = LibraryScannerHelpers.IsUriSchemeRegistered(env, "origin2");

        var clientExe = ResolveClientExe(env);
        // The file version is read only when a client executable was found; otherwise it stays
        // null.
        var clientVersion = clientExe is null ? null : env.GetFileVersion(clientExe);

        // Maps normalized install folder to display name, comparing folders case-insensitively.
        var candidates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var registryRoot in EaRegistryRoots)
        {
            foreach (var subKeyName in env.GetRegistrySubKeyNames(RegistryRoot.LocalMachine, registryRoot))
            {
                var subKeyPath = registryRoot + "\\" + subKeyName;
                // The value name here contains a space ("Install Dir"), unlike InstallLocation
                // under the uninstall keys.
                var installDir = env.ReadRegistryString(RegistryRoot.LocalMachine, subKeyPath, "Install Dir");
                if (string.IsNullOrWhiteSpace(installDir)) continue;
                var displayName = env.ReadRegistryString(RegistryRoot.LocalMachine, subKeyPath, "DisplayName");
                // Falls back to the subkey name when DisplayName is blank.
                AddCandidate(candidates, installDir, string.IsNullOrWhiteSpace(displayName) ? subKeyName : displayName);
            }
        }

        foreach (var uninstallRoot in UninstallRegistryRoots)
        {
            foreach (var subKeyName in env.GetRegistrySubKeyNames(RegistryRoot.LocalMachine, uninstallRoot))
            {
                var subKeyPath = uninstallRoot + "\\" + subKeyName;
                var publisher = env.ReadRegistryString(RegistryRoot.LocalMachine, subKeyPath, "Publisher");
                if (string.IsNullOrWhiteSpace(publisher) ||
                    !publisher.Contains("Electronic Arts", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var installLocation = env.ReadRegistryString(RegistryRoot.LocalMachine, subKeyPath, "InstallLocation");
                if (string.IsNullOrWhiteSpace(installLocation)) continue;
                var displayName = env.ReadRegistryString(RegistryRoot.LocalMachine, subKeyPath, "DisplayName");
                if (string.IsNullOrWhiteSpace(displayName)) continue;
                // Skips the client's own uninstall entries so they are not listed as games.
                if (displayName.Equals("EA app", StringComparison.OrdinalIgnoreCase) ||
                    displayName.Equals("Origin", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                AddCandidate(candidates, installLocation, displayName);
            }
        }

        var games = new List<GameEntry>();
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Counts every installerdata.xml that was opened, including those that then fail to parse
        // or yield no name.
        var parseAttempted = 0;
        // Only the first problem file fills this, because each later assignment uses ??=.
        IReadOnlyList<string>? sampleParsedKeys = null;

        foreach (var (installDir, displayName) in candidates)
        {
            // Folders without an existing installerdata.xml are skipped and not counted as
            // attempted.
            if (!env.DirectoryExists(installDir)) continue;

            var itemPath = Path.Combine(installDir, "__Installer", "installerdata.xml");
            if (!env.FileExists(itemPath)) continue;

            parseAttempted++;
            string content;
            (string? contentId, string? gameTitle) parsed;
            // Reading and parsing share one try block. Any I/O or XML failure records the marker
            // "invalid_xml" (if no sample is set yet) and skips the folder.
            try
            {
                content = env.ReadAllText(itemPath);
                parsed = ParseInstallerDataXml(content);
            }
            catch
            {
                sampleParsedKeys ??= new[] { "invalid_xml" };
                continue;
            }

            // The registry display name wins over the XML title. The XML title is used only when
            // the registry gave none.
            var name = CleanName(!string.IsNullOrWhiteSpace(displayName) ? displayName : parsed.gameTitle);
            if (string.IsNullOrWhiteSpace(name))
            {
                // When no name is found, up to 16 tag names are kept as a sample for diagnostics.
                sampleParsedKeys ??= ExtractXmlTagNames(content);
                continue;
            }

            // Only surface tags when we still ended with no launchable id.
            if (string.IsNullOrWhiteSpace(parsed.contentId))
                sampleParsedKeys ??= ExtractXmlTagNames(content);

            // With a content id, the id is "ea-" plus that id; for example "ABC123" gives
            // "ea-ABC123". Without one, the id is slugged from the name.
            var id = !string.IsNullOrWhiteSpace(parsed.contentId)
                ? "ea-" + parsed.contentId
                : "ea-" + LibraryScannerHelpers.SlugifyOrHash(name);
            // Two folders that resolve to the same id produce a single entry.
            if (!seenIds.Add(id)) continue;

            // Without a content id, the entry is still listed but has no launch URI.
            var launchUri = !string.IsNullOrWhiteSpace(parsed.contentId)
                ? "origin2://game/launch/?offerIds=" + parsed.contentId
                : null;

            games.Add(new GameEntry
            {
                Id = id,
                Name = name,
                Installed = true,
                CoverUrl = "",
                BgUrl = "",
                LaunchUri = launchUri,
                InstallDir = installDir,
                Launcher = PlatformId,
            });
        }

        // Any candidate folder counts as evidence of the client, even one with no readable
        // installerdata.xml.
        var hasOtherArtifacts = !string.IsNullOrWhiteSpace(clientExe) || protocolRegistered
            || candidates.Count > 0;

        return new ScannerProbeResult(
            Games: games,
            ClientInstalled: hasOtherArtifacts,
            ClientVersion: clientVersion,
            ManifestsSeen: parseAttempted,
            SampleKeys: games.Count == 0 ? sampleParsedKeys : null,
            UriScheme: "origin2",
            UriRegistered: protocolRegistered);
    }

    /// <summary>
    /// All three registry values are read up front, when the array is built. The method then
    /// returns the first candidate that names an existing file, with surrounding quotes removed.
    /// The fixed Program Files path is tried last, and null means none exist.
    /// </summary>
    private static string? ResolveClientExe(ILibraryEnvironment env)
    {
        var candidates = new[]
        {
            env.ReadRegistryString(RegistryRoot.LocalMachine, "SOFTWARE\\Electronic Arts\\EA Desktop", "ClientPath"),
            env.ReadRegistryString(RegistryRoot.LocalMachine, "SOFTWARE\\WOW6432Node\\Electronic Arts\\EA Desktop", "ClientPath"),
            env.ReadRegistryString(RegistryRoot.LocalMachine, "SOFTWARE\\Electronic Arts\\EA Desktop", "LauncherAppPath"),
            @"C:\Program Files\Electronic Arts\EA Desktop\EA Desktop\EADesktop.exe",
        };

        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            var trimmed = candidate.Trim().Trim('"');
            if (env.FileExists(trimmed)) return trimmed;
        }

        return null;
    }

    /// <summary>
    /// Returns the distinct element names in document order (root element included,
    /// case-insensitive), capped at 16. It returns null if the text is not valid XML.
    /// </summary>
    private static IReadOnlyList<string>? ExtractXmlTagNames(string xml)
    {
        try
        {
            var doc = XDocument.Parse(xml);
            return doc.Descendants()
                .Select(e => e.Name.LocalName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(16)
                .ToArray();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Parses an EA app <c>installerdata.xml</c> into its contentID (game id) and
    /// the en_US gameTitle, falling back to the first non-empty gameTitle.
    /// </summary>
    public static (string? contentId, string? gameTitle) ParseInstallerDataXml(string xmlContent)
    {
        // Throws on malformed XML; ScanWithDiagnostics catches this and records "invalid_xml".
        var doc = XDocument.Parse(xmlContent);

        // Element names match exactly and without a namespace. Ids ending in "_sc" are passed
        // over, so ["ABC_sc", "ABC"] yields "ABC".
        var contentId = doc.Descendants("contentID")
            .Select(e => e.Value.Trim())
            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v) && !v.EndsWith("_sc", StringComparison.OrdinalIgnoreCase));

        // Materialized because the titles are searched twice.
        var gameTitles = doc.Descendants("gameTitle").ToList();
        // A missing locale attribute casts to null and never matches "en_US".
        var gameTitle = gameTitles
            .FirstOrDefault(e => string.Equals((string?)e.Attribute("locale"), "en_US", StringComparison.OrdinalIgnoreCase))
            ?.Value.Trim();
        // For example, when only an fr_FR title exists, that title is used.
        if (string.IsNullOrWhiteSpace(gameTitle))
        {
            gameTitle = gameTitles
                .Select(e => e.Value.Trim())
                .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        }

        return (contentId, gameTitle);
    }

    /// <summary>
    /// Trims whitespace, quotes and trailing slashes of either kind, so `"D:\Games\X\"` becomes
    /// `D:\Games\X`. TryAdd keeps the name of the first source for a folder that is already
    /// present.
    /// </summary>
    private static void AddCandidate(Dictionary<string, string> candidates, string rawInstallDir, string displayName)
    {
        var normalized = rawInstallDir.Trim().Trim('"').TrimEnd('\\', '/');
        if (string.IsNullOrWhiteSpace(normalized)) return;
        candidates.TryAdd(normalized, displayName.Trim());
    }

    /// <summary>
    /// Null or blank input gives "". Otherwise each CR or LF becomes a space, so "Foo\r\nBar"
    /// becomes "Foo  Bar" with two spaces.
    /// </summary>
    private static string CleanName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        return raw.Replace("\r", " ").Replace("\n", " ").Trim();
    }
}
