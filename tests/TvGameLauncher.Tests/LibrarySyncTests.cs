using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Library;
using TvGameLauncher.Core.Library.Artwork;
using TvGameLauncher.Core.Library.Scanners;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;
using TvGameLauncher.Core.Services;
using Xunit;

namespace TvGameLauncher.Tests;

/// <summary>The rules the library sync rests on: merge, overrides, manifests, preview, errors, artwork.</summary>
public sealed class LibrarySyncTests
{
    /// <summary>An in-memory PC: Windows paths (either slash), directories, files and registry values.</summary>
    internal sealed class MemEnv : ILibraryEnvironment
    {
        readonly HashSet<string> _dirs = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> _files = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> _reg = new(StringComparer.OrdinalIgnoreCase);
        public int AssetCopies;
        static string N(string p) => p.Replace('/', '\\').TrimEnd('\\');
        static string Parent(string p) { var i = N(p).LastIndexOf('\\'); return i > 0 ? N(p)[..i] : ""; }
        public MemEnv Dir(string p) { for (var d = N(p); d.Length > 0; d = Parent(d)) _dirs.Add(d); return this; }
        public MemEnv File(string p, string text) { Dir(Parent(p)); _files[N(p)] = text; return this; }
        public MemEnv Reg(RegistryRoot root, string key, string name, string value)
        {
            for (var k = key; k.Length > 0; k = Parent(k)) _reg.TryAdd($"{root}|{k}", "");
            _reg[$"{root}|{key}|{name}"] = value;
            return this;
        }
        public string CommonApplicationDataDir => "C:\\ProgramData";
        public string ProgramFilesX86Dir => "C:\\Program Files (x86)";
        public bool FileExists(string path) => _files.ContainsKey(N(path));
        public bool DirectoryExists(string path) => _dirs.Contains(N(path));
        public string ReadAllText(string path) => _files[N(path)];
        public IEnumerable<string> EnumerateFiles(string directory, string searchPattern)
        {
            var rx = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(searchPattern).Replace("\\*", ".*") + "$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return _files.Keys.Where(f => Parent(f).Equals(N(directory), StringComparison.OrdinalIgnoreCase) && rx.IsMatch(f[(f.LastIndexOf('\\') + 1)..])).ToList();
        }
        public IEnumerable<string> EnumerateDirectories(string directory) =>
            _dirs.Where(d => Parent(d).Equals(N(directory), StringComparison.OrdinalIgnoreCase)).ToList();
        public string? ReadRegistryString(RegistryRoot root, string subKeyPath, string valueName) =>
            _reg.TryGetValue($"{root}|{subKeyPath}|{valueName}", out var v) ? v : null;
        public IEnumerable<string> GetRegistrySubKeyNames(RegistryRoot root, string subKeyPath) =>
            _reg.Keys.Select(k => k.Split('|')).Where(p => p.Length == 2 && p[0] == root.ToString() && Parent(p[1]).Equals(subKeyPath, StringComparison.OrdinalIgnoreCase))
                .Select(p => p[1][(p[1].LastIndexOf('\\') + 1)..]).ToList();
        public string? CopyAssetIfChanged(string sourcePath, string category, string targetFileName) { AssetCopies++; return $"/api/{category}/{targetFileName}"; }
        public bool IsPlayniteInstalled() => false;
    }

    internal sealed class MemCatalog : ICatalogWriter
    {
        public GameCatalog? Previous;
        public LibraryOverrides? Overrides;
        public List<GameCatalog> Saved { get; } = new();
        public GameCatalog? LoadPreviousCatalog() => Previous;
        public LibraryOverrides? LoadOverrides() => Overrides;
        public void SaveCatalog(GameCatalog catalog) => Saved.Add(catalog);
    }

    sealed class Clock : IClock
    {
        public DateTime UtcNow => new(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        public Task DelayAsync(TimeSpan delay, CancellationToken ct = default) => Task.CompletedTask;
    }

    sealed class ListLog : ILauncherLogger { public List<string> Lines { get; } = new(); public void Log(string c, string m) { lock (Lines) Lines.Add(m); } }

    sealed class Ha : IHaNotifier
    {
        public List<IDictionary<string, object?>> Events { get; } = new();
        public Task SendEventAsync(IDictionary<string, object?> payload, string? launchId = null, CancellationToken ct = default) { Events.Add(payload); return Task.CompletedTask; }
    }

    sealed class ThrowingScanner(string platform) : ILibraryScanner
    {
        public string PlatformId => platform;
        public IReadOnlyList<GameEntry> Scan(ILibraryEnvironment env) => throw new IOException("disk busy");
    }

    sealed class Fetcher(Func<GameEntry, ArtworkResult> answer) : IArtworkFetcher
    {
        public int Calls;
        public bool IsConfigured => true;
        public Task<ArtworkResult?> TryFetchArtworkAsync(GameEntry game, bool needCover, bool needBg, CancellationToken ct)
        { Interlocked.Increment(ref Calls); return Task.FromResult<ArtworkResult?>(answer(game)); }
    }

    sealed class ScriptProcesses(Func<Task<int>> runScript) : IProcessSystem
    {
        public ProcessSummary? GetProcessById(int pid) => null;
        public IReadOnlyList<ProcessSummary> GetProcessesByName(string processName) => [];
        public IReadOnlyList<ProcessSummary> GetAllProcesses() => [];
        public bool IsProcessAlive(int pid) => false;
        public ProcessSummary? StartExecutable(string filePath, string? arguments = null, string? workingDirectory = null) => null;
        public void StartUri(string uri) { }
        public string? FindSteamExecutable() => null;
        public Task<bool> CloseGracefullyOrKillAsync(int pid, string processName, int gracefulWaitMs = 1500, CancellationToken ct = default) => Task.FromResult(true);
        public Task<int> RunSyncScriptAsync(CancellationToken ct = default) => runScript();
        public bool IsXboxGameBarGuideEnabled() => false;
    }

    const string SteamDir = "C:\\Program Files (x86)\\Steam";

    static string Acf(string appId, string name, string installDir, int flags = 4) =>
        $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{appId}\"\n\t\"name\"\t\t\"{name}\"\n\t\"StateFlags\"\t\t\"{flags}\"\n\t\"installdir\"\t\t\"{installDir}\"\n}}\n";

    /// <summary>A Steam client folder with Portal 2 and Team Fortress 2 installed.</summary>
    internal static MemEnv SteamPc() => new MemEnv()
        .Reg(RegistryRoot.CurrentUser, "Software\\Valve\\Steam", "SteamPath", "c:/program files (x86)/steam")
        .File(SteamDir + "\\steamapps\\appmanifest_620.acf", Acf("620", "Portal 2", "Portal 2"))
        .File(SteamDir + "\\steamapps\\appmanifest_440.acf", Acf("440", "Team Fortress 2", "Team Fortress 2"))
        .Dir(SteamDir + "\\steamapps\\common\\Portal 2").Dir(SteamDir + "\\steamapps\\common\\Team Fortress 2");

    static NativeLibraryProvider Native(ILibraryEnvironment env, MemCatalog catalog, IArtworkFetcher? fetcher = null, params ILibraryScanner[] scanners) =>
        new(scanners.Length > 0 ? scanners : [new SteamLibraryScanner()], env, catalog, new Clock(), new ListLog(), fetcher);

    [Fact]
    public async Task OverridesHideRenameAndAddManualGames()
    {
        var catalog = new MemCatalog
        {
            Overrides = new LibraryOverrides
            {
                HiddenIds = ["steam-440"],
                NameOverrides = new(StringComparer.OrdinalIgnoreCase) { ["STEAM-620"] = "  Portal Two " },
                ManualGames = [new GameEntry { Id = "manual-emu", Name = "Emulator", Installed = true, Launcher = "manual" },
                               new GameEntry { Id = "steam-620", Name = "Shadow copy" }],
            },
        };

        var result = await Native(SteamPc(), catalog).SyncAsync(new LibrarySyncOptions(), default);

        Assert.True(result.Success);
        var saved = Assert.Single(catalog.Saved);
        Assert.Equal(["manual-emu", "steam-620"], saved.Games.Select(g => g.Id));
        Assert.Equal("Portal Two", saved.Games[1].Name);
        Assert.Equal(2, saved.Count);
    }

    [Fact]
    public async Task PreviousCatalogIsMergedRestoredOnScannerErrorAndKeptForAMissingDrive()
    {
        var catalog = new MemCatalog
        {
            Previous = new GameCatalog
            {
                Games =
                [
                    new GameEntry { Id = "steam-620", Name = "Portal 2", Installed = true, CoverUrl = "https://cdn/p2.jpg", PlaytimeSec = 600, LastPlayed = "2025-01-01T00:00:00Z", Launcher = "steam" },
                    new GameEntry { Id = "steam-1", Name = "On USB drive", Installed = true, InstallDir = "E:\\SteamLibrary\\steamapps\\common\\X", Launcher = "steam" },
                    new GameEntry { Id = "steam-2", Name = "Uninstalled", Installed = true, InstallDir = SteamDir + "\\steamapps\\common\\Gone", Launcher = "steam" },
                    new GameEntry { Id = "epic-Salt", Name = "Celeste", Installed = true, InstallDir = "C:\\Games\\Celeste", Launcher = "epic" },
                ],
            },
        };

        var result = await Native(SteamPc(), catalog, null, new SteamLibraryScanner(), new ThrowingScanner("epic")).SyncAsync(new LibrarySyncOptions(), default);

        Assert.True(result.Success);
        var games = Assert.Single(catalog.Saved).Games.ToDictionary(g => g.Id!);
        Assert.Equal(["epic-Salt", "steam-1", "steam-440", "steam-620"], games.Keys.Order());
        Assert.Equal("https://cdn/p2.jpg", games["steam-620"].CoverUrl);
        Assert.Equal(600, games["steam-620"].PlaytimeSec);
        Assert.False(games["steam-1"].Installed);
        Assert.True(games["epic-Salt"].Installed);
        var epic = result.Scanners.Single(s => s.ScannerId == "epic");
        Assert.Equal(("error", 1), (epic.Status, epic.GamesFound));
        Assert.Contains("disk busy", epic.Message);

        var allFailed = await Native(SteamPc(), new MemCatalog(), null, new ThrowingScanner("steam")).SyncAsync(new LibrarySyncOptions(), default);
        Assert.Equal((false, "all_scanners_failed"), (allFailed.Success, allFailed.ErrorReason));
    }

    [Fact]
    public async Task SteamManifestEdgeCases()
    {
        var env = SteamPc()
            .File(SteamDir + "\\steamapps\\libraryfolders.vdf", "\"LibraryFolders\"\n{\n\t\"1\"\t\t\"D:\\\\Games\\\\Steam\"\n}\n")
            .File("D:\\Games\\Steam\\steamapps\\appmanifest_570.acf", Acf("570", "Dota 2", "dota 2 beta")).Dir("D:\\Games\\Steam\\steamapps\\common\\dota 2 beta")
            .File(SteamDir + "\\steamapps\\appmanifest_228980.acf", Acf("228980", "Steamworks Common Redistributables", "Steamworks Shared"))
            .File(SteamDir + "\\steamapps\\appmanifest_10.acf", Acf("10", "Updating", "Counter-Strike", flags: 1026))
            .File(SteamDir + "\\steamapps\\appmanifest_20.acf", Acf("20", "Folder gone", "Gone"))
            .File(SteamDir + "\\userdata\\42\\config\\localconfig.vdf",
                "\"UserLocalConfigStore\" { \"Software\" { \"Valve\" { \"Steam\" { \"apps\" { \"620\" { \"LastPlayed\" \"1719300000\" \"Playtime\" \"90\" } } } } } }");

        var probe = new SteamLibraryScanner().ScanWithDiagnostics(env);

        Assert.Equal(["steam-440", "steam-570", "steam-620"], probe.Games.Select(g => g.Id).Order());
        var portal = probe.Games.Single(g => g.Id == "steam-620");
        Assert.Equal((5400L, "steam://rungameid/620"), (portal.PlaytimeSec, portal.LaunchUri));
        Assert.StartsWith("2024-06-25T07:20:00", portal.LastPlayed);
        Assert.Equal(3, probe.ManifestsSeen);

        // Manifests whose keys the scanner no longer knows are reported, not silently dropped.
        var odd = new MemEnv().Reg(RegistryRoot.CurrentUser, "Software\\Valve\\Steam", "SteamPath", SteamDir)
            .File(SteamDir + "\\steamapps\\appmanifest_1.acf", "\"AppState\" { \"AppID\" \"\" \"title\" \"X\" }");
        var result = await Native(odd, new MemCatalog()).SyncAsync(new LibrarySyncOptions(DryRun: true), default);
        var steam = Assert.Single(result.Scanners);
        Assert.Equal(("manifests_found_zero_parsed", 1), (steam.DetectionState, steam.ManifestsSeen));
        Assert.Equal(["AppID", "title"], steam.SampleKeys);
    }

    [Fact]
    public void EpicManifestEdgeCases()
    {
        const string dir = "C:\\ProgramData\\Epic\\EpicGamesLauncher\\Data\\Manifests";
        static string Item(string name, string app, string location, string extra = "") =>
            $"{{ \"DisplayName\": \"{name}\", \"AppName\": \"{app}\", \"InstallLocation\": \"{location.Replace("\\", "\\\\")}\" {extra} }}";
        var env = new MemEnv().Dir("C:\\Games\\Celeste").Dir("C:\\Games\\Tool")
            .File(dir + "\\a.item", Item("Celeste", "Salt", "C:\\Games\\Celeste", ", \"CatalogNamespace\": \"ns\", \"CatalogItemId\": \"item\", \"AppCategories\": [\"public\", \"games\"]"))
            .File(dir + "\\b.item", Item("Celeste again", "Salt", "C:\\Games\\Celeste"))
            .File(dir + "\\c.item", Item("Half done", "Half", "C:\\Games\\Celeste", ", \"bIsIncompleteInstall\": true"))
            .File(dir + "\\d.item", Item("Editor", "Tool", "C:\\Games\\Tool", ", \"AppCategories\": [\"applications\"]"))
            .File(dir + "\\e.item", Item("Plugin", "Plug", "C:\\Games\\Tool", ", \"bIsApplication\": false"))
            .File(dir + "\\f.item", Item("Removed", "Gone", "C:\\Games\\Gone"))
            .File(dir + "\\g.item", Item("No app name", "", "C:\\Games\\Celeste"))
            .File(dir + "\\h.item", "{ not json");

        var probe = new EpicLibraryScanner().ScanWithDiagnostics(env);

        var game = Assert.Single(probe.Games);
        Assert.Equal(("epic-Salt", "Celeste"), (game.Id, game.Name));
        Assert.Equal("com.epicgames.launcher://apps/ns%3Aitem%3ASalt?action=launch&silent=true", game.LaunchUri);
        Assert.Equal(4, probe.ManifestsSeen);

        var bare = new EpicLibraryScanner().Scan(new MemEnv().Dir("C:\\G").File(dir + "\\x.item", Item("Bare", "Bare", "C:\\G")));
        Assert.Equal("com.epicgames.launcher://apps/Bare?action=launch&silent=true", Assert.Single(bare).LaunchUri);
    }

    [Fact]
    public void EaInstallerDataEdgeCases()
    {
        const string ea = "SOFTWARE\\WOW6432Node\\EA Games";
        static string Xml(string ids, string titles) => $"<DiPManifest><contentIDs>{ids}</contentIDs><gameTitles>{titles}</gameTitles></DiPManifest>";
        var env = new MemEnv()
            .Reg(RegistryRoot.LocalMachine, ea + "\\Game A", "Install Dir", "C:\\EA\\A\\")
            .File("C:\\EA\\A\\__Installer\\installerdata.xml", Xml("<contentID>123_sc</contentID><contentID>Origin.OFR.50.0001</contentID>", ""))
            .Reg(RegistryRoot.LocalMachine, ea + "\\B", "Install Dir", "C:\\EA\\B")
            .Reg(RegistryRoot.LocalMachine, ea + "\\B", "DisplayName", "")
            .File("C:\\EA\\B\\__Installer\\installerdata.xml", Xml("", "<gameTitle locale=\"de_DE\">Spiel</gameTitle><gameTitle locale=\"en_US\">Mass Effect: LE</gameTitle>"))
            .Reg(RegistryRoot.LocalMachine, ea + "\\C", "Install Dir", "C:\\EA\\C")
            .Reg(RegistryRoot.LocalMachine, ea + "\\C", "DisplayName", "戦場")
            .File("C:\\EA\\C\\__Installer\\installerdata.xml", Xml("", ""))
            .Reg(RegistryRoot.LocalMachine, ea + "\\D", "Install Dir", "C:\\EA\\D")
            .Reg(RegistryRoot.LocalMachine, ea + "\\D", "DisplayName", "ニード")
            .File("C:\\EA\\D\\__Installer\\installerdata.xml", Xml("", ""))
            .Reg(RegistryRoot.LocalMachine, ea + "\\E", "Install Dir", "C:\\EA\\E")
            .File("C:\\EA\\E\\__Installer\\installerdata.xml", "<broken");

        var probe = new EaLibraryScanner().ScanWithDiagnostics(env);
        var games = probe.Games.ToDictionary(g => g.Name);

        Assert.Equal(("ea-Origin.OFR.50.0001", "origin2://game/launch/?offerIds=Origin.OFR.50.0001"), (games["Game A"].Id, games["Game A"].LaunchUri));
        Assert.Equal("ea-b", games["B"].Id);
        // Names without Latin letters and no contentID still get an id each, so neither is lost.
        Assert.Equal(4, probe.Games.Select(g => g.Id).Distinct().Count());
        Assert.DoesNotContain(probe.Games, g => g.Id == "ea-");
        Assert.Equal(5, probe.ManifestsSeen);
        Assert.Equal((null, "Mass Effect: LE"), EaLibraryScanner.ParseInstallerDataXml(Xml("", "<gameTitle locale=\"de_DE\">Spiel</gameTitle><gameTitle locale=\"en_US\">Mass Effect: LE</gameTitle>")));
    }

    [Fact]
    public async Task DryRunPreviewWritesNothing()
    {
        var catalog = new MemCatalog();
        var fetcher = new Fetcher(_ => new ArtworkResult("/api/covers/x.jpg", null));
        var tracker = new ConsoleStateTracker(new Clock());
        var service = new LibrarySyncService([Native(SteamPc(), catalog, fetcher)], () => "native", () => false, new Ha(), new ListLog(), tracker);

        var preview = await service.PreviewAsync(null, default);

        Assert.True(preview.Success);
        Assert.Equal(2, preview.Catalog!.Games.Count);
        Assert.Empty(catalog.Saved);
        Assert.Equal(0, fetcher.Calls);
        Assert.Null(service.LastResult);
        Assert.NotEqual("syncing_library", tracker.Snapshot.SyncStatus);
    }

    [Fact]
    public async Task PlayniteWithoutItsScriptAnswersWithTheSyncErrorStatus()
    {
        var tracker = new ConsoleStateTracker(new Clock());
        var ha = new Ha();
        LibrarySyncService Service(Func<Task<int>> script) => new(
            [Native(SteamPc(), new MemCatalog()), new PlayniteLibraryProvider(new ScriptProcesses(script), new NullCatalog(), new Clock(), new ListLog())],
            () => "playnite", () => false, ha, new ListLog(), tracker);

        var missing = await Service(() => throw new FileNotFoundException("Playnite sync script not found: C:\\x\\sync_playnite_games.ps1")).SyncAsync(false, false, default);
        Assert.Equal(3, missing.ExitCode);
        Assert.Contains("not found", missing.Message);
        Assert.Equal("sync_error", tracker.Snapshot.Status);
        Assert.Equal("Library sync failed.", ConsoleLocalization.GetStatusText(tracker.Snapshot.Status, "en"));
        Assert.Equal("sync_failed", ha.Events[^1]["reason"]);

        var running = await Service(() => Task.FromResult(2)).SyncAsync(true, true, default);
        Assert.Equal(3, running.ExitCode);
        Assert.Equal("sync_error_playnite_running", tracker.Snapshot.Status);
        Assert.NotEmpty(ConsoleLocalization.GetStatusText(tracker.Snapshot.Status, "pl"));

        var native = await Service(() => Task.FromResult(0)).SyncAsync(new LibrarySyncOptions(ExplicitSource: "native"), false, default);
        Assert.Equal((0, "Synced 2 games (native)"), (native.ExitCode, native.Message));
        Assert.Equal("Library synced.", ConsoleLocalization.GetStatusText(tracker.Snapshot.Status, "en"));
    }

    sealed class NullCatalog : ICatalogRepository
    {
        public GameEntry? ResolveGame(string query) => null;
        public int GetCachedGameCount() => 0;
        public Resolution GetTargetVddResolution() => Resolution.Default;
        public string ReadCurrentLaunchId() => "";
        public void SaveActiveSessionSnapshot(ActiveSession? session) { }
        public bool TryLoadStaleSessionSnapshot(out StaleSessionSnapshot? snapshot) { snapshot = null; return false; }
        public void RecordGameLaunched(string gameId, DateTime playedAtUtc) { }
    }

    [Fact]
    public async Task ArtworkFailuresStaySoftPerGame()
    {
        var down = new Fetcher(_ => throw new HttpRequestException("Host not found"));
        var cdn = new Fetcher(g => g.Id == "steam-620" ? new ArtworkResult("/api/covers/steam-620.jpg", null) : throw new TaskCanceledException("timeout"));
        var chain = new CompositeArtworkFetcher([down, cdn], new ListLog());
        var catalog = new MemCatalog();

        var result = await Native(SteamPc(), catalog, chain).SyncAsync(new LibrarySyncOptions(), default);

        Assert.True(result.Success);
        Assert.Equal(2, catalog.Saved.Count);
        var games = catalog.Saved[^1].Games.ToDictionary(g => g.Id!);
        Assert.Equal("/api/covers/steam-620.jpg", games["steam-620"].CoverUrl);
        Assert.Equal("", games["steam-440"].CoverUrl);
    }

    [Fact]
    public void ArtworkAnswersAreParsed()
    {
        Assert.Equal("620", SteamStoreArtworkParser.ParseBestAppId(
            """{"total":2,"items":[{"id":0,"name":"Portal 2"},{"id":659,"name":"Portal 2 - The Final Hours"},{"id":620,"name":"Portal 2™"}]}""", "Portal 2"));
        Assert.Null(SteamStoreArtworkParser.ParseBestAppId("""{"items":[{"id":1,"name":"Portal"}]}""", "Portal 2"));
        Assert.Equal(["https://cdn/bg_raw.jpg", "https://cdn/ss2.jpg"], SteamStoreArtworkParser.ParseAppDetailsBackdropCandidateUrls(
            """{"620":{"success":true,"data":{"background_raw":" https://cdn/bg_raw.jpg ","screenshots":[{"id":1},{"path_full":"https://cdn/ss2.jpg"},{"path_full":"https://cdn/ss3.jpg"}]}}}""", "620"));
        Assert.Empty(SteamStoreArtworkParser.ParseAppDetailsBackdropCandidateUrls("""{"620":{"success":false}}""", "620"));
        Assert.Empty(SteamStoreArtworkParser.ParseAppDetailsBackdropCandidateUrls("<html>", "620"));

        Assert.Equal(("https://images.gog.com/logo2x.png", null), GogArtworkParser.ParseProductImages(
            """{"id":1207658924,"images":{"logo":"//images.gog.com/logo.png","logo2x":"//images.gog.com/logo2x.png","background":"javascript:alert(1)"}}"""));
        Assert.Equal((null, null), GogArtworkParser.ParseProductImages("""{"images":[]}"""));
        Assert.Equal("1207658924", GogArtworkParser.ExtractGogGameId("gog-1207658924"));
        Assert.Null(GogArtworkParser.ExtractGogGameId("gog-abc"));

        Assert.Equal("https://lutris/win.jpg", LutrisArtworkParser.ParseBestWindowsCoverUrl(
            """{"results":[{"name":"Celeste","coverart":"https://lutris/linux.jpg","platforms":[{"name":"Linux"}]},{"name":"Celeste Classic","coverart":"https://lutris/cc.jpg","platforms":[{"name":"Windows"}]},{"name":"Celeste","coverart":"https://lutris/win.jpg","platforms":[{"name":"Windows"}]}]}""", "Celeste"));
        Assert.Equal("https://lutris/linux.jpg", LutrisArtworkParser.ParseBestWindowsCoverUrl(
            """{"results":[{"name":"Celeste","coverart":"ftp://x"},{"name":"CELESTE","coverart":"https://lutris/linux.jpg"}]}""", "Celeste"));

        const string cat = """[{"id":"item","title":"Celeste","keyImages":[{"type":"Thumbnail","url":"https://epic/thumb.jpg","width":300,"height":400},{"type":"DieselGameBoxTall","url":"https://epic/tall.jpg","width":1200,"height":1600},{"type":"DieselGameBox","url":"https://epic/wide.jpg","width":2560,"height":1440},{"type":"Screenshot","url":"https://epic/small.jpg","width":640,"height":360}]},{"id":"none","keyImages":[]}]""";
        var expected = ("https://epic/tall.jpg", "https://epic/wide.jpg");
        Assert.Equal(expected, EpicCatalogCacheParser.ParseCatalogImages(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(cat)), "item", null));
        Assert.Equal(expected, EpicCatalogCacheParser.ParseCatalogImages(cat, "other", "celeste"));
        Assert.Equal((null, null), EpicCatalogCacheParser.ParseCatalogImages("!!not base64!!", "item", null));
        Assert.Equal("item", EpicCatalogCacheParser.ExtractCatalogItemId("com.epicgames.launcher://apps/ns%3Aitem%3ASalt?action=launch"));
    }
}
