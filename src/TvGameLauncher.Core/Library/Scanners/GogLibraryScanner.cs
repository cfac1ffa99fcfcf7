using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Library.Scanners;

/// <summary>
/// GOG installed-game scanner. Every GOG installer (Galaxy or offline) writes
/// <c>HKLM\SOFTWARE\[WOW6432Node\]GOG.com\Games\&lt;productId&gt;</c> with <c>gameName</c>,
/// <c>path</c>, <c>exe</c>, <c>launchParam</c> and <c>workingDir</c>; DLCs carry a non-empty
/// <c>dependsOn</c>. Play time and last-played come from the GOG Galaxy database.
/// </summary>
public sealed class GogLibraryScanner : ILibraryScanner
{
    /// <summary>The 32-bit view is read first; an id found there wins.</summary>
    private static readonly string[] GogRegistryRoots =
    [
        "SOFTWARE\\WOW6432Node\\GOG.com",
        "SOFTWARE\\GOG.com",
    ];

    private readonly IGogGalaxyStatsReader _statsReader;

    public GogLibraryScanner(IGogGalaxyStatsReader statsReader)
    {
        _statsReader = statsReader;
    }

    public string PlatformId => "gog";

    public IReadOnlyList<GameEntry> Scan(ILibraryEnvironment env)
    {
        var games = new List<GameEntry>();
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var galaxyExe = ResolveGalaxyExe(env);
        var stats = ReadStats(env);

        foreach (var gogRoot in GogRegistryRoots)
        {
            var gamesRoot = gogRoot + "\\Games";
            foreach (var productId in env.GetRegistrySubKeyNames(RegistryRoot.LocalMachine, gamesRoot))
            {
                // Only numeric product ids are taken: the id goes into the Galaxy command line and
                // the GOG API lookup of the artwork fetcher.
                if (string.IsNullOrWhiteSpace(productId) || !productId.All(char.IsDigit))
                    continue;
                var key = gamesRoot + "\\" + productId;
                if (!string.IsNullOrWhiteSpace(env.ReadRegistryString(RegistryRoot.LocalMachine, key, "dependsOn")))
                    continue;
                if (!seenIds.Add(productId))
                    continue;

                var name = LibraryScannerHelpers.CleanName(env.ReadRegistryString(RegistryRoot.LocalMachine, key, "gameName"));
                var installDir = NormalizePath(env.ReadRegistryString(RegistryRoot.LocalMachine, key, "path"));
                if (string.IsNullOrWhiteSpace(name) || installDir is null || !env.DirectoryExists(installDir))
                    continue;

                var launchExe = BuildLaunch(env, key, productId, installDir, galaxyExe);
                if (launchExe is null)
                    continue;

                stats.TryGetValue(productId, out var gameStats);
                games.Add(new GameEntry
                {
                    Id          = PlatformId + "-" + productId,
                    Name        = name,
                    Installed   = true,
                    CoverUrl    = "",
                    BgUrl       = "",
                    LaunchExe   = launchExe,
                    InstallDir  = installDir,
                    Launcher    = PlatformId,
                    LastPlayed  = gameStats.LastPlayedUtc,
                    PlaytimeSec = gameStats.PlaytimeSec,
                });
            }
        }

        return games;
    }

    /// <summary>
    /// Through GOG Galaxy when it is installed, so Galaxy keeps counting the play time this
    /// scanner reads back; otherwise the game's own executable with its registered arguments.
    /// Null when neither can be started.
    /// </summary>
    private static LaunchExecutable? BuildLaunch(
        ILibraryEnvironment env, string key, string productId, string installDir, string? galaxyExe)
    {
        if (galaxyExe is not null)
        {
            return new LaunchExecutable
            {
                Name = "Play",
                Path = galaxyExe,
                Arguments = $"/command=runGame /gameId={productId} /path=\"{installDir}\"",
                WorkingDir = Path.GetDirectoryName(galaxyExe) ?? "",
            };
        }

        var exe = NormalizePath(env.ReadRegistryString(RegistryRoot.LocalMachine, key, "exe"));
        if (exe is null || !env.FileExists(exe))
            return null;
        var workingDir = NormalizePath(env.ReadRegistryString(RegistryRoot.LocalMachine, key, "workingDir"));
        return new LaunchExecutable
        {
            Name = "Play",
            Path = exe,
            Arguments = env.ReadRegistryString(RegistryRoot.LocalMachine, key, "launchParam")?.Trim() ?? "",
            WorkingDir = workingDir ?? Path.GetDirectoryName(exe) ?? "",
        };
    }

    /// <summary>
    /// GalaxyClient\paths\client holds the install folder; the Program Files (x86) default is the
    /// fallback.
    /// </summary>
    private static string? ResolveGalaxyExe(ILibraryEnvironment env)
    {
        foreach (var gogRoot in GogRegistryRoots)
        {
            var dir = NormalizePath(env.ReadRegistryString(RegistryRoot.LocalMachine, gogRoot + "\\GalaxyClient\\paths", "client"));
            if (dir is null) continue;
            var exeName = env.ReadRegistryString(RegistryRoot.LocalMachine, gogRoot + "\\GalaxyClient", "clientExecutable");
            var candidate = Path.Combine(dir, string.IsNullOrWhiteSpace(exeName) ? "GalaxyClient.exe" : exeName.Trim());
            if (env.FileExists(candidate)) return candidate;
        }

        var defaultPath = Path.Combine(env.ProgramFilesX86Dir, "GOG Galaxy", "GalaxyClient.exe");
        return env.FileExists(defaultPath) ? defaultPath : null;
    }

    /// <summary>
    /// Galaxy 2.0 keeps its database in ProgramData\GOG.com\Galaxy\storage. Keyed by bare product
    /// id; empty when Galaxy is not installed.
    /// </summary>
    private IReadOnlyDictionary<string, PlatformGameStats> ReadStats(ILibraryEnvironment env)
    {
        var storageDir = Path.Combine(env.CommonApplicationDataDir, "GOG.com", "Galaxy", "storage");
        foreach (var fileName in new[] { "galaxy-2.0.db", "storage.db" })
        {
            var dbPath = Path.Combine(storageDir, fileName);
            if (env.FileExists(dbPath))
                return _statsReader.ReadStats(dbPath);
        }

        return new Dictionary<string, PlatformGameStats>();
    }

    /// <summary>Strips quotes, unifies separators and drops trailing backslashes; blank gives null.</summary>
    private static string? NormalizePath(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var normalized = raw.Trim().Trim('"').Replace('/', '\\').TrimEnd('\\');
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }
}
