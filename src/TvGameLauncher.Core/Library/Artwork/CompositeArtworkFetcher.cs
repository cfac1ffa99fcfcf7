/*
 * Asks each wrapped artwork fetcher in turn, in the order given, for only the images still
 * missing, and stops once every requested image has a URL. The first non-blank URL found for each
 * kind is kept, and later fetchers are never asked for it again.
 */
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Library.Artwork;

/// <summary>Tries each configured fetcher until both cover and background are found (or all fetchers ran).</summary>
public sealed class CompositeArtworkFetcher : IArtworkFetcher
{
    private readonly IReadOnlyList<IArtworkFetcher> _fetchers;
    private readonly ILauncherLogger _log;

    public CompositeArtworkFetcher(IEnumerable<IArtworkFetcher> fetchers, ILauncherLogger log)
    {
        // Copied once, so the order and set of fetchers stay fixed for this instance.
        _fetchers = fetchers.ToArray();
        _log = log;
    }

    /// <summary>
    /// Configured when at least one wrapped fetcher is; unconfigured ones are skipped in the loop.
    /// </summary>
    public bool IsConfigured => _fetchers.Any(f => f.IsConfigured);

    public async Task<ArtworkResult> TryFetchArtworkAsync(
        GameEntry game,
        bool needCover,
        bool needBg,
        CancellationToken ct)
    {
        string? resolvedCover = null;
        string? resolvedBg = null;

        foreach (var fetcher in _fetchers)
        {
            ct.ThrowIfCancellationRequested();

            var stillNeedCover = needCover && string.IsNullOrWhiteSpace(resolvedCover);
            var stillNeedBg = needBg && string.IsNullOrWhiteSpace(resolvedBg);
            // If neither image was requested, no fetcher is called and both results are null.
            if (!stillNeedCover && !stillNeedBg)
                break;

            if (!fetcher.IsConfigured)
                continue;

            // Cancellation of the caller's token propagates; any other exception, including an
            // OperationCanceledException not tied to ct, is logged and the next fetcher is tried.
            try
            {
                var result = await fetcher.TryFetchArtworkAsync(game, stillNeedCover, stillNeedBg, ct);
                if (stillNeedCover && !string.IsNullOrWhiteSpace(result.CoverUrl))
                    resolvedCover = result.CoverUrl;
                if (stillNeedBg && !string.IsNullOrWhiteSpace(result.BgUrl))
                    resolvedBg = result.BgUrl;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _log.Log("artwork", $"WARN: {fetcher.GetType().Name} failed for '{game.Name}': {ex.Message}");
            }
        }

        return new ArtworkResult(resolvedCover, resolvedBg);
    }
}
