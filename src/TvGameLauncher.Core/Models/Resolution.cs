namespace TvGameLauncher.Core.Models;

/// <summary>
/// 物理分辨率。
/// </summary>
public readonly record struct Resolution(int Width, int Height)
{
    /// <summary>没显式指定时的基线分辨率：1440p。</summary>
    public static Resolution Default => new(2560, 1440);
}
