namespace TvGameLauncher.Core.Models;

/// <summary>
/// Physical resolution.
/// </summary>
public readonly record struct Resolution(int Width, int Height)
{
    /// <summary>Baseline resolution when none is given explicitly: 1440p.</summary>
    public static Resolution Default => new(2560, 1440);
}
