/*
 * Runs the library sync pipeline against in-memory fakes. MemEnv replaces disk and registry, and
 * MemCatalog records what would be persisted. Small stubs take the place of the clock, notifier,
 * artwork fetchers and process system. Most tests build a MemEnv fluently and pass it either to a
 * scanner or, through the Native helper, to NativeLibraryProvider, run a sync, then inspect the
 * saved catalog or per-scanner diagnostics. Others drive LibrarySyncService on top of a provider
 * to check preview and failure reporting, and the last test calls the artwork response parsers
 * directly on raw JSON.
 */
using System.Text.RegularExpressions;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Library;
using TvGameLauncher.Core.Library.Artwork;
using TvGameLauncher.Core.Library.Scanners;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;
using TvGameLauncher.Core.Services;
using Xunit;

namespace TvGameLauncher.Tests;

/// <summary>
/// Every test builds its own fakes, so no state carries over between tests.
/// </summary>
public sealed class LibrarySyncTests
{
    /// <summary>
    /// Shared case-insensitive comparison, matching how the fake treats every path and key.
    /// </summary>
    const StringComparison Oic = StringComparison.OrdinalIgnoreCase;

    /// <summary>An in-memory PC: Windows paths (either slash), directories, files and registry values.</summary>
    internal sealed class MemEnv : ILibraryEnvironment
    {
        /// <summary>
        /// Every known directory, stored normalized; Dir and File add all ancestors, so
        /// DirectoryExists holds for the whole chain down to a bare drive such as "C:".
        /// </summary>
        readonly HashSet<string> _dirs = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Normalized file path mapped to its text; FileExists and ReadAllText both look here.
        /// </summary>
        readonly Dictionary<string, string> _files = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Registry store with two entry shapes: "root|key" marks that a key exists (its value is
        /// unused), and "root|key|name" holds a value; GetRegistrySubKeyNames tells them apart by
        /// part count.
        /// </summary>
        readonly Dictionary<string, string> _reg = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Turns either slash into a backslash and drops trailing ones, so "C:/A/" and "C:\A" hit
        /// the same entry.
        /// </summary>
        static string N(string p) => p.Replace('/', '\\').TrimEnd('\\');
        /// <summary>
        /// Everything before the last backslash, or "" when there is none or it is the first
        /// character; "C:\A\B" gives "C:\A", then "C:", then "".
        /// </summary>
        static string Parent(string p) { var i = N(p).LastIndexOf('\\'); return i > 0 ? N(p)[..i] : ""; }
        /// <summary>
        /// Walks from the path up to its drive adding each level, so Dir("C:\A\B") also registers
        /// "C:\A" and "C:".
        /// </summary>
        public MemEnv Dir(string p) { for (var d = N(p); d.Length > 0; d = Parent(d)) _dirs.Add(d); return this; }
        /// <summary>
        /// Registers the parent chain first so the file's folder is enumerable, then stores or
        /// overwrites the text.
        /// </summary>
        public MemEnv File(string p, string text) { Dir(Parent(p)); _files[N(p)] = text; return this; }
        public MemEnv Reg(RegistryRoot root, string key, string name, string value)
        {
            // Marks the key and each ancestor as existing, and TryAdd leaves earlier markers
            // alone; "Software\Valve\Steam" adds three markers.
            for (var k = key; k.Length > 0; k = Parent(k)) _reg.TryAdd($"{root}|{k}", "");
            // A later call with the same key and name replaces the value.
            _reg[$"{root}|{key}|{name}"] = value;
            return this;
        }
        /// <summary>
        /// Fixed well-known roots; scanners build manifest and client paths from these, so test
        /// files must sit under them.
        /// </summary>
        public string CommonApplicationDataDir => "C:\\ProgramData";
        public string ProgramFilesX86Dir => "C:\\Program Files (x86)";
        public bool FileExists(string p) => _files.ContainsKey(N(p));
        public bool DirectoryExists(string p) => _dirs.Contains(N(p));
        /// <summary>
        /// A missing file throws KeyNotFoundException from the dictionary indexer instead of
        /// returning text.
        /// </summary>
        public string ReadAllText(string p) => _files[N(p)];
        public IEnumerable<string> EnumerateFiles(string dir, string pattern)
        {
            // Converts a glob into an anchored, case-insensitive regex where only '*' is a
            // wildcard: "appmanifest_*.acf" becomes "^appmanifest_.*\.acf$".
            var rx = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
            // Returns only files directly in dir, testing the pattern against the file name alone.
            return _files.Keys.Where(f => Parent(f).Equals(N(dir), Oic) && rx.IsMatch(f[(f.LastIndexOf('\\') + 1)..])).ToList();
        }
        /// <summary>
        /// Direct child directories only, never deeper descendants.
        /// </summary>
        public IEnumerable<string> EnumerateDirectories(string dir) => _dirs.Where(d => Parent(d).Equals(N(dir), Oic)).ToList();
        /// <summary>
        /// Null when the value was never set; a value set to "" comes back as "".
        /// </summary>
        public string? ReadRegistryString(RegistryRoot root, string key, string name) => _reg.GetValueOrDefault($"{root}|{key}|{name}");
        /// <summary>
        /// Keeps the two-part existence markers under this root whose parent equals key, and
        /// returns each one's last segment; key is compared as passed, without slash normalization.
        /// </summary>
        public IEnumerable<string> GetRegistrySubKeyNames(RegistryRoot root, string key) =>
            _reg.Keys.Select(k => k.Split('|')).Where(p => p.Length == 2 && p[0] == root.ToString() && Parent(p[1]).Equals(key, Oic))
                .Select(p => p[1][(p[1].LastIndexOf('\\') + 1)..]).ToList();
        /// <summary>
        /// Copies nothing and returns a URL built from category and target, so artwork paths in
        /// results are predictable.
        /// </summary>
        public string? CopyAssetIfChanged(string src, string category, string target) => $"/api/{category}/{target}";
        /// <summary>
        /// IsPlayniteInstalled always reports false here.
        /// </summary>
        public bool IsPlayniteInstalled() => false;
    }

    /// <summary>
    /// Hands back preset previous data and overrides, and records each save instead of writing it.
    /// </summary>
    internal sealed class MemCatalog : ICatalogWriter
    {
        public GameCatalog? Previous;
        public LibraryOverrides? Overrides;
        /// <summary>
        /// One entry per SaveCatalog call; tests count entries to see how many times a sync
        /// persisted.
        /// </summary>
        public List<GameCatalog> Saved { get; } = new();
        public GameCatalog? LoadPreviousCatalog() => Previous;
        public LibraryOverrides? LoadOverrides() => Overrides;
        public void SaveCatalog(GameCatalog catalog) => Saved.Add(catalog);
    }

    /// <summary>
    /// Fixed time and no real waiting, so any delay a sync requests completes at once.
    /// </summary>
    sealed class Clock : IClock
    {
        public DateTime UtcNow => new(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        public Task DelayAsync(TimeSpan d, CancellationToken ct) => Task.CompletedTask;
    }

    /// <summary>
    /// Keeps every sent event so tests can read the last one's fields; the id argument is ignored.
    /// </summary>
    sealed class Ha : IHaNotifier
    {
        public List<IDictionary<string, object?>> Events { get; } = new();
        public Task SendEventAsync(IDictionary<string, object?> e, string? id, CancellationToken ct) { Events.Add(e); return Task.CompletedTask; }
    }

    /// <summary>
    /// Fails every scan with an IOException, whose message the sync is expected to surface in its
    /// diagnostics.
    /// </summary>
    sealed class ThrowingScanner(string platform) : ILibraryScanner
    {
        public string PlatformId => platform;
        public IReadOnlyList<GameEntry> Scan(ILibraryEnvironment env) => throw new IOException("disk busy");
    }

    /// <summary>
    /// The delegate supplies the answer for each game and may throw instead; Calls counts every
    /// attempt.
    /// </summary>
    sealed class Fetcher(Func<GameEntry, ArtworkResult> answer) : IArtworkFetcher
    {
        /// <summary>
        /// Incremented with Interlocked so the count stays exact even if fetches overlap.
        /// </summary>
        public int Calls;
        public bool IsConfigured => true;
        public Task<ArtworkResult?> TryFetchArtworkAsync(GameEntry game, bool needCover, bool needBg, CancellationToken ct)
        { Interlocked.Increment(ref Calls); return Task.FromResult<ArtworkResult?>(answer(game)); }
    }

    /// <summary>
    /// Everything here is inert except the sync script, whose exit code comes from the delegate.
    /// </summary>
    sealed class ScriptProcesses(Func<Task<int>> runScript) : IProcessSystem
    {
        public ProcessSummary? GetProcessById(int p) => null;
        public IReadOnlyList<ProcessSummary> GetProcessesByName(string n) => [];
        public IReadOnlyList<ProcessSummary> GetAllProcesses() => [];
        public bool IsProcessAlive(int p) => false;
        public ProcessSummary? StartExecutable(string f, string? a, string? w) => null;
        public void StartUri(string u) { }
        public string? FindSteamExecutable() => null;
        public Task<bool> CloseGracefullyOrKillAsync(int p, string n, int ms, CancellationToken ct) => Task.FromResult(true);
        public Task<int> RunSyncScriptAsync(CancellationToken ct) => runScript();
        public bool IsXboxGameBarGuideEnabled() => false;
    }

    /// <summary>
    /// Default install root; SteamPc's registry value names the same folder with other casing and
    /// forward slashes.
    /// </summary>
    const string SteamDir = "C:\\Program Files (x86)\\Steam";

    /// <summary>
    /// Builds a minimal app manifest of tab-separated quoted pairs; flags defaults to 4, the value
    /// every accepted manifest in these tests uses.
    /// </summary>
    static string Acf(string appId, string name, string installDir, int flags = 4) =>
        $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{appId}\"\n\t\"name\"\t\t\"{name}\"\n\t\"StateFlags\"\t\t\"{flags}\"\n\t\"installdir\"\t\t\"{installDir}\"\n}}\n";

    /// <summary>
    /// A PC with two apps, 620 and 440, each with a manifest and an install folder, giving ids
    /// steam-620 and steam-440.
    /// </summary>
    internal static MemEnv SteamPc() => new MemEnv()
        .Reg(RegistryRoot.CurrentUser, "Software\\Valve\\Steam", "SteamPath", "c:/program files (x86)/steam")
        .File(SteamDir + "\\steamapps\\appmanifest_620.acf", Acf("620", "Portal 2", "Portal 2"))
        .File(SteamDir + "\\steamapps\\appmanifest_440.acf", Acf("440", "TF2", "TF2"))
        .Dir(SteamDir + "\\steamapps\\common\\Portal 2").Dir(SteamDir + "\\steamapps\\common\\TF2");

    /// <summary>
    /// Falls back to SteamLibraryScanner alone when no scanners are given; because scanners is a
    /// params array after the optional fetcher, callers supplying scanners must also pass the
    /// fetcher, even as null.
    /// </summary>
    static NativeLibraryProvider Native(ILibraryEnvironment env, MemCatalog catalog, IArtworkFetcher? fetcher = null, params ILibraryScanner[] scanners) =>
        new(scanners.Length > 0 ? scanners : [new SteamLibraryScanner()], env, catalog, new Clock(), new NullLog(), fetcher);

    [Fact]
    public async Task OverridesHideRenameAndAddManualGames()
    {
        // Hides steam-440, renames steam-620 through an upper-case key with padding, and adds one
        // new manual game plus one whose id collides with a scanned game.
        var catalog = new MemCatalog
        {
            Overrides = new LibraryOverrides
            {
                HiddenIds = ["steam-440"],
                NameOverrides = new(StringComparer.OrdinalIgnoreCase) { ["STEAM-620"] = "  Portal Two " },
                ManualGames = [new() { Id = "manual-emu", Name = "Emulator", Installed = true, Launcher = "manual" }, new() { Id = "steam-620", Name = "Copy" }],
            },
        };

        // No fetcher is given, so the sync is expected to save exactly once.
        var result = await Native(SteamPc(), catalog).SyncAsync(new LibrarySyncOptions(), default);

        Assert.True(result.Success);
        var saved = Assert.Single(catalog.Saved);
        // The hidden game is gone and the colliding manual entry adds no second steam-620, leaving
        // two games with manual-emu first.
        Assert.Equal(["manual-emu", "steam-620"], saved.Games.Select(g => g.Id));
        // The override key matched case-insensitively and its surrounding spaces were trimmed.
        Assert.Equal("Portal Two", saved.Games[1].Name);
        Assert.Equal(2, saved.Count);
    }

    [Fact]
    public async Task PreviousCatalogIsMergedRestoredOnScannerErrorAndKeptForAMissingDrive()
    {
        // One previous entry per merge rule: a null id, a still-installed game with cover and
        // playtime, one on drive E: (which the fake lacks), one whose folder on the existing C: is
        // gone, and one belonging to a scanner that will fail.
        var catalog = new MemCatalog
        {
            Previous = new GameCatalog
            {
                Games =
                [
                    new() { Id = null!, Name = "No id" },
                    new() { Id = "steam-620", Name = "Portal 2", Installed = true, CoverUrl = "https://c/p2.jpg", PlaytimeSec = 600, Launcher = "steam" },
                    new() { Id = "steam-1", Name = "USB", Installed = true, InstallDir = "E:\\Lib\\X", Launcher = "steam" },
                    new() { Id = "steam-2", Name = "Gone", Installed = true, InstallDir = "C:\\Gone", Launcher = "steam" },
                    new() { Id = "epic-Salt", Name = "Celeste", Installed = true, InstallDir = "C:\\Celeste", Launcher = "epic" },
                ],
            },
        };

        // The scanner labelled epic throws, while SteamLibraryScanner succeeds.
        var result = await Native(SteamPc(), catalog, null, new SteamLibraryScanner(), new ThrowingScanner("epic")).SyncAsync(new LibrarySyncOptions(), default);

        Assert.True(result.Success);
        var games = Assert.Single(catalog.Saved).Games.ToDictionary(g => g.Id!);
        // The null-id and vanished entries are dropped; steam-1 survives because its drive is
        // absent, and epic-Salt is restored because its scanner failed.
        Assert.Equal(["epic-Salt", "steam-1", "steam-440", "steam-620"], games.Keys.Order());
        // Fields the scan does not supply are carried over from the previous entry.
        Assert.Equal("https://c/p2.jpg", games["steam-620"].CoverUrl);
        Assert.Equal(600, games["steam-620"].PlaytimeSec);
        // Kept from a missing drive, but no longer counted as installed.
        Assert.False(games["steam-1"].Installed);
        Assert.True(games["epic-Salt"].Installed);
        var epic = result.Scanners.Single(s => s.ScannerId == "epic");
        // The failed scanner reports error status, and GamesFound counts the one game restored for
        // it.
        Assert.Equal(("error", 1), (epic.Status, epic.GamesFound));
        Assert.Contains("disk busy", epic.Message);

        // A failure of some scanners still succeeds, as above; when every scanner fails, the whole
        // result becomes a failure.
        var allFailed = await Native(SteamPc(), new MemCatalog(), null, new ThrowingScanner("steam")).SyncAsync(new LibrarySyncOptions(), default);
        Assert.Equal((false, "all_scanners_failed"), (allFailed.Success, allFailed.ErrorReason));
    }

    [Fact]
    public async Task SteamManifestEdgeCases()
    {
        // Adds a second library listed in libraryfolders.vdf (backslashes doubled inside the
        // file). Also adds manifests to be skipped: app 228980, one with flags 1026, and one whose
        // folder is missing. A localconfig.vdf under a user folder supplies play data for 620.
        var env = SteamPc()
            .File(SteamDir + "\\steamapps\\libraryfolders.vdf", "\"LibraryFolders\"\n{\n\t\"1\"\t\t\"D:\\\\Games\\\\Steam\"\n}\n")
            .File("D:\\Games\\Steam\\steamapps\\appmanifest_570.acf", Acf("570", "Dota 2", "dota 2 beta")).Dir("D:\\Games\\Steam\\steamapps\\common\\dota 2 beta")
            .File(SteamDir + "\\steamapps\\appmanifest_228980.acf", Acf("228980", "Redist", "Redist"))
            .File(SteamDir + "\\steamapps\\appmanifest_10.acf", Acf("10", "Updating", "CS", flags: 1026))
            .File(SteamDir + "\\steamapps\\appmanifest_20.acf", Acf("20", "Folder gone", "Gone"))
            .Dir(SteamDir + "\\steamapps\\common\\Redist").Dir(SteamDir + "\\steamapps\\common\\CS")
            .File(SteamDir + "\\userdata\\42\\config\\localconfig.vdf",
                "\"UserLocalConfigStore\" { \"Software\" { \"Valve\" { \"Steam\" { \"apps\" { \"620\" { \"LastPlayed\" \"1719300000\" \"Playtime\" \"90\" } } } } } }");

        // ScanWithDiagnostics is called directly so its counters can be checked without a sync.
        var probe = new SteamLibraryScanner().ScanWithDiagnostics(env);

        // Games from the second library appear; the three skipped manifests do not, even though
        // two of them have folders.
        Assert.Equal(["steam-440", "steam-570", "steam-620"], probe.Games.Select(g => g.Id).Order());
        var portal = probe.Games.Single(g => g.Id == "steam-620");
        // Playtime 90 in localconfig becomes 5400 seconds, so the stored value is multiplied by
        // 60.
        Assert.Equal((5400L, "steam://rungameid/620"), (portal.PlaytimeSec, portal.LaunchUri));
        // LastPlayed is read as Unix seconds and returned as an ISO 8601 UTC string.
        Assert.StartsWith("2024-06-25T07:20:00", portal.LastPlayed);
        Assert.Equal(3, probe.ManifestsSeen);

        // Manifests in a format the scanner does not know are reported.
        var odd = new MemEnv().Reg(RegistryRoot.CurrentUser, "Software\\Valve\\Steam", "SteamPath", SteamDir)
            .File(SteamDir + "\\steamapps\\appmanifest_1.acf", "\"AppState\" { \"AppID\" \"\" \"title\" \"X\" }");
        // DryRun keeps this sync from saving; the only manifest has an empty id and its name under
        // an unrecognised key, so nothing parses.
        var result = await Native(odd, new MemCatalog()).SyncAsync(new LibrarySyncOptions(DryRun: true), default);
        var steam = Assert.Single(result.Scanners);
        // The state records that manifests existed but none parsed, and SampleKeys lists the keys
        // found, in file order.
        Assert.Equal(("manifests_found_zero_parsed", 1), (steam.DetectionState, steam.ManifestsSeen));
        Assert.Equal(["AppID", "title"], steam.SampleKeys);
    }

    [Fact]
    public void EpicManifestEdgeCases()
    {
        // Manifest folder under CommonApplicationDataDir, which the fake fixes at C:\ProgramData.
        const string dir = "C:\\ProgramData\\Epic\\EpicGamesLauncher\\Data\\Manifests";
        // Builds one .item JSON object, doubling backslashes so the location stays valid JSON;
        // extra is spliced in before the closing brace and must begin with a comma.
        static string Item(string name, string app, string location, string extra = "") =>
            $"{{ \"DisplayName\": \"{name}\", \"AppName\": \"{app}\", \"InstallLocation\": \"{location.Replace("\\", "\\\\")}\" {extra} }}";
        // Only a.item and x.item should yield games. The rest cover a duplicate AppName, an
        // incomplete install, an applications category, bIsApplication false, a missing folder, an
        // empty AppName and unparseable JSON.
        var env = new MemEnv().Dir("C:\\Games\\Celeste").Dir("C:\\Games\\Tool")
            .File(dir + "\\a.item", Item("Celeste", "Salt", "C:\\Games\\Celeste", ", \"CatalogNamespace\": \"ns\", \"CatalogItemId\": \"item\", \"AppCategories\": [\"public\", \"games\"]"))
            .File(dir + "\\b.item", Item("Celeste again", "Salt", "C:\\Games\\Celeste"))
            .File(dir + "\\c.item", Item("Half done", "Half", "C:\\Games\\Celeste", ", \"bIsIncompleteInstall\": true"))
            .File(dir + "\\d.item", Item("Editor", "Tool", "C:\\Games\\Tool", ", \"AppCategories\": [\"applications\"]"))
            .File(dir + "\\e.item", Item("Plugin", "Plug", "C:\\Games\\Tool", ", \"bIsApplication\": false"))
            .File(dir + "\\f.item", Item("Removed", "Gone", "C:\\Games\\Gone"))
            .File(dir + "\\g.item", Item("No app name", "", "C:\\Games\\Celeste"))
            .File(dir + "\\h.item", "{ not json")
            .Dir("C:\\G").File(dir + "\\x.item", Item("Bare", "Bare", "C:\\G"));

        var probe = new EpicLibraryScanner().ScanWithDiagnostics(env);

        // Of the two manifests sharing AppName Salt, only the one named Celeste is kept.
        Assert.Equal(["Bare", "Celeste"], probe.Games.Select(g => g.Name).Order());
        var uris = probe.Games.ToDictionary(g => g.Id!, g => g.LaunchUri);
        // With namespace and item id, the app path is "ns:item:Salt" with each colon
        // percent-encoded as %3A.
        Assert.Equal("com.epicgames.launcher://apps/ns%3Aitem%3ASalt?action=launch&silent=true", uris["epic-Salt"]);
        // Without catalog fields, the path is just the AppName.
        Assert.Equal("com.epicgames.launcher://apps/Bare?action=launch&silent=true", uris["epic-Bare"]);
        Assert.Equal(5, probe.ManifestsSeen);
    }

    [Fact]
    public void EaInstallerDataEdgeCases()
    {
        // Install keys live under this prefix in the 32-bit registry view of LocalMachine.
        const string ea = "SOFTWARE\\WOW6432Node\\EA Games\\";
        const RegistryRoot lm = RegistryRoot.LocalMachine;
        // Wraps contentID elements into a minimal installer manifest.
        static string Xml(string ids) => $"<DiPManifest>{ids}</DiPManifest>";
        // Game A has two content ids and a trailing slash on its folder. B has an empty
        // DisplayName, and C and D have non-Latin names and no content id. E's installer file is
        // not valid XML.
        var env = new MemEnv()
            .Reg(lm, ea + "Game A", "Install Dir", "C:\\EA\\A\\")
            .File("C:\\EA\\A\\__Installer\\installerdata.xml", Xml("<contentID>123_sc</contentID><contentID>Origin.OFR.50.0001</contentID>"))
            .Reg(lm, ea + "B", "Install Dir", "C:\\EA\\B").Reg(lm, ea + "B", "DisplayName", "")
            .File("C:\\EA\\B\\__Installer\\installerdata.xml", Xml(""))
            .Reg(lm, ea + "C", "Install Dir", "C:\\EA\\C").Reg(lm, ea + "C", "DisplayName", "戦場")
            .File("C:\\EA\\C\\__Installer\\installerdata.xml", Xml(""))
            .Reg(lm, ea + "D", "Install Dir", "C:\\EA\\D").Reg(lm, ea + "D", "DisplayName", "ニード")
            .File("C:\\EA\\D\\__Installer\\installerdata.xml", Xml(""))
            .Reg(lm, ea + "E", "Install Dir", "C:\\EA\\E")
            .File("C:\\EA\\E\\__Installer\\installerdata.xml", "<broken");

        var probe = new EaLibraryScanner().ScanWithDiagnostics(env);
        var games = probe.Games.ToDictionary(g => g.Name);

        // The second content id, not 123_sc, supplies both the game id and the offer in the launch
        // URI.
        Assert.Equal(("ea-Origin.OFR.50.0001", "origin2://game/launch/?offerIds=Origin.OFR.50.0001"), (games["Game A"].Id, games["Game A"].LaunchUri));
        // With no content id and an empty DisplayName, the key name is used, lower-cased for the
        // id.
        Assert.Equal("ea-b", games["B"].Id);
        // Non-Latin names without a contentID each keep an id of their own.
        Assert.Equal(4, probe.Games.Select(g => g.Id).Distinct().Count());
        // Ids derived from non-Latin names must not collapse to the bare prefix.
        Assert.DoesNotContain(probe.Games, g => g.Id == "ea-");
        Assert.Equal(5, probe.ManifestsSeen);
    }

    /// <summary>
    /// Returns the same stats whatever database path is requested.
    /// </summary>
    sealed class GalaxyStats(Dictionary<string, PlatformGameStats> stats) : IGogGalaxyStatsReader
    {
        public IReadOnlyDictionary<string, PlatformGameStats> ReadStats(string dbPath) => stats;
    }

    [Fact]
    public void GogAndRiotRegistryEdgeCases()
    {
        const RegistryRoot lm = RegistryRoot.LocalMachine;
        // The same product id appears under both registry views, so the test can check it is
        // reported once.
        const string gog32 = "SOFTWARE\\WOW6432Node\\GOG.com\\Games\\", gog64 = "SOFTWARE\\GOG.com\\Games\\";
        // Product 1207658924 sits in the 32-bit view with a quoted path ending in a backslash, an
        // exe and padded launch params, and again in the 64-bit view. Product 1207658925 has
        // dependsOn set, one key is non-numeric, and product 2 has no exe.
        var gogPc = new MemEnv().Dir("C:\\GOG\\W").Dir("C:\\GOG\\N").File("C:\\GOG\\W\\w.exe", "")
            .Reg(lm, gog32 + "1207658924", "gameName", "Witcher").Reg(lm, gog32 + "1207658924", "path", "\"C:\\GOG\\W\\\"")
            .Reg(lm, gog32 + "1207658924", "exe", "C:\\GOG\\W\\w.exe").Reg(lm, gog32 + "1207658924", "launchParam", " -x ")
            .Reg(lm, gog64 + "1207658924", "gameName", "Same id, 64-bit view").Reg(lm, gog64 + "1207658924", "path", "C:\\GOG\\W")
            .Reg(lm, gog64 + "1207658925", "gameName", "DLC").Reg(lm, gog64 + "1207658925", "path", "C:\\GOG\\W").Reg(lm, gog64 + "1207658925", "dependsOn", "1207658924")
            .Reg(lm, gog64 + "abc", "gameName", "Not a product id").Reg(lm, gog64 + "abc", "path", "C:\\GOG\\W")
            .Reg(lm, gog64 + "2", "gameName", "No exe").Reg(lm, gog64 + "2", "path", "C:\\GOG\\N")
            .File("C:\\ProgramData\\GOG.com\\Galaxy\\storage\\galaxy-2.0.db", "");
        // Stats keyed by product id give this game 120 seconds of playtime.
        var gog = new GogLibraryScanner(new GalaxyStats(new() { ["1207658924"] = new("2026-01-01T00:00:00Z", 120) }));

        // Without Galaxy the game's own exe starts it; a game with no exe is left out.
        var witcher = Assert.Single(gog.Scan(gogPc));
        // The 32-bit view's name wins, the path loses its quotes and trailing backslash, and
        // playtime comes from the stats reader.
        Assert.Equal(("gog-1207658924", "Witcher", "C:\\GOG\\W", 120L), (witcher.Id, witcher.Name, witcher.InstallDir, witcher.PlaytimeSec));
        // Launch parameters are trimmed.
        Assert.Equal(("C:\\GOG\\W\\w.exe", "-x"), (witcher.LaunchExe!.Path, witcher.LaunchExe.Arguments));
        // With Galaxy every game starts through it.
        gogPc.File("C:\\Program Files (x86)\\GOG Galaxy\\GalaxyClient.exe", "");
        // Once GalaxyClient.exe exists under ProgramFilesX86Dir, product 2 launches through it
        // instead of being skipped, while the dependent and non-numeric keys stay out.
        var viaGalaxy = gog.Scan(gogPc).ToDictionary(g => g.Id!);
        Assert.Equal(["gog-1207658924", "gog-2"], viaGalaxy.Keys.Order());
        Assert.Equal("/command=runGame /gameId=2 /path=\"C:\\GOG\\N\"", viaGalaxy["gog-2"].LaunchExe!.Arguments);

        // Uninstall key prefix; the rest of each key name is product.patchline.
        const string un = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Riot Game ";
        const string client = "C:\\Riot Games\\Riot Client\\RiotClientServices.exe";
        // valorant.live in CurrentUser has a DisplayName, a forward-slash location and an
        // uninstall string naming the client. league_of_legends.pbe has only a location, and
        // bad.name.x has three dot-separated parts.
        var riotPc = new MemEnv().Dir("C:\\Riot Games\\VALORANT\\live").Dir("C:\\Riot Games\\PBE").File(client, "")
            .Reg(RegistryRoot.CurrentUser, un + "valorant.live", "DisplayName", "VALORANT")
            .Reg(RegistryRoot.CurrentUser, un + "valorant.live", "InstallLocation", "C:/Riot Games/VALORANT/live/")
            .Reg(RegistryRoot.CurrentUser, un + "valorant.live", "UninstallString", $"\"{client}\" --uninstall-product=valorant --uninstall-patchline=live")
            .Reg(lm, un + "league_of_legends.pbe", "InstallLocation", "C:\\Riot Games\\PBE")
            .Reg(lm, un + "bad.name.x", "InstallLocation", "C:\\Riot Games\\PBE");

        // The client comes from the key's uninstall string; a key without one and no installs file is left out.
        var valorant = Assert.Single(new RiotLibraryScanner().Scan(riotPc));
        // The uninstall flags become launch flags with the same product and patchline.
        Assert.Equal(("riot-valorant", "VALORANT", client, "--launch-product=valorant --launch-patchline=live"),
            (valorant.Id, valorant.Name, valorant.LaunchExe!.Path, valorant.LaunchExe.Arguments));
        // RiotClientInstalls.json names the client for every product; a non-live patchline keeps its own id.
        riotPc.File("C:\\Riot Games\\Other\\RiotClientServices.exe", "")
            .File("C:\\ProgramData\\Riot Games\\RiotClientInstalls.json", """{"rc_default":"C:/Riot Games/Other/RiotClientServices.exe"}""");
        // Same MemEnv, now with the installs file, scanned again by a fresh scanner.
        var riot = new RiotLibraryScanner().Scan(riotPc).ToDictionary(g => g.Id!);
        // The pbe key now qualifies, and its id carries the patchline while live does not;
        // bad.name.x stays excluded.
        Assert.Equal(["riot-league_of_legends-pbe", "riot-valorant"], riot.Keys.Order());
        // Without a DisplayName, the product name becomes the game name.
        Assert.Equal(("league_of_legends", "--launch-product=league_of_legends --launch-patchline=pbe"),
            (riot["riot-league_of_legends-pbe"].Name, riot["riot-league_of_legends-pbe"].LaunchExe!.Arguments));
        // The installs file's rc_default path replaces the client named in the uninstall string.
        Assert.All(riot.Values, g => Assert.Equal("C:\\Riot Games\\Other\\RiotClientServices.exe", g.LaunchExe!.Path));
    }

    [Fact]
    public async Task DryRunPreviewWritesNothing()
    {
        var catalog = new MemCatalog();
        var fetcher = new Fetcher(_ => new ArtworkResult("/api/covers/x.jpg", null));
        var tracker = new ConsoleStateTracker(new Clock());
        // The mode delegate selects the native provider; the preview must not save, fetch artwork,
        // record a result, or leave the tracker syncing.
        var service = new LibrarySyncService([Native(SteamPc(), catalog, fetcher)], () => "native", () => false, new Ha(), new NullLog(), tracker);

        var preview = await service.PreviewAsync(null, default);

        Assert.True(preview.Success);
        Assert.Equal(2, preview.Catalog!.Games.Count);
        Assert.Empty(catalog.Saved);
        Assert.Equal(0, fetcher.Calls);
        Assert.Null(service.LastResult);
        Assert.NotEqual("syncing_library", tracker.Snapshot.SyncStatus);
    }

    [Fact]
    public async Task PlayniteScriptFailuresAnswerWithTheirOwnStatus()
    {
        var tracker = new ConsoleStateTracker(new Clock());
        var ha = new Ha();
        // Builds a fresh service per call but shares tracker and notifier, so each assertion sees
        // the latest sync's status and event.
        Task<CommandResult> Sync(int exitCode) => new LibrarySyncService(
            [new PlayniteLibraryProvider(new ScriptProcesses(() => Task.FromResult(exitCode)), new ServerTestHost.TestCatalog(), new Clock(), new NullLog())],
            () => "playnite", () => false, ha, new NullLog(), tracker).SyncAsync(true, false, default);

        // Script exit code 2 maps to the playnite_running reason, command exit code 3, a matching
        // status and a localized hint.
        Assert.Equal(new CommandResult(3, "Sync failed (playnite_running)"), await Sync(2));
        Assert.Equal("sync_error_playnite_running", tracker.Snapshot.Status);
        Assert.Equal("Close Playnite and try again.", ConsoleLocalization.GetStatusText(tracker.Snapshot.Status, "en"));
        Assert.Equal("playnite_running", ha.Events[^1]["reason"]);

        // A different failing exit code, here 1, gets the generic sync_error status, which still
        // has text in another language.
        Assert.Equal(3, (await Sync(1)).ExitCode);
        Assert.Equal("sync_error", tracker.Snapshot.Status);
        Assert.NotEmpty(ConsoleLocalization.GetStatusText(tracker.Snapshot.Status, "pl"));
    }

    [Fact]
    public async Task ArtworkFailuresStaySoftPerGame()
    {
        // down fails every game with a network error; cdn answers only for steam-620 and times out
        // for the rest.
        var down = new Fetcher(_ => throw new HttpRequestException("Host not found"));
        var cdn = new Fetcher(g => g.Id == "steam-620" ? new ArtworkResult("/api/covers/steam-620.jpg", null) : throw new TaskCanceledException("timeout"));
        // The chain still reaches cdn for steam-620 even though down throws first.
        var chain = new CompositeArtworkFetcher([down, cdn], new NullLog());
        var catalog = new MemCatalog();

        var result = await Native(SteamPc(), catalog, chain).SyncAsync(new LibrarySyncOptions(), default);

        Assert.True(result.Success);
        // Two saves are expected, and the last one carries the artwork.
        Assert.Equal(2, catalog.Saved.Count);
        var games = catalog.Saved[^1].Games.ToDictionary(g => g.Id!);
        Assert.Equal("/api/covers/steam-620.jpg", games["steam-620"].CoverUrl);
        // A game whose every fetcher failed gets an empty cover instead of failing the sync.
        Assert.Equal("", games["steam-440"].CoverUrl);
    }

    [Fact]
    public void ArtworkAnswersAreParsed()
    {
        // The item whose name ends in a trademark sign beats the demo, so the sign is ignored when
        // names are compared.
        Assert.Equal("620", SteamStoreArtworkParser.ParseBestAppId(
            """{"total":2,"items":[{"id":0,"name":"Portal 2"},{"id":659,"name":"Portal 2 Demo"},{"id":620,"name":"Portal 2™"}]}""", "Portal 2"));
        // The raw background is trimmed and comes first; a screenshot without path_full is
        // skipped, and the list stops before ss3.
        Assert.Equal(["https://c/bg_raw.jpg", "https://c/ss2.jpg"], SteamStoreArtworkParser.ParseAppDetailsBackdropCandidateUrls(
            """{"620":{"success":true,"data":{"background_raw":" https://c/bg_raw.jpg ","screenshots":[{"id":1},{"path_full":"https://c/ss2.jpg"},{"path_full":"https://c/ss3.jpg"}]}}}""", "620"));

        // Protocol-relative image paths gain https, logo2x is preferred over logo, and a
        // background that is not a web URL yields null.
        Assert.Equal(("https://g/logo2x.png", null), GogArtworkParser.ParseProductImages(
            """{"id":1207658924,"images":{"logo":"//g/logo.png","logo2x":"//g/logo2x.png","background":"javascript:alert(1)"}}"""));

        // An exact name with a Windows platform beats both a result without platforms and a
        // different name.
        Assert.Equal("https://l/win.jpg", LutrisArtworkParser.ParseBestWindowsCoverUrl(
            """{"results":[{"name":"Celeste","coverart":"https://l/linux.jpg"},{"name":"Celeste 2","coverart":"https://l/c2.jpg","platforms":[{"name":"Windows"}]},{"name":"Celeste","coverart":"https://l/win.jpg","platforms":[{"name":"Windows"}]}]}""", "Celeste"));
        // With no Windows result, an exact match in another case is accepted, while a non-http
        // cover is passed over.
        Assert.Equal("https://l/linux.jpg", LutrisArtworkParser.ParseBestWindowsCoverUrl(
            """{"results":[{"name":"Celeste","coverart":"ftp://x"},{"name":"CELESTE","coverart":"https://l/linux.jpg"}]}""", "Celeste"));

        // Catalog cache holding one item with three key images of different shapes.
        const string cat = """[{"id":"item","title":"Celeste","keyImages":[{"type":"Thumbnail","url":"https://e/thumb.jpg","width":300,"height":400},{"type":"DieselGameBoxTall","url":"https://e/tall.jpg","width":1200,"height":1600},{"type":"DieselGameBox","url":"https://e/wide.jpg","width":2560,"height":1440}]}]""";
        var expected = ("https://e/tall.jpg", "https://e/wide.jpg");
        // The cache text may be Base64-encoded; matched by item id, the tall image becomes the
        // cover and the wide one the background.
        Assert.Equal(expected, EpicCatalogCacheParser.ParseCatalogImages(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(cat)), "item", null));
        // Plain JSON works too, and when the item id does not match, the lower-case title still
        // finds the item.
        Assert.Equal(expected, EpicCatalogCacheParser.ParseCatalogImages(cat, "other", "celeste"));
        // The item id is the middle part of the percent-encoded app path.
        Assert.Equal("item", EpicCatalogCacheParser.ExtractCatalogItemId("com.epicgames.launcher://apps/ns%3Aitem%3ASalt?action=launch"));
    }
}
