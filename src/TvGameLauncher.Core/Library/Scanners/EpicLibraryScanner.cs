/*
 * Finds installed Epic Games Launcher games by reading the launcher's *.item JSON manifests. The
 * launcher data folder comes from the registry AppDataPath or from the common application data
 * folder, and its Manifests subfolder must exist; otherwise the scan returns an empty result
 * early. Each manifest passes filters for incomplete installs, non-applications, non-game
 * categories, missing fields and missing folders. Manifests are deduped by AppName, and each
 * survivor becomes an entry with a com.epicgames.launcher URI. Scan returns just the games from
 * ScanWithDiagnostics.
 */
using System.Text.Json;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Library.Scanners;

/// <summary>
/// Epic Games Launcher installed-games scanner — reads the launcher's
/// manifest files directly.
/// </summary>
public sealed partial class EpicLibraryScanner : ILibraryScanner
{
    /// <summary>
    /// Tried in order; the first AppDataPath naming an existing folder wins.
    /// </summary>
    private static readonly string[] EpicRegistryKeys =
    [
        "SOFTWARE\\WOW6432Node\\Epic Games\\EpicGamesLauncher",
        "SOFTWARE\\Epic Games\\EpicGamesLauncher",
    ];

    public string PlatformId => "epic";

    public IReadOnlyList<GameEntry> Scan(ILibraryEnvironment env) =>
        ScanWithDiagnostics(env).Games;

    public ScannerProbeResult ScanWithDiagnostics(ILibraryEnvironment env)
    {
        var protocolRegistered = LibraryScannerHelpers.IsUriSchemeRegistered(env, "com.epicgames.launcher");

        var clientExe = ResolveClientExe(env);
        var clientVersion = clientExe is null ? null : env.GetFileVersion(clientExe);

        var manifestDir = ResolveManifestDir(env);
        // Any single signal is enough: a manifest folder, a client executable or a registered
        // scheme.
        var clientInstalled = !string.IsNullOrWhiteSpace(manifestDir)
            || !string.IsNullOrWhiteSpace(clientExe)
            || protocolRegistered;

        // Without a manifest folder there is nothing to read, so zero manifests and no sample keys
        // are reported.
        if (string.IsNullOrWhiteSpace(manifestDir))
        {
            return new ScannerProbeResult(
                Array.Empty<GameEntry>(),
                clientInstalled,
                clientVersion,
                ManifestsSeen: 0,
                SampleKeys: null,
                UriScheme: "com.epicgames.launcher",
                UriRegistered: protocolRegistered);
        }

        var games = new List<GameEntry>();
        // Case-insensitive, so two manifests for the same app give one entry, and the first file
        // enumerated wins.
        var seenAppNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var filesScanned = 0;
        IReadOnlyList<string>? sampleParsedKeys = null;

        foreach (var file in env.EnumerateFiles(manifestDir, "*.item"))
        {
            JsonDocument doc;
            try
            {
                // A manifest that cannot be read or parsed is counted as seen but contributes no
                // sample keys.
                doc = JsonDocument.Parse(env.ReadAllText(file));
            }
            catch
            {
                filesScanned++;
                continue;
            }

            // Disposes the JsonDocument, which holds pooled buffers, once this manifest is
            // handled.
            using (doc)
            {
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    filesScanned++;
                    continue;
                }

                // Only an explicit true skips the manifest. A missing or non-boolean flag keeps
                // it, and incomplete installs are not counted.
                if (GetBool(root, "bIsIncompleteInstall") == true) continue;
                // A missing flag keeps the manifest. A flag that is present but not true (false, a
                // string, or null) drops it.
                if (root.TryGetProperty("bIsApplication", out _) && GetBool(root, "bIsApplication") != true) continue;

                // AppCategories is optional — only skip when it lists
                // categories and none of them is "games".
                if (root.TryGetProperty("AppCategories", out var appCats) && appCats.ValueKind == JsonValueKind.Array)
                {
                    var categories = new List<string>();
                    foreach (var el in appCats.EnumerateArray())
                    {
                        if (el.ValueKind == JsonValueKind.String)
                        {
                            var s = el.GetString();
                            if (s is { Length: > 0 })
                                categories.Add(s);
                        }
                    }
                    // For example, ["software"] is skipped, while ["games", "applications"] is
                    // kept. Empty arrays, and arrays with no non-empty strings, are kept.
                    if (categories.Count > 0 && !categories.Any(c => c.Equals("games", StringComparison.OrdinalIgnoreCase)))
                        continue;
                }

                // GetString yields "" for missing or non-string values, so these calls never see
                // null.
                var displayName = GetString(root, "DisplayName").Replace("\r", " ").Replace("\n", " ").Trim();
                var appName = GetString(root, "AppName").Trim();
                var catalogNamespace = GetString(root, "CatalogNamespace").Trim();
                var catalogItemId = GetString(root, "CatalogItemId").Trim();
                var installLocation = GetString(root, "InstallLocation").Trim();

                // Manifests missing a required field are counted, and their root keys become the
                // sample if none is set yet.
                if (string.IsNullOrWhiteSpace(displayName)
                    || string.IsNullOrWhiteSpace(appName)
                    || string.IsNullOrWhiteSpace(installLocation))
                {
                    filesScanned++;
                    sampleParsedKeys ??= ExtractJsonRootKeys(root);
                    continue;
                }

                // A manifest whose install folder is gone is skipped before being counted.
                if (!env.DirectoryExists(installLocation)) continue;

                // Counted before dedupe, so duplicate manifests still add to ManifestsSeen.
                filesScanned++;
                if (!seenAppNames.Add(appName)) continue;

                // With both catalog fields present, the URI joins them with %3A (an encoded
                // colon). For example, namespace "ns", item "it" and app "App" give
                // apps/ns%3Ait%3AApp?action=launch&silent=true. Otherwise only the app name is
                // used.
                var launchUri = !string.IsNullOrWhiteSpace(catalogNamespace) && !string.IsNullOrWhiteSpace(catalogItemId)
                    ? $"com.epicgames.launcher://apps/{catalogNamespace}%3A{catalogItemId}%3A{appName}?action=launch&silent=true"
                    : "com.epicgames.launcher://apps/" + appName + "?action=launch&silent=true";

                games.Add(new GameEntry
                {
                    Id = "epic-" + appName,
                    Name = displayName,
                    Installed = true,
                    CoverUrl = "",
                    BgUrl = "",
                    LaunchUri = launchUri,
                    InstallDir = installLocation,
                    Launcher = PlatformId,
                });
            }
        }

        return new ScannerProbeResult(
            games,
            clientInstalled,
            clientVersion,
            filesScanned,
            SampleKeys: games.Count == 0 ? sampleParsedKeys : null,
            UriScheme: "com.epicgames.launcher",
            UriRegistered: protocolRegistered);
    }

    /// <summary>
    /// Looks under ProgramFilesX86Dir and checks the Win64 build before the Win32 one. Returns null
    /// when that folder is blank or neither file exists.
    /// </summary>
    private static string? ResolveClientExe(ILibraryEnvironment env)
    {
        if (!string.IsNullOrWhiteSpace(env.ProgramFilesX86Dir))
        {
            var win64 = Path.Combine(env.ProgramFilesX86Dir, "Epic Games", "Launcher", "Portal", "Binaries", "Win64", "EpicGamesLauncher.exe");
            if (env.FileExists(win64)) return win64;
            var win32 = Path.Combine(env.ProgramFilesX86Dir, "Epic Games", "Launcher", "Portal", "Binaries", "Win32", "EpicGamesLauncher.exe");
            if (env.FileExists(win32)) return win32;
        }

        return null;
    }

    /// <summary>
    /// Collects every top-level property name in document order, with no cap.
    /// </summary>
    private static IReadOnlyList<string> ExtractJsonRootKeys(JsonElement root)
    {
        var keys = new List<string>();
        foreach (var prop in root.EnumerateObject())
            keys.Add(prop.Name);
        return keys;
    }

    /// <summary>
    /// Returns the first existing folder: a registry AppDataPath with quotes stripped, then
    /// Epic\EpicGamesLauncher\Data under the common application data folder. Returns null if
    /// neither exists.
    /// </summary>
    public static string? ResolveAppDataDir(ILibraryEnvironment env)
    {
        foreach (var key in EpicRegistryKeys)
        {
            var appDataPath = env.ReadRegistryString(RegistryRoot.LocalMachine, key, "AppDataPath");
            if (!string.IsNullOrWhiteSpace(appDataPath))
            {
                var trimmed = appDataPath.Trim().Trim('"');
                if (env.DirectoryExists(trimmed)) return trimmed;
            }
        }

        if (!string.IsNullOrWhiteSpace(env.CommonApplicationDataDir))
        {
            var common = Path.Combine(env.CommonApplicationDataDir, "Epic", "EpicGamesLauncher", "Data");
            if (env.DirectoryExists(common)) return common;
        }

        return null;
    }

    /// <summary>
    /// Yields a folder only when both the data folder and its Manifests subfolder exist.
    /// </summary>
    private static string? ResolveManifestDir(ILibraryEnvironment env)
    {
        var appDataDir = ResolveAppDataDir(env);
        if (string.IsNullOrWhiteSpace(appDataDir)) return null;
        var manifestDir = Path.Combine(appDataDir, "Manifests");
        return env.DirectoryExists(manifestDir) ? manifestDir : null;
    }

    /// <summary>
    /// Never returns null: missing properties and non-string values, including JSON null, give "".
    /// </summary>
    private static string GetString(JsonElement el, string prop) =>
        el.TryGetProperty(prop, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";

    /// <summary>
    /// Three-way result: true or false for JSON booleans, and null when the property is missing or
    /// is any other kind of value.
    /// </summary>
    private static bool? GetBool(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var value)) return null;
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }
}
