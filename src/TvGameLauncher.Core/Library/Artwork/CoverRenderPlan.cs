namespace TvGameLauncher.Core.Library.Artwork;

/// <summary>How a cover thumbnail is delivered.</summary>
public enum CoverRenderMode
{
    /// <summary>Forward bytes unchanged.</summary>
    Original,
    /// <summary>Aspect-preserving downscale only (no blur).</summary>
    Downscale,
}

/// <summary>
/// Output size equals the source size when Mode is Original.
/// </summary>
public sealed record CoverRenderPlan(CoverRenderMode Mode, int OutputWidth, int OutputHeight);
