namespace TvGameLauncher.Core.Library.Artwork;

/// <summary>The user's backdrop look (setting backdrop_style); each picks a renderer preset.</summary>
public enum BackdropStyle
{
    Legacy,
    CrispScrim,
    Balanced,
    SoftDark,
    AmbientV2,
}

/// <summary>How a backdrop image is delivered.</summary>
public enum BackdropRenderMode
{
    /// <summary>Forward bytes unchanged.</summary>
    Original,
    /// <summary>Aspect-preserving downscale only.</summary>
    Downscale,
    /// <summary>Blurred ambient fill behind the artwork.</summary>
    BlurAmbient,
}
