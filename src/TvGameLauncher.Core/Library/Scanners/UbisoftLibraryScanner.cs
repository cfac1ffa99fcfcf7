/*
 * Lists installed Ubisoft launcher games from the numeric subkeys of the Installs key in both
 * registry views. It keeps entries whose InstallDir exists and that resolve to a display name, and
 * deduplicates them by install id.
 */
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Library.Scanners;

public sealed class UbisoftLibraryScanner : ILibraryScanner
{
    /// <summary>
    /// The WOW6432Node view is read first, so when both views list a valid id, its entry wins.
    /// </summary>
    private static readonly string[] UbisoftInstallRoots =
    [
        "SOFTWARE\\WOW6432Node\\Ubisoft\\Launcher\\Installs",
        "SOFTWARE\\Ubisoft\\Launcher\\Installs",
    ];

    public string PlatformId => "ubisoft";

    public IReadOnlyList<GameEntry> Scan(ILibraryEnvironment env)
    {
        var games = new List<GameEntry>();
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var installsRoot in UbisoftInstallRoots)
        {
            var subKeys = env.GetRegistrySubKeyNames(RegistryRoot.LocalMachine, installsRoot);
            foreach (var installId in subKeys)
            {
                // Only all-digit subkey names are used, since the id also forms the launch URI and
                // the uninstall key name.
                if (string.IsNullOrWhiteSpace(installId) || !installId.All(char.IsDigit))
                    continue;
                if (seenIds.Contains(installId))
                    continue;

                var installDir = env.ReadRegistryString(RegistryRoot.LocalMachine, $"{installsRoot}\\{installId}", "InstallDir");
                if (string.IsNullOrWhiteSpace(installDir))
                    continue;

                // Strips whitespace, surrounding quotes and trailing separators, so
                // "C:/Games/Foo/" becomes C:\Games\Foo. Without the trailing trim, the folder-name
                // fallback in ResolveDisplayName would be empty.
                var normalized = installDir.Trim().Trim('"').Replace('/', '\\').TrimEnd('\\');
                if (string.IsNullOrWhiteSpace(normalized) || !env.DirectoryExists(normalized))
                    continue;

                var name = ResolveDisplayName(env, installId, normalized);
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                // Only a valid entry claims the id, so a stale first-view entry leaves it to the
                // second view.
                seenIds.Add(installId);
                games.Add(new GameEntry
                {
                    Id         = PlatformId + "-" + installId,
                    Name       = name,
                    Installed  = true,
                    CoverUrl   = "",
                    BgUrl      = "",
                    LaunchUri  = "uplay://launch/" + installId + "/0",
                    InstallDir = normalized,
                    Launcher   = PlatformId,
                });
            }
        }

        return games;
    }

    /// <summary>
    /// Takes the first non-blank DisplayName from the Uplay Install entry under the uninstall
    /// roots, in their listed order, else the install folder's last segment. An empty result makes
    /// Scan skip the game.
    /// </summary>
    private static string ResolveDisplayName(ILibraryEnvironment env, string installId, string installDir)
    {
        foreach (var root in LibraryScannerHelpers.UninstallRoots)
        {
            var display = env.ReadRegistryString(RegistryRoot.LocalMachine, $"{root}\\Uplay Install {installId}", "DisplayName");
            if (!string.IsNullOrWhiteSpace(display))
                return LibraryScannerHelpers.CleanName(display);
        }

        return LibraryScannerHelpers.CleanName(Path.GetFileName(installDir));
    }
}
