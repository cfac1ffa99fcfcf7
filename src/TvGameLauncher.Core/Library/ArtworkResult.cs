namespace TvGameLauncher.Core.Library;

/// <summary>
/// Holds URLs pointing to artwork files.
/// </summary>
public sealed record ArtworkResult(
    string? CoverUrl,
    string? BgUrl
);
