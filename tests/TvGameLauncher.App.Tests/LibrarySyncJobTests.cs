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
    /// <summary>
    /// The PC as the scanners see it: files through the real WindowsLibraryEnvironment under a
    /// temporary folder, registry values from a small table (a Steam install's SteamPath).
    /// </summary>
    private sealed class SteamPcEnvironment(string root, WindowsLibraryEnvironment files, Dictionary<string, string> registry) : ILibraryEnvironment
    {
        public string CommonApplicationDataDir => Path.Combine(root, "ProgramData");
        public string ProgramFilesX86Dir => Path.Combine(root, "Program Files (x86)");
        public bool FileExists(string path) => files.FileExists(path);
        public bool DirectoryExists(string path) => files.DirectoryExists(path);
        public string ReadAllText(string path) => files.ReadAllText(path);
        public IEnumerable<string> EnumerateFiles(string directory, string searchPattern) => files.EnumerateFiles(directory, searchPattern);
        public IEnumerable<string> EnumerateDirectories(string directory) => files.EnumerateDirectories(directory);
        public string? ReadRegistryString(RegistryRoot root, string subKeyPath, string valueName) =>
            registry.GetValueOrDefault($"{root}\\{subKeyPath}\\{valueName}");
        public IEnumerable<string> GetRegistrySubKeyNames(RegistryRoot root, string subKeyPath) => [];
        public string? CopyAssetIfChanged(string sourcePath, string category, string targetFileName) => files.CopyAssetIfChanged(sourcePath, category, targetFileName);
        public bool HasUsableCachedCover(string? coverUrl) => files.HasUsableCachedCover(coverUrl!);
        public bool IsPlayniteInstalled() => false;
    }

    [Fact]
    public async Task SyncScansTheSteamLibraryAndWritesTheCatalogThatIsReadBack()
    {
        var root = Directory.CreateTempSubdirectory("tvgl-lib-").FullName;
        var dataDir = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
        var steam = Path.Combine(root, "Steam");
        foreach (var (appId, name) in new[] { ("620", "Portal 2"), ("440", "Team Fortress 2") })
        {
            Directory.CreateDirectory(Path.Combine(steam, "steamapps", "common", name));
            File.WriteAllText(Path.Combine(steam, "steamapps", $"appmanifest_{appId}.acf"),
                $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{appId}\"\n\t\"name\"\t\t\"{name}\"\n\t\"StateFlags\"\t\t\"4\"\n\t\"installdir\"\t\t\"{name}\"\n}}\n");
        }

        // Joined as Program joins them, with no artwork chain (the artwork hosts are not reached from tests).
        var logger = new RotatingFileLogger(Path.Combine(dataDir, "launcher.log"));
        var clock = new SystemClock();
        var tracker = new ConsoleStateTracker(clock);
        var env = new SteamPcEnvironment(root, new WindowsLibraryEnvironment(dataDir),
            new() { ["CurrentUser\\Software\\Valve\\Steam\\SteamPath"] = steam.Replace('\\', '/') });
        var catalogRepository = new FileCatalogRepository(dataDir, log: logger);
        ILibraryScanner[] scanners =
        [
            new SteamLibraryScanner(), new EpicLibraryScanner(), new EaLibraryScanner(),
            new GogLibraryScanner(new GogGalaxySqliteStatsReader(logger)), new UbisoftLibraryScanner(),
            new BattleNetLibraryScanner(), new XboxLibraryScanner(), new RiotLibraryScanner(),
        ];
        using var notifier = new HaWebhookNotifier("", logger);
        var syncService = new LibrarySyncService(
            [new NativeLibraryProvider(scanners, env, catalogRepository, clock, logger),
             new PlayniteLibraryProvider(new WindowsProcessSystem(root, logger), catalogRepository, clock, logger)],
            getConfiguredSource: () => "native", isPlayniteDetected: () => false, notifier, logger, tracker);

        var result = await syncService.SyncAsync(false, false, CancellationToken.None);

        Assert.Equal(new CommandResult(0, "Synced 2 games (native)"), result);
        Assert.Equal("Library synced.", ConsoleLocalization.GetStatusText(tracker.Snapshot.Status, "en"));
        var reread = new FileCatalogRepository(dataDir);
        Assert.Equal(["steam-440", "steam-620"], reread.LoadPreviousCatalog()!.Games.Select(g => g.Id).Order());
        Assert.Equal("steam-620", reread.ResolveGame("Portal 2")?.Id);
        Assert.Equal(2, syncService.LastResult!.Scanners.Single(s => s.ScannerId == "steam").GamesFound);

        // The Playnite source with no Playnite script beside the exe answers through its error path.
        var playnite = await syncService.SyncAsync(new LibrarySyncOptions(ExplicitSource: "playnite"), true, CancellationToken.None);
        Assert.Equal(3, playnite.ExitCode);
        Assert.Contains("sync_playnite_games.ps1", playnite.Message);
        Assert.Equal("sync_error", tracker.Snapshot.Status);
        Assert.Equal(2, reread.GetCachedGameCount());
    }
}
