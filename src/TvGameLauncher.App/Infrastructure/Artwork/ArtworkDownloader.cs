/*
 * Fetches game artwork over HTTP and stores it in a local cache with one folder per category,
 * which is served under /api/{category}/{file}. LocalArtworkDownloader owns the one HttpClient and
 * does two jobs: it fetches JSON text for lookups, and it turns a remote image URL into a cached
 * file. Both fetchers share one downloader passed to their constructors. The Lutris fetcher
 * searches by game name for a cover. The Steam fetcher first resolves a numeric app ID, then tries
 * candidate cover and background URLs in order until one downloads.
 */
using System.Net.Http;
using System.Security.Cryptography;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Library;
using TvGameLauncher.Core.Library.Artwork;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.App.Infrastructure.Artwork;

/// <summary>
/// Downloads HTTP(S) artwork, checks its media type and size, keeps a canonical per-game file (removing superseded variants), then returns /api/{category}/file.
/// </summary>
public sealed class LocalArtworkDownloader : IDisposable
{
    private const long MaxImageBytes = 10 * 1024 * 1024; // 10 MB
    /// <summary>
    /// Root cache folder; the "covers" and "backgrounds" subfolders are created under it on first
    /// write.
    /// </summary>
    private readonly string _baseDir;
    private readonly HttpClient _http;

    public LocalArtworkDownloader(string baseDir)
    {
        _baseDir = baseDir;
        // One client is reused for every lookup and download made through this instance, so they
        // all share this timeout and User-Agent.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("TvGameLauncher/1.0");
    }

    /// <summary>
    /// A non-success status yields null rather than an exception, but network failures and timeouts
    /// from GetAsync still reach the caller.
    /// </summary>
    public async Task<string?> GetStringAsync(string url, CancellationToken ct)
    {
        using var resp = await _http.GetAsync(url, ct);
        if (!resp.IsSuccessStatusCode)
            return null;

        return await resp.Content.ReadAsStringAsync(ct);
    }

    /// <summary>
    /// Returns the first URL that ends up cached, or null when the sequence is empty or every
    /// attempt fails or is rejected.
    /// </summary>
    public async Task<string?> TryDownloadFirstAsync(
        IEnumerable<string> candidateUrls,
        string category,
        string gameId,
        CancellationToken ct)
    {
        foreach (var url in candidateUrls)
        {
            // Checked before each attempt, so a cancelled token stops the loop even while every
            // URL fails fast.
            ct.ThrowIfCancellationRequested();
            try
            {
                var local = await DownloadToCacheAsync(url, category, gameId, ct);
                if (!string.IsNullOrWhiteSpace(local))
                    return local;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of the caller's token is rethrown. A timeout surfaces as
                // OperationCanceledException with ct not cancelled, so it falls to the catch below
                // and the next URL is tried.
                throw;
            }
            catch
            {
                // Try next candidate.
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null for each rejected case (bad category, scheme, status, media type, size, empty
    /// body, empty sanitized ID). I/O errors while writing propagate to the caller.
    /// </summary>
    public async Task<string?> DownloadToCacheAsync(
        string remoteUrl,
        string category,
        string gameId,
        CancellationToken ct)
    {
        // Restricting category to these two values means it can only ever name one of these two
        // folders under _baseDir.
        if (category is not ("covers" or "backgrounds"))
            return null;

        // Scheme guard: only download from HTTPS/HTTP absolute URLs; never follow file:// or UNC paths.
        if (!Uri.TryCreate(remoteUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return null;

        // Buffer a bounded payload first, check the media type,
        // then write to a GUID-named temp file and finally replace the canonical cache file.
        using var resp = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
            return null;

        var mediaType = resp.Content.Headers.ContentType?.MediaType;
        if (string.IsNullOrWhiteSpace(mediaType) ||
            !mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            return null;

        // Rejects a declared oversize body before reading it, e.g. a 12 MB Content-Length. A
        // missing Content-Length is null, so it passes here and the bounded read enforces the
        // limit.
        if (resp.Content.Headers.ContentLength is > MaxImageBytes)
            return null;

        var bytes = await ReadBoundedBytesAsync(resp.Content, MaxImageBytes, ct);
        // An empty body counts as a failed download, so TryDownloadFirstAsync moves on to the next
        // candidate.
        if (bytes is null || bytes.Length == 0)
            return null;

        // Extension from URL; fall back to content-type mapping.
        var ext = ResolveSafeExtension(uri.AbsolutePath, mediaType);

        // Strips everything except letters, digits, '-' and '_'. "steam-620" stays as is, "My
        // Game!" becomes "MyGame", and an ID made only of punctuation becomes empty.
        var safeId = SanitizeFileStem(gameId);
        if (string.IsNullOrWhiteSpace(safeId))
            return null;

        // The first 4 bytes of the SHA-256 give 8 lowercase hex characters. Identical content maps
        // to the same name, and new content gets a new name, e.g. "steam-620-1a2b3c4d.jpg".
        var contentStem = Convert.ToHexString(SHA256.HashData(bytes), 0, 4).ToLowerInvariant();
        var fileName = $"{safeId}-{contentStem}{ext}";

        var targetDir = Path.Combine(_baseDir, category);
        Directory.CreateDirectory(targetDir);

        var targetPath = Path.Combine(targetDir, fileName);

        // The GUID suffix keeps concurrent downloads for the same target from writing to one temp
        // file.
        var tempPath = $"{targetPath}.tmp.{Guid.NewGuid():N}";
        try
        {
            await File.WriteAllBytesAsync(tempPath, bytes, ct);
            // Overwriting is expected: the same game and the same bytes resolve to the same file
            // name.
            File.Move(tempPath, targetPath, overwrite: true);

            // Runs only after the move succeeds; if the write or the move throws, existing
            // variants stay untouched.
            CleanupSupersededVariants(targetDir, safeId, fileName);
        }
        finally
        {
            // The temp file survives here only if the write or the move failed; it is deleted
            // best-effort.
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); } catch { }
            }
        }

        // Returns a server route built from the category and file name, not a filesystem path.
        return $"/api/{category}/{fileName}";
    }

    // Remove superseded safe-ID variants after a new artwork replaces the canonical file.
    private static void CleanupSupersededVariants(string targetDir, string safeId, string activeFileName)
    {
        try
        {
            // The "safeId*" pattern also matches other games whose IDs share the prefix. The stem
            // checks below keep those files and delete only exact matches.
            foreach (var candidate in Directory.EnumerateFiles(targetDir, safeId + "*"))
            {
                var candidateFileName = Path.GetFileName(candidate);
                if (candidateFileName.Equals(activeFileName, StringComparison.OrdinalIgnoreCase))
                    continue;

                var stem = Path.GetFileNameWithoutExtension(candidateFileName);
                var isBareId = stem.Equals(safeId, StringComparison.OrdinalIgnoreCase);
                // Nine characters are the dash plus 8 hex digits. For safeId "steam-62" the limit
                // is 17, so "steam-620-1a2b3c4d" (18) is kept while "steam-62-abcdef12" is
                // deleted, whatever its extension.
                var isHashedSuffix = stem.Length == safeId.Length + 9 &&
                                     stem.StartsWith(safeId + "-", StringComparison.OrdinalIgnoreCase) &&
                                     stem.Substring(safeId.Length + 1).All(Uri.IsHexDigit);

                if (!isBareId && !isHashedSuffix)
                    continue;

                try { File.Delete(candidate); } catch { }
            }
        }
        catch
        {
            // Best effort only.
        }
    }

    /// <summary>
    /// Counts bytes as they arrive and returns null as soon as the running total passes maxBytes. A
    /// body of exactly maxBytes is accepted.
    /// </summary>
    private static async Task<byte[]?> ReadBoundedBytesAsync(
        HttpContent content,
        long maxBytes,
        CancellationToken ct)
    {
        await using var stream = await content.ReadAsStreamAsync(ct);
        using var ms = new MemoryStream();

        var buffer = new byte[16 * 1024];
        long total = 0;

        while (true)
        {
            var read = await stream.ReadAsync(buffer, ct);
            if (read <= 0)
                break;

            total += read;
            if (total > maxBytes)
                return null;

            ms.Write(buffer, 0, read);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// AbsolutePath excludes the query, so "/header.jpg?t=1" yields ".jpg". When the URL extension
    /// is missing or not allowed, the media type decides, and unknown image types such as image/gif
    /// fall back to ".jpg".
    /// </summary>
    private static string ResolveSafeExtension(string urlPath, string mediaType)
    {
        var ext = Path.GetExtension(urlPath).ToLowerInvariant();
        if (ext is ".jpg" or ".jpeg" or ".png" or ".webp")
            return ext;

        return mediaType?.ToLowerInvariant() switch
        {
            "image/png" => ".png",
            "image/webp" => ".webp",
            _ => ".jpg",
        };
    }

    private static string SanitizeFileStem(string raw)
    {
        // char.IsLetterOrDigit also accepts non-ASCII letters and digits, so those pass through
        // into the file name.
        return new string(raw.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>
/// Fetches game cover art from the Lutris games API.
/// </summary>
public sealed class LutrisCoverFetcher : IArtworkFetcher
{
    private readonly LocalArtworkDownloader _downloader;
    private readonly ILauncherLogger _log;

    public LutrisCoverFetcher(LocalArtworkDownloader downloader, ILauncherLogger log)
    {
        _downloader = downloader;
        _log = log;
    }

    public bool IsConfigured => true;  // No API key needed!

    /// <summary>
    /// Fetches covers only; needBg is ignored, and a request that needs no cover, or a game with no
    /// name, gets an empty result without any network call.
    /// </summary>
    public async Task<ArtworkResult?> TryFetchArtworkAsync(GameEntry game, bool needCover, bool needBg, CancellationToken ct)
    {
        if (!needCover || string.IsNullOrWhiteSpace(game.Name))
            return new ArtworkResult(null, null);

        var url = "https://lutris.net/api/games?search=" + Uri.EscapeDataString(game.Name);
        
        var json = await _downloader.GetStringAsync(url, ct);
        if (string.IsNullOrWhiteSpace(json)) return new ArtworkResult(null, null);

        var coverUrl = LutrisArtworkParser.ParseBestWindowsCoverUrl(json, game.Name);
        
        if (string.IsNullOrWhiteSpace(coverUrl)) return new ArtworkResult(null, null);

        // Passes the raw game.Id; DownloadToCacheAsync sanitizes it. Exceptions from this call are
        // not caught here.
        var local = await _downloader.DownloadToCacheAsync(coverUrl, "covers", game.Id, ct);
        if (local != null)
            _log.Log("artwork", $"[lutris-api] Fetched cover for '{game.Name}' ({game.Id})");
        
        // local is null when the chosen URL was rejected or failed to download.
        return new ArtworkResult(local, null);
    }
}

/// <summary>
/// Dedicated Steam Store fetcher with multi-CDN fallback for missing hero art.
/// </summary>
public sealed class SteamStoreArtworkFetcher : IArtworkFetcher
{
    private readonly LocalArtworkDownloader _downloader;
    private readonly ILauncherLogger _log;

    public SteamStoreArtworkFetcher(LocalArtworkDownloader downloader, ILauncherLogger log)
    {
        _downloader = downloader;
        _log = log;
    }

    public bool IsConfigured => true;

    /// <summary>
    /// The cover is fetched before the background, one after the other, and either may be null in
    /// the result.
    /// </summary>
    public async Task<ArtworkResult?> TryFetchArtworkAsync(GameEntry game, bool needCover, bool needBg, CancellationToken ct)
    {
        if (!needCover && !needBg)
            return new ArtworkResult(null, null);

        var appId = await ResolveAppIdAsync(game, ct);
        if (string.IsNullOrWhiteSpace(appId))
            return new ArtworkResult(null, null);

        string? coverUrl = needCover
            ? await _downloader.TryDownloadFirstAsync(
                SteamStoreArtworkParser.BuildCoverCandidateUrls(appId),
                "covers",
                game.Id,
                ct)
            : null;

        string? bgUrl = null;
        if (needBg)
        {
            var heroCandidates = await BuildBackdropCandidatesAsync(appId, ct);
            bgUrl = await _downloader.TryDownloadFirstAsync(
                heroCandidates,
                "backgrounds",
                game.Id,
                ct);
        }

        if (coverUrl != null || bgUrl != null)
        {
            _log.Log("artwork",
                $"[steam-cdn] Fetched artwork for '{game.Name}' (appId={appId}): cover={coverUrl != null}, bg={bgUrl != null}");
        }

        return new ArtworkResult(coverUrl, bgUrl);
    }

    private async Task<string?> ResolveAppIdAsync(GameEntry game, CancellationToken ct)
    {
        // App-ID Gate: only use store IDs for Steam launchers, not Lutris numeric IDs.
        if (game.Id.StartsWith("steam-", StringComparison.OrdinalIgnoreCase))
        {
            // "steam-620" gives "620". A non-numeric remainder such as "steam-abc" fails the digit
            // check and falls through to the name search.
            var appId = game.Id["steam-".Length..].Trim();
            if (appId.Length > 0 && appId.All(char.IsDigit))
                return appId;
        }

        if (string.IsNullOrWhiteSpace(game.Name))
            return null;

        // The app-id parsing is async, but we keep all parsing logic centralized in shared core parsers.
        var searchUrl =
            "https://store.steampowered.com/api/storesearch/?term=" +
            Uri.EscapeDataString(game.Name) +
            "&l=english&cc=US";

        var storeJson = await _downloader.GetStringAsync(searchUrl, ct);
        return string.IsNullOrWhiteSpace(storeJson)
            ? null
            : SteamStoreArtworkParser.ParseBestAppId(storeJson, game.Name);
    }

    private async Task<List<string>> BuildBackdropCandidatesAsync(string appId, CancellationToken ct)
    {
        // Four is only the initial capacity; the list grows with whatever the parser and hero
        // builder add.
        var candidates = new List<string>(4);

        try
        {
            var detailsUrl =
                "https://store.steampowered.com/api/appdetails?appids=" +
                Uri.EscapeDataString(appId);
            var detailsJson = await _downloader.GetStringAsync(detailsUrl, ct);
            if (!string.IsNullOrWhiteSpace(detailsJson))
            {
                candidates.AddRange(
                    SteamStoreArtworkParser.ParseAppDetailsBackdropCandidateUrls(detailsJson, appId));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation by the caller aborts; any other failure, including a timeout, is
            // logged below.
            throw;
        }
        catch (Exception ex)
        {
            // A failed details lookup still leaves the CDN hero candidates to try.
            _log.Log("artwork", $"[steam-appdetails] Lookup failed for appId={appId}, falling back to CDN hero: {ex.Message}");
        }

        // Added after the appdetails results, so TryDownloadFirstAsync tries these last.
        candidates.AddRange(SteamStoreArtworkParser.BuildHeroCandidateUrls(appId));
        return candidates;
    }
}
