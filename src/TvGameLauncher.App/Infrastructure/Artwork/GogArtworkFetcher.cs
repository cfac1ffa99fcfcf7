/*
 * Gets cover and background art for a game from the GOG product API. It takes a GOG id from the
 * game's id, fetches the product JSON, parses the two image URLs from it and caches each requested
 * image through the shared downloader. A missing id, blank response or blank image URL gives nulls
 * for those parts.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Library;
using TvGameLauncher.Core.Library.Artwork;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.App.Infrastructure.Artwork
{
    public sealed class GogArtworkFetcher : IArtworkFetcher
    {
        private readonly LocalArtworkDownloader _downloader;
        private readonly ILauncherLogger _log;

        public GogArtworkFetcher(LocalArtworkDownloader downloader, ILauncherLogger log)
        {
            _downloader = downloader;
            _log = log;
        }

        /// <summary>
        /// Always true, since the request below needs no key or setting.
        /// </summary>
        public bool IsConfigured => true;

        public async Task<ArtworkResult> TryFetchArtworkAsync(GameEntry game, bool needCover, bool needBg, CancellationToken ct)
        {
            // Skips all network calls when neither image is wanted.
            if (!needCover && !needBg)
                return new ArtworkResult(null, null);

            string? gogGameId = GogArtworkParser.ExtractGogGameId(game.Id);
            if (string.IsNullOrWhiteSpace(gogGameId))
                return new ArtworkResult(null, null);

            string apiUrl = $"https://api.gog.com/products/{gogGameId}";
            string? productJson = await _downloader.GetStringAsync(apiUrl, ct);
            if (string.IsNullOrWhiteSpace(productJson))
                return new ArtworkResult(null, null);

            var (remoteCover, remoteBg) = GogArtworkParser.ParseProductImages(productJson);

            // The downloads run in order, so the background waits for the cover. Each result is
            // null when that image was not requested or its URL is blank.
            string? coverUrl = needCover && !string.IsNullOrWhiteSpace(remoteCover)
                ? await _downloader.DownloadToCacheAsync(remoteCover, "covers", game.Id, ct) : null;
            string? bgUrl = needBg && !string.IsNullOrWhiteSpace(remoteBg)
                ? await _downloader.DownloadToCacheAsync(remoteBg, "backgrounds", game.Id, ct) : null;

            // Logs only when at least one image was cached.
            if (coverUrl != null || bgUrl != null)
                _log.Log("artwork", $"[gog-api] Fetched artwork for '{game.Name}' (gogId={gogGameId}): cover={coverUrl != null}, bg={bgUrl != null}");

            return new ArtworkResult(coverUrl, bgUrl);
        }
    }
}
