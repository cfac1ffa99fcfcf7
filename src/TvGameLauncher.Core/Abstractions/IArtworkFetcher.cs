using TvGameLauncher.Core.Library;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Abstractions;

/// <summary>Fetches cover and background art for a game; null or empty URLs when none is found.</summary>
public interface IArtworkFetcher
{
    bool IsConfigured { get; }

    Task<ArtworkResult?> TryFetchArtworkAsync(GameEntry game, bool needCover, bool needBg, CancellationToken ct);
}
