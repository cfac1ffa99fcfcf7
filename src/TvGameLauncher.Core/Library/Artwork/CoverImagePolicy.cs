/*
 * Chooses how a cover thumbnail is sent: the original bytes when the source fits the clamped box,
 * otherwise an aspect-preserving downscale, never a blur. A missing target side is derived from
 * the other at 2:3.
 */
namespace TvGameLauncher.Core.Library.Artwork;

/// <summary>Decides whether cover thumbnails should stay original or be downscaled (no blur).</summary>
public static class CoverImagePolicy
{
    public const int MinTargetWidth = 120;
    public const int MaxTargetWidth = 900;
    public const int MinTargetHeight = 180;
    public const int MaxTargetHeight = 1350;

    public static bool TryParseTargetSize(string? rawWidth, string? rawHeight, out int maxWidth, out int maxHeight)
    {
        maxWidth = 0;
        maxHeight = 0;

        var hasWidth = int.TryParse(rawWidth, out maxWidth) && maxWidth > 0;
        var hasHeight = int.TryParse(rawHeight, out maxHeight) && maxHeight > 0;
        if (!hasWidth && !hasHeight) return false;

        // Height "600" alone gives width 400; width "300" alone gives height 450; each side is
        // then clamped separately.
        if (!hasWidth) maxWidth = (int)Math.Round(maxHeight * 2d / 3d);
        if (!hasHeight) maxHeight = (int)Math.Round(maxWidth * 3d / 2d);

        maxWidth = Math.Clamp(maxWidth, MinTargetWidth, MaxTargetWidth);
        maxHeight = Math.Clamp(maxHeight, MinTargetHeight, MaxTargetHeight);
        return true;
    }

    public static CoverRenderPlan Decide(int srcWidth, int srcHeight, int maxWidth, int maxHeight)
    {
        var maxW = Math.Clamp(maxWidth, MinTargetWidth, MaxTargetWidth);
        var maxH = Math.Clamp(maxHeight, MinTargetHeight, MaxTargetHeight);

        // Invalid source sizes pass through as Original, carrying the raw values.
        if (srcWidth <= 0 || srcHeight <= 0)
            return new CoverRenderPlan(CoverRenderMode.Original, srcWidth, srcHeight);

        if (srcWidth <= maxW && srcHeight <= maxH)
            return new CoverRenderPlan(CoverRenderMode.Original, srcWidth, srcHeight);

        // Example: 1200x1800 into 600x900 scales by 0.5 to a 600x900 downscale.
        var scale = Math.Min(maxW / (double)srcWidth, maxH / (double)srcHeight);
        var outW = Math.Max(1, (int)Math.Round(srcWidth * scale));
        var outH = Math.Max(1, (int)Math.Round(srcHeight * scale));
        return new CoverRenderPlan(CoverRenderMode.Downscale, outW, outH);
    }
}
