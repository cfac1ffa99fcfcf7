/*
 * Runs a library sync from start to finish over a real temporary folder. It writes two app
 * manifests, then wires the scanners and the native and Playnite providers into LibrarySyncService
 * as the app does. It checks that a native sync reports two games, sets a status that the English
 * text maps to "Library synced." and saves a catalog that a fresh repository reads back. It then
 * forces the Playnite source and checks the failure path: exit code 3, a message naming the
 * missing script, a sync_error status, and the earlier catalog's count still at 2.
 */
using TvGameLauncher.App.Infrastructure;
using TvGameLauncher.App.Native;
using TvGameLauncher.Core.Library;
using TvGameLauncher.Core.Library.Scanners;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;
using TvGameLauncher.Core.Services;
using Xunit;

namespace TvGameLauncher.App.Tests;

public sealed class LibrarySyncJobTests
{
    // Real files under a temp folder; the registry holds only Steam's SteamPath.
    private sealed class SteamPc(string root, WindowsLibraryEnvironment files, string steamPath) : ILibraryEnvironment
    {
        /// <summary>
        /// Both well-known folders sit under the temporary root, so only the files this test writes
        /// exist beneath them.
        /// </summary>
        public string CommonApplicationDataDir => Path.Combine(root, "ProgramData");
        public string ProgramFilesX86Dir => Path.Combine(root, "Program Files (x86)");
        public bool FileExists(string path) => files.FileExists(path);
        public bool DirectoryExists(string path) => files.DirectoryExists(path);
        public string ReadAllText(string path) => files.ReadAllText(path);
        public IEnumerable<string> EnumerateFiles(string dir, string pattern) => files.EnumerateFiles(dir, pattern);
        public IEnumerable<string> EnumerateDirectories(string dir) => files.EnumerateDirectories(dir);
        /// <summary>
        /// Only the one SteamPath value under the current user answers. Every other registry read
        /// returns null, and the next member reports no subkeys anywhere.
        /// </summary>
        public string? ReadRegistryString(RegistryRoot root, string key, string name) =>
            (root, key, name) == (RegistryRoot.CurrentUser, @"Software\Valve\Steam", "SteamPath") ? steamPath : null;
        public IEnumerable<string> GetRegistrySubKeyNames(RegistryRoot root, string key) => [];
        public string? CopyAssetIfChanged(string source, string category, string target) => files.CopyAssetIfChanged(source, category, target);
        /// <summary>
        /// Playnite is always reported as not installed.
        /// </summary>
        public bool IsPlayniteInstalled() => false;
    }

    [Fact]
    public async Task SyncScansTheSteamLibraryAndWritesTheCatalogThatIsReadBack()
    {
        // The prefixed temporary subdirectory is unique per run, so repeated runs never share
        // manifests or catalog files.
        var root = Directory.CreateTempSubdirectory("tvgl-lib-").FullName;
        var dataDir = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
        var steam = Path.Combine(root, "Steam");
        foreach (var (appId, name) in new[] { ("620", "Portal 2"), ("440", "Team Fortress 2") })
        {
            Directory.CreateDirectory(Path.Combine(steam, "steamapps", "common", name));
            // Each manifest is a KeyValues text block with the appid, the name, StateFlags 4 and
            // an installdir equal to the folder created just above.
            File.WriteAllText(Path.Combine(steam, "steamapps", $"appmanifest_{appId}.acf"),
                $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{appId}\"\n\t\"name\"\t\t\"{name}\"\n\t\"StateFlags\"\t\t\"4\"\n\t\"installdir\"\t\t\"{name}\"\n}}\n");
        }

        // As Program joins them, without the artwork chain (tests reach no artwork host).
        var logger = new RotatingFileLogger(Path.Combine(dataDir, "launcher.log"));
        var clock = new SystemClock();
        var tracker = new ConsoleStateTracker(clock);
        var catalogRepository = new FileCatalogRepository(dataDir, log: logger);
        ILibraryScanner[] scanners =
        [
            new SteamLibraryScanner(), new EpicLibraryScanner(), new EaLibraryScanner(),
            new GogLibraryScanner(new GogGalaxySqliteStatsReader(logger)), new UbisoftLibraryScanner(),
            new BattleNetLibraryScanner(), new XboxLibraryScanner(), new RiotLibraryScanner(),
        ];
        using var notifier = new HaWebhookNotifier("", logger);
        var syncService = new LibrarySyncService(
            [new NativeLibraryProvider(scanners, new SteamPc(root, new WindowsLibraryEnvironment(dataDir), steam.Replace('\\', '/')), catalogRepository, clock, logger),
             new PlayniteLibraryProvider(new WindowsProcessSystem(root, logger), catalogRepository, clock, logger)],
            getConfiguredSource: () => "native", isPlayniteDetected: () => false, notifier, logger, tracker);

        Assert.Equal(new CommandResult(0, "Synced 2 games (native)"), await syncService.SyncAsync(false, false, CancellationToken.None));
        Assert.Equal("Library synced.", ConsoleLocalization.GetStatusText(tracker.Snapshot.Status, "en"));
        // A second repository with no logger reads the same data folder, so the ids below prove
        // the catalog was written to disk and not only held in memory.
        var reread = new FileCatalogRepository(dataDir);
        // Ids are "steam-" plus the appid. They are sorted first because the order in which the
        // manifests are found is not fixed.
        Assert.Equal(["steam-440", "steam-620"], reread.LoadPreviousCatalog()!.Games.Select(g => g.Id).Order());

        // The Playnite source with no sync script beside the exe answers through its error path.
        var playnite = await syncService.SyncAsync(new LibrarySyncOptions(ExplicitSource: "playnite"), true, CancellationToken.None);
        // With no sync script beside the executable, the Playnite provider answers with exit code
        // 3 instead of throwing.
        Assert.Equal(3, playnite.ExitCode);
        Assert.Contains("sync_playnite_games.ps1", playnite.Message);
        // The cached count is still 2, so the failed Playnite sync left the catalog from the
        // native sync in place.
        Assert.Equal(("sync_error", 2), (tracker.Snapshot.Status, reread.GetCachedGameCount()));
    }
}
