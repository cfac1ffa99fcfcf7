/*
 * Supplies cover and background artwork for games whose launcher is "epic" or whose id starts with
 * "epic-", using image URLs read from a local catcache.bin file. TryFetchArtworkAsync finds that
 * file through EpicLibraryScanner.ResolveAppDataDir and gets a parsed index from LoadCatalogIndex.
 * It looks up remote images by the catalog item id taken from the game's launch URI and by the
 * game name, then hands each wanted URL to LocalArtworkDownloader. The parsed index is kept in one
 * snapshot shared by all calls and reused until the file's path, write time or length changes.
 */
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Library;
using TvGameLauncher.Core.Library.Artwork;
using TvGameLauncher.Core.Library.Scanners;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.App.Infrastructure.Artwork;

public sealed class EpicArtworkFetcher : IArtworkFetcher
{
    private readonly ILibraryEnvironment _env;
    private readonly LocalArtworkDownloader _downloader;
    private readonly ILauncherLogger _log;
    /// <summary>
    /// Always replaced as a whole record, so a reader sees either the old or the new snapshot, and
    /// volatile makes each read pick up the latest reference. Concurrent misses may each parse the
    /// file; the last assignment wins.
    /// </summary>
    private volatile CacheSnapshot? _cache;

    public EpicArtworkFetcher(
        ILibraryEnvironment env,
        LocalArtworkDownloader downloader,
        ILauncherLogger log)
    {
        _env = env;
        _downloader = downloader;
        _log = log;
    }

    /// <summary>
    /// Needs no settings, so it always reports itself ready.
    /// </summary>
    public bool IsConfigured => true;

    public async Task<ArtworkResult> TryFetchArtworkAsync(
        GameEntry game,
        bool needCover,
        bool needBg,
        CancellationToken ct)
    {
        // When nothing is requested, it returns before any file access or parsing.
        if (!needCover && !needBg) return new ArtworkResult(null, null);
        if (!IsEpicGame(game)) return new ArtworkResult(null, null);

        var index = LoadCatalogIndex();
        if (index is null) return new ArtworkResult(null, null);

        // The id may be null; FindImages still gets the game name, and the log line below then
        // prints "title" in place of the id.
        var catalogItemId = EpicCatalogCacheParser.ExtractCatalogItemId(game.LaunchUri);
        var (remoteCover, remoteBg) = index.FindImages(catalogItemId, game.Name);

        string? coverUrl = null;
        string? bgUrl = null;

        // A wanted image with no URL in the index stays null instead of failing the whole result.
        if (needCover && !string.IsNullOrWhiteSpace(remoteCover))
        {
            coverUrl = await _downloader.DownloadToCacheAsync(remoteCover, "covers", game.Id, ct);
        }

        if (needBg && !string.IsNullOrWhiteSpace(remoteBg))
        {
            bgUrl = await _downloader.DownloadToCacheAsync(remoteBg, "backgrounds", game.Id, ct);
        }

        if (coverUrl is not null || bgUrl is not null)
        {
            _log.Log("artwork", $"[epic-catcache] Fetched artwork for '{game.Name}' (itemId={catalogItemId ?? "title"}): cover={coverUrl is not null}, bg={bgUrl is not null}");
        }

        return new ArtworkResult(coverUrl, bgUrl);
    }

    /// <summary>
    /// Either check is enough, and both compare without regard to case.
    /// </summary>
    private static bool IsEpicGame(GameEntry game)
    {
        return string.Equals(game.Launcher, "epic", StringComparison.OrdinalIgnoreCase)
            || game.Id.StartsWith("epic-", StringComparison.OrdinalIgnoreCase);
    }

    private EpicCatalogCacheParser.EpicCatalogIndex? LoadCatalogIndex()
    {
        var appDataDir = EpicLibraryScanner.ResolveAppDataDir(_env);
        if (string.IsNullOrWhiteSpace(appDataDir)) return null;

        var cachePath = Path.Combine(appDataDir, "Catalog", "catcache.bin");
        if (!_env.FileExists(cachePath)) return null;

        try
        {
            var (lastWriteUtc, length) = GetCacheDocumentIdentity(cachePath);
            var snapshot = _cache;
            // Length is -1 when the file was not found, and no stored snapshot has that length, so
            // such a read never reuses the cache.
            if (snapshot is not null
                && length >= 0
                && string.Equals(snapshot.Path, cachePath, StringComparison.OrdinalIgnoreCase)
                && snapshot.LastWriteUtc == lastWriteUtc
                && snapshot.Length == length)
            {
                return snapshot.Index;
            }

            var content = _env.ReadAllText(cachePath);
            var index = EpicCatalogCacheParser.ParseIndex(content);
            // Only a non-null index from a file of known length is cached; a null parse is
            // returned as is and retried on the next call.
            if (index is not null && length >= 0)
            {
                _cache = new CacheSnapshot(cachePath, lastWriteUtc, length, index);
            }

            return index;
        }
        catch (Exception ex)
        {
            // Read and parse errors become a logged warning and a null index, so the caller gets
            // empty artwork instead of an exception.
            _log.Log("artwork", $"WARN: Failed to read Epic catcache.bin at '{cachePath}': {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Write time plus length act as the change stamp for the snapshot; a missing file yields
    /// (MinValue, -1).
    /// </summary>
    private static (DateTime LastWriteUtc, long Length) GetCacheDocumentIdentity(string cachePath)
    {
        if (!File.Exists(cachePath))
        {
            return (DateTime.MinValue, -1);
        }

        var info = new FileInfo(cachePath);
        return (info.LastWriteTimeUtc, info.Length);
    }

    private sealed record CacheSnapshot(
        string Path,
        DateTime LastWriteUtc,
        long Length,
        EpicCatalogCacheParser.EpicCatalogIndex Index);
}
