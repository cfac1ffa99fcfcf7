/*
 * Turns a requested backdrop size into a clamped target, then picks a render plan for a source
 * image: ambient blur when the source would look soft or is only a cover fallback, the original
 * bytes when it already fits, or an aspect-preserving downscale. TryParseTargetSize and Decide
 * clamp to the same bounds, so Decide also accepts sizes that never went through parsing. The rest
 * computes cover-crop bounds and maps modes and styles to and from header and query strings.
 */
namespace TvGameLauncher.Core.Library.Artwork;

/// <summary>Decides how launcher backdrops are rendered before they leave the local server.</summary>
public static class BackdropImagePolicy
{
    public const int MinTargetWidth = 320;
    public const int MaxTargetWidth = 1920;
    public const int MinTargetHeight = 180;
    public const int MaxTargetHeight = 1080;

    /// <summary>Minimum source width treated as crisp in landscape cards.</summary>
    public const int MinSharpLandscapeWidth = 1000;

    /// <summary>Sources narrower than this fraction of the rendered card width go through blur.</summary>
    public const double MinSharpWidthRatio = 0.65;

    /// <summary>Height-relative aspect ratio above which the card is considered super-wide (letterboxed).</summary>
    public const double MaxSharpAspectRatio = 3.2;

    public static bool TryParseTargetSize(string? rawWidth, string? rawHeight, out int targetWidth, out int targetHeight)
    {
        targetWidth = 0;
        targetHeight = 0;

        // A missing, non-numeric, zero or negative value counts as absent; parsing fails only when
        // both are absent.
        var hasWidth = int.TryParse(rawWidth, out targetWidth) && targetWidth > 0;
        var hasHeight = int.TryParse(rawHeight, out targetHeight) && targetHeight > 0;
        if (!hasWidth && !hasHeight) return false;

        // A missing side is filled from the other at 16:9, then each side is clamped on its own:
        // height "720" alone gives width 1280, while width "4000" alone gives 4000x2250, clamped
        // to 1920x1080.
        if (!hasWidth) targetWidth = (int)Math.Round(targetHeight * 16d / 9d);
        if (!hasHeight) targetHeight = (int)Math.Round(targetWidth * 9d / 16d);

        targetWidth = Math.Clamp(targetWidth, MinTargetWidth, MaxTargetWidth);
        targetHeight = Math.Clamp(targetHeight, MinTargetHeight, MaxTargetHeight);
        return true;
    }

    public static BackdropRenderPlan Decide(int srcWidth, int srcHeight, int targetWidth, int targetHeight, bool isCoverFallback)
    {
        var maxW = Math.Clamp(targetWidth, MinTargetWidth, MaxTargetWidth);
        var maxH = Math.Clamp(targetHeight, MinTargetHeight, MaxTargetHeight);

        // Blur is checked first and always fills the whole clamped target; its sharpness threshold
        // uses the clamped width.
        if (NeedsAmbientBlur(srcWidth, srcHeight, maxW, isCoverFallback))
            return new BackdropRenderPlan(BackdropRenderMode.BlurAmbient, maxW, maxH);

        if (srcWidth <= maxW && srcHeight <= maxH)
            return new BackdropRenderPlan(BackdropRenderMode.Original, srcWidth, srcHeight);

        // Example: 2560x1440 into 1280x720 is not blurred (landscape, ratio under 3.2, width above
        // 832) and does not fit, so scale is min(0.5, 0.5) and the plan is a 1280x720 downscale.
        var scale = Math.Min(maxW / (double)srcWidth, maxH / (double)srcHeight);
        var outW = Math.Max(1, (int)Math.Round(srcWidth * scale));
        var outH = Math.Max(1, (int)Math.Round(srcHeight * scale));
        return new BackdropRenderPlan(BackdropRenderMode.Downscale, outW, outH);
    }

    public static bool NeedsAmbientBlur(int srcWidth, int srcHeight, int targetWidth, bool isCoverFallback)
    {
        if (isCoverFallback) return true;
        if (srcWidth <= 0 || srcHeight <= 0) return true;

        // Portrait-only sources (e.g. Epic DieselGameBoxTall used for BG) cannot fill a landscape card crisply.
        if (srcHeight >= srcWidth) return true;

        // Extremely letterboxed artwork also looks soft when upscaled.
        if (srcWidth > srcHeight * MaxSharpAspectRatio) return true;

        // Narrow landscape sources look soft when upscaled to the card width.
        var minSharpWidth = Math.Min(MinSharpLandscapeWidth,
            (int)Math.Ceiling(targetWidth * MinSharpWidthRatio));
        // The threshold is 65% of the target width rounded up, capped at 1000: a 1280 target needs
        // 832 pixels and a 1920 target needs 1000, so a 900x500 source blurs at 1920 but not at
        // 1280.
        return srcWidth < minSharpWidth;
    }

    /// <summary>Cover-mode crop bounds for an already-downscaled source (Bilinear safe).</summary>
    public static (int X, int Y, int SrcWidth, int SrcHeight) ComputeCoverBounds(int srcWidth, int srcHeight, int targetWidth, int targetHeight)
    {
        // Any non-positive size yields an unshifted rectangle of the target size, with negative
        // target sides turned into zero.
        if (srcWidth <= 0 || srcHeight <= 0 || targetWidth <= 0 || targetHeight <= 0)
            return (0, 0, Math.Max(0, targetWidth), Math.Max(0, targetHeight));

        // Max makes the scaled image cover both target sides and the excess is split evenly, so
        // offsets are zero or negative: 800x400 into 400x400 gives scale 1, size 800x400, X -200,
        // Y 0.
        var scale = Math.Max(targetWidth / (double)srcWidth, targetHeight / (double)srcHeight);
        var scaledWidth = (int)Math.Ceiling(srcWidth * scale);
        var scaledHeight = (int)Math.Ceiling(srcHeight * scale);
        var x = (targetWidth - scaledWidth) / 2;
        var y = (targetHeight - scaledHeight) / 2;
        return (x, y, scaledWidth, scaledHeight);
    }

    /// <summary>
    /// Any mode other than Downscale or BlurAmbient maps to "original".
    /// </summary>
    public static string ToHeaderValue(BackdropRenderMode mode) => mode switch
    {
        BackdropRenderMode.Downscale => "downscale",
        BackdropRenderMode.BlurAmbient => "blur",
        _ => "original",
    };

    public static BackdropStyle ParseStyle(string? raw)
    {
        // Null, blank and unrecognised values fall back to Legacy; matching ignores case and
        // surrounding whitespace.
        if (string.IsNullOrWhiteSpace(raw)) return BackdropStyle.Legacy;
        return raw.Trim().ToLowerInvariant() switch
        {
            "crisp_scrim" => BackdropStyle.CrispScrim,
            "balanced" => BackdropStyle.Balanced,
            "soft_dark" => BackdropStyle.SoftDark,
            "v2" or "ambient_v2" => BackdropStyle.AmbientV2,
            _ => BackdropStyle.Legacy,
        };
    }

    /// <summary>
    /// Inverse of ParseStyle: AmbientV2 is written as "v2", and "legacy" parses back to Legacy
    /// through the default branch.
    /// </summary>
    public static string ToStyleQueryValue(BackdropStyle style) => style switch
    {
        BackdropStyle.CrispScrim => "crisp_scrim",
        BackdropStyle.Balanced => "balanced",
        BackdropStyle.SoftDark => "soft_dark",
        BackdropStyle.AmbientV2 => "v2",
        _ => "legacy",
    };
}
