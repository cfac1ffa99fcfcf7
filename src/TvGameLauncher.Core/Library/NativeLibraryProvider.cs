/*
 * Builds the game catalog by running each injected scanner, merging what they find with the
 * previously saved catalog and the user overrides, then saving the result through the catalog
 * writer. SyncAsync drives everything. It loads the previous catalog and overrides once and runs
 * the scanners in order. A case-insensitive id set is shared across all steps, so the first source
 * to claim an id wins. A scanner that throws falls back to its cached games, and previous games on
 * an absent drive are kept. In dry-run mode scanners get an environment that copies no assets, and
 * nothing is saved. Artwork enrichment runs after the first save and saves again only if it
 * changed something.
 */
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Library;

/// <summary>Native .NET scanners + catalog writer.</summary>
public sealed class NativeLibraryProvider : ILibraryProvider
{
    /// <summary>
    /// Copied to an array once, so every sync iterates the same fixed list of scanners in
    /// constructor order.
    /// </summary>
    private readonly IReadOnlyList<ILibraryScanner> _scanners;
    private readonly ILibraryEnvironment _env;
    private readonly ICatalogWriter _writer;
    private readonly IClock _clock;
    private readonly ILauncherLogger _log;
    /// <summary>
    /// Optional; when it is null or not configured, SyncAsync skips artwork enrichment entirely.
    /// </summary>
    private readonly IArtworkFetcher? _artworkFetcher;

    public string Id => "native";

    public NativeLibraryProvider(
        IEnumerable<ILibraryScanner> scanners,
        ILibraryEnvironment env,
        ICatalogWriter writer,
        IClock clock,
        ILauncherLogger log,
        IArtworkFetcher? artworkFetcher = null)
    {
        _scanners = scanners.ToArray();
        _env = env;
        _writer = writer;
        _clock = clock;
        _log = log;
        _artworkFetcher = artworkFetcher;
    }

    public async Task<LibrarySyncResult> SyncAsync(LibrarySyncOptions options, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Loaded before any scanner runs because merging, last-known-good restore and drive
        // preservation all read it; it may be null, which each helper treats as having no history.
        var previous = _writer.LoadPreviousCatalog();
        var overrides = _writer.LoadOverrides();
        // The dry-run wrapper forwards every call except CopyAssetIfChanged, which returns null,
        // so scanners write no asset files during a preview.
        ILibraryEnvironment env = options.DryRun ? new ReadOnlyLibraryEnvironment(_env) : _env;
        var reports = new List<ScannerReport>(_scanners.Count);
        var merged = new List<GameEntry>();
        // Shared by scanning, restore, drive preservation and manual games; with
        // OrdinalIgnoreCase, "ABC" and "abc" are one game and the first one added wins.
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var scanner in _scanners)
        {
            ct.ThrowIfCancellationRequested();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var probe = scanner.ScanWithDiagnostics(env);
                sw.Stop();

                var added = 0;
                foreach (var game in probe.Games)
                {
                    // Blank ids are dropped, and so are duplicates, both within one scanner and
                    // against earlier scanners.
                    if (!string.IsNullOrWhiteSpace(game.Id) && seenIds.Add(game.Id))
                    {
                        MergePreservedFields(game, previous, env);
                        merged.Add(game);
                        added++;
                    }
                }

                // Example: added 0, ManifestsSeen 3 gives "manifests_found_zero_parsed"; added 0,
                // ManifestsSeen 0, ClientInstalled true gives "installed_no_manifests". The report
                // status stays "ok" in every case; only an exception yields "error".
                var scannerState = added > 0
                    ? "ok"
                    : probe.ManifestsSeen > 0
                        ? "manifests_found_zero_parsed"
                        : probe.ClientInstalled
                            ? "installed_no_manifests"
                            : "not_installed";

                // Sample keys are sanitized and attached, passing 16 to the helper, only for the
                // found-but-unparsed state.
                IReadOnlyList<string>? samples = scannerState == "manifests_found_zero_parsed"
                    ? LibraryScannerHelpers.SanitizeSampleKeys(probe.SampleKeys, 16)
                    : null;

                var message = scannerState == "manifests_found_zero_parsed"
                    ? $"Found {probe.ManifestsSeen} manifest(s) on disk but parsed 0 games (possible client format change)"
                    : null;

                reports.Add(new ScannerReport(
                    scanner.PlatformId,
                    "ok",
                    added,
                    sw.ElapsedMilliseconds,
                    message,
                    DetectionState: scannerState,
                    ClientVersion: probe.ClientVersion,
                    ManifestsSeen: probe.ManifestsSeen,
                    SampleKeys: samples,
                    UriScheme: probe.UriScheme,
                    UriRegistered: probe.UriRegistered));

                _log.Log("sync", $"[native:{scanner.PlatformId}] Found {added} game(s) in {sw.ElapsedMilliseconds} ms (state={scannerState}, manifests={probe.ManifestsSeen}, ver={probe.ClientVersion ?? "n/a"})");
            }
            catch (Exception ex)
            {
                sw.Stop();
                // A throwing scanner restores its previously installed games from the cache, so
                // one failure does not wipe that platform from the catalog.
                var restored = RestoreLastKnownGood(scanner.PlatformId, previous, seenIds, merged);
                reports.Add(new ScannerReport(
                    scanner.PlatformId,
                    "error",
                    restored,
                    sw.ElapsedMilliseconds,
                    $"Scan failed ({ex.Message}){(restored > 0 ? $"; preserved {restored} cached game(s)" : "")}",
                    DetectionState: "error"));
                _log.Log("sync", $"WARN: [native:{scanner.PlatformId}] Scanner failed ({ex.Message}); preserved {restored} last-known-good game(s)");
            }
        }

        // The Count guard matters because All is true on an empty list: with no scanners the sync
        // goes on and saves a catalog that holds only preserved and manual games. When every
        // scanner failed, nothing is saved.
        if (reports.Count > 0 && reports.All(r => r.Status == "error"))
        {
            return new LibrarySyncResult(
                Success: false,
                ProviderId: Id,
                GameCount: merged.Count,
                InstalledCount: merged.Count(g => g.Installed),
                Scanners: reports,
                ErrorReason: "all_scanners_failed",
                ErrorMessage: "All native library scanners failed");
        }

        // Runs after all scanners so the set of active drives reflects every merged game.
        var preserved = PreserveDisconnectedDriveGames(previous, seenIds, merged, env);
        if (preserved > 0)
            _log.Log("sync", $"[native] Preserved {preserved} game(s) on currently disconnected drive(s) as installed=false");

        // Overrides come after preservation so hidden ids also remove preserved games, and manual
        // games lose to any id already seen.
        var overridden = ApplyOverrides(merged, overrides, seenIds);
        var catalog = BuildSortedCatalog(overridden);

        if (!options.DryRun)
            _writer.SaveCatalog(catalog);

        // Enrich with artwork if fetcher is provided and games lack it
        if (!options.DryRun && _artworkFetcher != null && _artworkFetcher.IsConfigured)
        {
            // Enrichment mutates the entries in catalog.Games in place. The catalog is rebuilt to
            // refresh UpdatedAt before the second save; artwork is not a sort key.
            var artworkChanged = await EnrichMissingArtworkAsync(catalog.Games, ct);
            if (artworkChanged)
            {
                catalog = BuildSortedCatalog(catalog.Games);
                _writer.SaveCatalog(catalog);
            }
        }

        return new LibrarySyncResult(
            Success: true,
            ProviderId: Id,
            GameCount: catalog.Count,
            InstalledCount: catalog.InstalledCount,
            Scanners: reports,
            Catalog: catalog);
    }

    /// <summary>
    /// Sort order is installed first, then LastPlayed descending, then name case-insensitive.
    /// LastPlayed uses an ordinal comparison, with null treated as "", so within each group undated
    /// games fall after dated ones. ISO-style strings therefore order by time.
    /// </summary>
    private GameCatalog BuildSortedCatalog(List<GameEntry> games)
    {
        var sorted = games
            .OrderByDescending(g => g.Installed)
            .ThenByDescending(g => g.LastPlayed ?? "", StringComparer.Ordinal)
            .ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return new GameCatalog
        {
            UpdatedAt = _clock.UtcNow.ToString("o"),
            Count = sorted.Count,
            InstalledCount = sorted.Count(g => g.Installed),
            Games = sorted,
        };
    }

    /// <summary>
    /// Keeps previous games that were not seen this run and whose drive is neither used by a merged
    /// game nor by the application-data path, nor present on disk. They are added as copies with
    /// Installed set to false. Example: "e:\Games\X" with no merged game on E: and
    /// DirectoryExists("E:\\") false is kept. If E:\ exists, the game is dropped. Manual games are
    /// skipped because ApplyOverrides re-adds them.
    /// </summary>
    private static int PreserveDisconnectedDriveGames(
        GameCatalog? previous, HashSet<string> seenIds, List<GameEntry> target, ILibraryEnvironment env)
    {
        if (previous == null) return 0;

        var activeDrives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var cachePath = env.CommonApplicationDataDir;
        var cacheDrive = cachePath is not null ? ExtractWindowsDriveRoot(cachePath) : null;
        if (!string.IsNullOrWhiteSpace(cacheDrive))
            activeDrives.Add(cacheDrive);

        foreach (var game in target)
        {
            var drive = ExtractWindowsDriveRoot(game.InstallDir);
            if (!string.IsNullOrWhiteSpace(drive))
                activeDrives.Add(drive);
        }

        var added = 0;
        foreach (var g in previous.Games)
        {
            if (string.IsNullOrWhiteSpace(g.Id) || seenIds.Contains(g.Id) ||
                string.Equals(g.Launcher, "manual", StringComparison.OrdinalIgnoreCase))
                continue;
            var drive = ExtractWindowsDriveRoot(g.InstallDir);
            // seenIds.Add comes last so an id is claimed only when the game is actually added.
            if (string.IsNullOrWhiteSpace(drive) || activeDrives.Contains(drive) || env.DirectoryExists(drive) || !seenIds.Add(g.Id))
                continue;
            var copy = CloneGame(g);
            copy.Installed = false;
            target.Add(copy);
            added++;
        }
        return added;
    }

    /// <summary>
    /// Example: "  d:/games" becomes "D:\"; a UNC path such as "\\server\share" or a relative path
    /// gives null, so such games are never preserved.
    /// </summary>
    private static string? ExtractWindowsDriveRoot(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var trimmed = path.Trim();
        return trimmed.Length >= 2 && char.IsLetter(trimmed[0]) && trimmed[1] == ':'
            ? $"{char.ToUpperInvariant(trimmed[0])}:\\"
            : null;
    }

    /// <summary>
    /// Only installed games are considered. A cover is needed when it is blank or the environment
    /// has no usable cached file for it; a background is needed only when blank. At most 4 fetches
    /// run at once. Each task writes only its own entry, and changed is a flag raised with
    /// Interlocked. Cancellation is rethrown; any other failure is logged and that game is skipped.
    /// </summary>
    private async Task<bool> EnrichMissingArtworkAsync(List<GameEntry> games, CancellationToken ct)
    {
        if (_artworkFetcher == null) return false;
        var pending = new List<(GameEntry Game, bool NeedCover, bool NeedBg)>();
        foreach (var g in games)
        {
            if (!g.Installed) continue;
            var needCover = string.IsNullOrWhiteSpace(g.CoverUrl) || !_env.HasUsableCachedCover(g.CoverUrl);
            var needBg = string.IsNullOrWhiteSpace(g.BgUrl);
            if (needCover || needBg) pending.Add((g, needCover, needBg));
        }
        if (pending.Count == 0) return false;
        var changed = 0;
        var options = new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct };
        await Parallel.ForEachAsync(pending, options, async (item, token) =>
        {
            try
            {
                var result = await _artworkFetcher.TryFetchArtworkAsync(item.Game, item.NeedCover, item.NeedBg, token);
                var addedOne = false;
                if (item.NeedCover && !string.IsNullOrWhiteSpace(result.CoverUrl)) { item.Game.CoverUrl = result.CoverUrl; addedOne = true; }
                if (item.NeedBg && !string.IsNullOrWhiteSpace(result.BgUrl)) { item.Game.BgUrl = result.BgUrl; addedOne = true; }
                if (addedOne) Interlocked.Exchange(ref changed, 1);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { _log.Log("sync", $"WARN: Artwork fetch failed for '{item.Game.Name}' ({item.Game.Id}): {ex.Message}"); }
        });
        // Read only after ForEachAsync has awaited every task, so all writes to changed are
        // complete.
        return changed != 0;
    }

    /// <summary>
    /// Restores previous entries that were installed, belong to this platform by Launcher
    /// (case-insensitive) and have an unclaimed id; entries are cloned so the previous catalog is
    /// not shared.
    /// </summary>
    private static int RestoreLastKnownGood(string platformId, GameCatalog? previous, HashSet<string> seenIds, List<GameEntry> target)
    {
        if (previous == null) return 0;
        var restored = 0;
        foreach (var g in previous.Games)
        {
            if (!g.Installed || !string.Equals(g.Launcher, platformId, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(g.Id) || !seenIds.Add(g.Id))
                continue;
            target.Add(CloneGame(g));
            restored++;
        }
        return restored;
    }

    /// <summary>
    /// Mutates the freshly scanned entry. An earlier cover is used when the current one is blank,
    /// or when only the earlier one has a usable cached file. An earlier background fills only a
    /// blank one. Playtime takes the larger value, and LastPlayed takes whichever the helper judges
    /// newer.
    /// </summary>
    private static void MergePreservedFields(GameEntry current, GameCatalog? previous, ILibraryEnvironment env)
    {
        if (previous == null) return;
        var match = FindPreviousMatch(current, previous);
        if (match == null) return;

        if (!string.IsNullOrWhiteSpace(match.CoverUrl) && string.IsNullOrWhiteSpace(current.CoverUrl))
            current.CoverUrl = match.CoverUrl;
        else if (!string.IsNullOrWhiteSpace(match.CoverUrl) && !env.HasUsableCachedCover(current.CoverUrl) &&
                 env.HasUsableCachedCover(match.CoverUrl))
            current.CoverUrl = match.CoverUrl;

        if (string.IsNullOrWhiteSpace(current.BgUrl) && !string.IsNullOrWhiteSpace(match.BgUrl))
            current.BgUrl = match.BgUrl;

        if (match.PlaytimeSec > current.PlaytimeSec)
            current.PlaytimeSec = match.PlaytimeSec;

        if (LibraryScannerHelpers.IsNewerIsoTimestamp(match.LastPlayed, current.LastPlayed))
            current.LastPlayed = match.LastPlayed;
    }

    /// <summary>
    /// Matching is by id (case-insensitive) first, then by normalized install dir: "D:/Games/Foo/"
    /// matches "d:\games\foo". An empty dir skips the dir match so that games without a dir never
    /// match each other. Each lookup is a linear scan.
    /// </summary>
    private static GameEntry? FindPreviousMatch(GameEntry current, GameCatalog previous)
    {
        var byId = previous.Games.FirstOrDefault(g => string.Equals(g.Id, current.Id, StringComparison.OrdinalIgnoreCase));
        if (byId != null) return byId;
        var normDir = NormalizeDir(current.InstallDir);
        if (!string.IsNullOrEmpty(normDir))
        {
            var byDir = previous.Games.FirstOrDefault(g =>
                string.Equals(NormalizeDir(g.InstallDir), normDir, StringComparison.OrdinalIgnoreCase));
            if (byDir != null) return byDir;
        }
        return null;
    }

    /// <summary>
    /// Returns the input list unchanged when there are no overrides. Otherwise hidden ids are
    /// removed. Name and launch-exe overrides are applied in place, but only when the name or path
    /// is non-blank, and the name is trimmed. Manual games need an id and a name, must not be
    /// hidden and must have an unclaimed id; they are added as clones.
    /// </summary>
    private static List<GameEntry> ApplyOverrides(
        List<GameEntry> games, LibraryOverrides? overrides, HashSet<string> seenIds)
    {
        if (overrides == null) return games;
        var hidden = new HashSet<string>(overrides.HiddenIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var nameOverrides = overrides.NameOverrides == null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(overrides.NameOverrides, StringComparer.OrdinalIgnoreCase);
        var launchExes = overrides.LaunchExes == null
            ? new Dictionary<string, LaunchExecutable>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, LaunchExecutable>(overrides.LaunchExes, StringComparer.OrdinalIgnoreCase);
        var manualGames = overrides.ManualGames ?? new List<GameEntry>();

        var output = new List<GameEntry>(games.Count + manualGames.Count);
        foreach (var game in games)
        {
            if (hidden.Contains(game.Id)) continue;
            if (nameOverrides.TryGetValue(game.Id, out var newName) && !string.IsNullOrWhiteSpace(newName))
                game.Name = newName.Trim();
            if (launchExes.TryGetValue(game.Id, out var wantExe) && !string.IsNullOrWhiteSpace(wantExe.Path))
                game.LaunchExe = wantExe;
            output.Add(game);
        }

        foreach (var manual in manualGames)
        {
            if (manual == null ||
                string.IsNullOrWhiteSpace(manual.Id) ||
                string.IsNullOrWhiteSpace(manual.Name) ||
                hidden.Contains(manual.Id) ||
                !seenIds.Add(manual.Id))
                continue;
            output.Add(CloneGame(manual));
        }
        return output;
    }

    /// <summary>
    /// Example: " C:/Games/Foo/ " becomes "C:\Games\Foo"; blank input gives "".
    /// </summary>
    private static string NormalizeDir(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        return path.Trim().Replace('/', '\\').TrimEnd('\\');
    }

    /// <summary>
    /// LaunchExe is rebuilt as a new object so a clone never shares it with its source in the
    /// previous catalog or the overrides.
    /// </summary>
    private static GameEntry CloneGame(GameEntry src) => new GameEntry
    {
        Id = src.Id, Name = src.Name, Installed = src.Installed, CoverUrl = src.CoverUrl,
        BgUrl = src.BgUrl, LastPlayed = src.LastPlayed, PlaytimeSec = src.PlaytimeSec,
        LaunchExe = src.LaunchExe != null ? new LaunchExecutable
        {
            Name = src.LaunchExe.Name, Path = src.LaunchExe.Path,
            Arguments = src.LaunchExe.Arguments, WorkingDir = src.LaunchExe.WorkingDir,
        } : null,
        LaunchUri = src.LaunchUri, InstallDir = src.InstallDir, Launcher = src.Launcher,
    };

    /// <summary>
    /// Forwards each member to the wrapped environment except CopyAssetIfChanged, which returns
    /// null without calling it.
    /// </summary>
    private sealed class ReadOnlyLibraryEnvironment : ILibraryEnvironment
    {
        private readonly ILibraryEnvironment _inner;
        public ReadOnlyLibraryEnvironment(ILibraryEnvironment inner) => _inner = inner;
        public string? CommonApplicationDataDir => _inner.CommonApplicationDataDir;
        public string? ProgramFilesX86Dir => _inner.ProgramFilesX86Dir;
        public bool FileExists(string path) => _inner.FileExists(path);
        public bool DirectoryExists(string path) => _inner.DirectoryExists(path);
        public string? ReadAllText(string path) => _inner.ReadAllText(path);
        public IEnumerable<string> EnumerateFiles(string directory, string searchPattern) => _inner.EnumerateFiles(directory, searchPattern);
        public IEnumerable<string> EnumerateDirectories(string directory) => _inner.EnumerateDirectories(directory);
        public string? ReadRegistryString(RegistryRoot root, string subKeyPath, string valueName) => _inner.ReadRegistryString(root, subKeyPath, valueName);
        public IEnumerable<string> GetRegistrySubKeyNames(RegistryRoot root, string subKeyPath) => _inner.GetRegistrySubKeyNames(root, subKeyPath);
        public string? CopyAssetIfChanged(string sourcePath, string category, string targetFileName) => null;
        public bool HasUsableCachedCover(string? coverUrl) => _inner.HasUsableCachedCover(coverUrl);
        public bool IsPlayniteInstalled() => _inner.IsPlayniteInstalled();
        public string? GetFileVersion(string path) => _inner.GetFileVersion(path);
    }
}
