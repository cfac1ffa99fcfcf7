using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Library.Artwork;

#pragma warning disable CA1416

namespace TvGameLauncher.App.Infrastructure.Artwork
{
    /// <summary>
    /// GDI+ backdrop and cover renderer.
    ///
    /// Uses SmoothingMode.HighQuality + high-quality bicubic resampling via
    /// DrawImage(dstRect, srcRect, unit). The blurred ambient mode draws the source
    /// onto a small work canvas, runs a separable box blur on it in place, and
    /// upscales the result into the output bitmap with an optional color grade.
    /// Rendering is serialized by a lock.
    ///
    /// Cache: disk cache keyed by SHA-256(lowercased_path|mtime_ticks|size|mode|
    /// outWxH|style|v7). JPEG quality 86, written via temp file + rename.
    /// </summary>
    public sealed class GdiBackdropImageProcessor : IBackdropImageProcessor
    {
        /// <summary>
        /// Quality 86 applies only when a JPEG encoder is found in the installed codec list;
        /// otherwise the default encoder settings are used.
        /// </summary>
        private const long JpegQuality = 86L;

        private readonly string _cacheDir;
        private readonly string _coverCacheDir;
        private readonly ILauncherLogger? _log;
        /// <summary>
        /// One lock serves backdrops and covers, so at most one full decode and render runs at a
        /// time for this instance.
        /// </summary>
        private readonly object _renderLock = new();

        public GdiBackdropImageProcessor(string baseDir, ILauncherLogger? log = null)
        {
            _cacheDir = Path.Combine(baseDir, "backgrounds", ".cache");
            _coverCacheDir = Path.Combine(baseDir, "covers", ".cache");
            _log = log;
        }

        public BackdropProcessedFile? TryPrepareBackdrop(
            string sourceFilePath,
            int targetWidth,
            int targetHeight,
            bool isCoverFallback,
            BackdropStyle style = BackdropStyle.Legacy)
        {
            // Returning null here, and on every failure or pass-through, tells the caller to use
            // the source file as it is.
            if (string.IsNullOrWhiteSpace(sourceFilePath) || !File.Exists(sourceFilePath))
                return null;

            try
            {
                var info = new FileInfo(sourceFilePath);
                // Fast path: header-only dimension read (no pixel decode).
                if (TryReadHeaderDimensions(sourceFilePath, out int srcW, out int srcH))
                {
                    // The plan is decided from header dimensions before any decode, so a cache hit
                    // never loads pixels. Both pass-through and a cache hit can return without
                    // taking the lock.
                    var fastPlan = BackdropImagePolicy.Decide(srcW, srcH, targetWidth, targetHeight, isCoverFallback);
                    if (fastPlan.Mode == BackdropRenderMode.Original)
                        return null;

                    // The key includes modification ticks and length, so an edited source gets a
                    // new key and its old cache file is simply left unused.
                    string fastKey = ComputeCacheKey(sourceFilePath, info.LastWriteTimeUtc.Ticks, info.Length, fastPlan, style);
                    string fastPath = Path.Combine(_cacheDir, fastKey + ".jpg");
                    if (File.Exists(fastPath))
                        return new BackdropProcessedFile(fastPath, "image/jpeg", fastPlan.Mode);
                }

                lock (_renderLock)
                {
                    using var src = Image.FromFile(sourceFilePath);
                    // The plan is decided again from the decoded size, because the header read can
                    // fail or disagree; the decoded size governs the render.
                    var plan = BackdropImagePolicy.Decide(src.Width, src.Height, targetWidth, targetHeight, isCoverFallback);
                    if (plan.Mode == BackdropRenderMode.Original)
                        return null;

                    string key = ComputeCacheKey(sourceFilePath, info.LastWriteTimeUtc.Ticks, info.Length, plan, style);
                    string cachePath = Path.Combine(_cacheDir, key + ".jpg");
                    // Checked again inside the lock because another thread may have written this
                    // entry while this one waited.
                    if (File.Exists(cachePath))
                        return new BackdropProcessedFile(cachePath, "image/jpeg", plan.Mode);

                    // CreateDirectory does nothing if the directory already exists, so running it
                    // on every miss is harmless.
                    Directory.CreateDirectory(_cacheDir);
                    using var output = plan.Mode == BackdropRenderMode.BlurAmbient
                        ? RenderBlurredAmbient(src, plan.OutputWidth, plan.OutputHeight, style)
                        : RenderDownscaled(src, plan.OutputWidth, plan.OutputHeight);
                    SaveJpegAtomic(output, cachePath);
                    return new BackdropProcessedFile(cachePath, "image/jpeg", plan.Mode);
                }
            }
            catch (Exception ex)
            {
                // Only the file name is logged, not the full path. Any failure, including a decode
                // error, becomes a null result.
                _log?.Log("artwork", $"WARN: Backdrop render failed for '{Path.GetFileName(sourceFilePath)}': {ex.Message}");
                return null;
            }
        }

        public BackdropProcessedFile? TryPrepareCover(
            string sourceFilePath,
            int maxWidth,
            int maxHeight)
        {
            if (string.IsNullOrWhiteSpace(sourceFilePath) || !File.Exists(sourceFilePath))
                return null;

            try
            {
                var info = new FileInfo(sourceFilePath);
                string? fastCachePath = null;
                // Fast path: header-only dimension read (no pixel decode).
                if (TryReadHeaderDimensions(sourceFilePath, out int srcW, out int srcH))
                {
                    var fastPlan = CoverImagePolicy.Decide(srcW, srcH, maxWidth, maxHeight);
                    if (fastPlan.Mode == CoverRenderMode.Original)
                        return null;

                    string fastKey = ComputeCoverCacheKey(sourceFilePath, info.LastWriteTimeUtc.Ticks, info.Length, fastPlan);
                    fastCachePath = Path.Combine(_coverCacheDir, fastKey + ".jpg");
                    if (File.Exists(fastCachePath))
                        return new BackdropProcessedFile(fastCachePath, "image/jpeg", BackdropRenderMode.Downscale);
                }

                lock (_renderLock)
                {
                    // Double-check after acquiring lock (another thread may have
                    // rendered while we waited)
                    if (fastCachePath != null && File.Exists(fastCachePath))
                        return new BackdropProcessedFile(fastCachePath, "image/jpeg", BackdropRenderMode.Downscale);

                    using var src = Image.FromFile(sourceFilePath);
                    var plan = CoverImagePolicy.Decide(src.Width, src.Height, maxWidth, maxHeight);
                    if (plan.Mode == CoverRenderMode.Original)
                        return null;

                    string key = ComputeCoverCacheKey(sourceFilePath, info.LastWriteTimeUtc.Ticks, info.Length, plan);
                    string cachePath = Path.Combine(_coverCacheDir, key + ".jpg");
                    if (File.Exists(cachePath))
                        return new BackdropProcessedFile(cachePath, "image/jpeg", BackdropRenderMode.Downscale);

                    Directory.CreateDirectory(_coverCacheDir);
                    using var output = RenderDownscaled(src, plan.OutputWidth, plan.OutputHeight);
                    SaveJpegAtomic(output, cachePath);
                    return new BackdropProcessedFile(cachePath, "image/jpeg", BackdropRenderMode.Downscale);
                }
            }
            catch (Exception ex)
            {
                _log?.Log("artwork", $"WARN: Cover resize failed for '{Path.GetFileName(sourceFilePath)}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reads only the first 64 KB of the file to extract image dimensions
        /// via the header-based CoverImageInspector. No pixel data is decoded.
        /// </summary>
        private static bool TryReadHeaderDimensions(string filePath, out int width, out int height)
        {
            width = 0;
            height = 0;
            try
            {
                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // The header read is capped at 64 KB. Files under 12 bytes are rejected before the
                // inspector ever sees them.
                int maxRead = (int)Math.Min(stream.Length, 65536);
                if (maxRead < 12)
                    return false;
                var header = new byte[maxRead];
                // ReadAtLeast with throwOnEndOfStream false can return fewer bytes if the file
                // shrinks between the length check and the read, so read is checked again.
                int read = stream.ReadAtLeast(header, maxRead, throwOnEndOfStream: false);
                return read >= 12 && CoverImageInspector.TryReadDimensions(header.AsSpan(0, read), out width, out height);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a 5x5 ColorMatrix combining brightness, saturation, and contrast
        /// adjustments. Used for the color grade of the blurred ambient backdrop.
        /// </summary>
        public static ColorMatrix CreateColorGradeMatrix(float brightness, float saturation, float contrast)
        {
            // Per-pixel transformation: out = [r, g, b, a, 1] * M
            // Where 1 is the 5th column for additive offset.
            // Start with saturation (luminance-weighted color shift), then
            // apply contrast around 50% gray, then scale by brightness.
            float lumR = 0.2126f;
            // These are Rec. 709 luma weights and sum to 1, so saturation 0 maps every pixel to
            // its gray luminance.
            float lumG = 0.7152f;
            float lumB = 0.0722f;

            // With saturation 1 these terms are 0 and the colour part is the identity. Values
            // above 1 push channels away from gray.
            float sr = (1 - saturation) * lumR;
            float sg = (1 - saturation) * lumG;
            float sb = (1 - saturation) * lumB;

            // Row 0 (red input)
            float m00 = (sr + saturation) * contrast * brightness;
            float m01 = sr * contrast * brightness;
            float m02 = sr * contrast * brightness;
            // Row 1 (green input)
            float m10 = sg * contrast * brightness;
            float m11 = (sg + saturation) * contrast * brightness;
            float m12 = sg * contrast * brightness;
            // Row 2 (blue input)
            float m20 = sb * contrast * brightness;
            float m21 = sb * contrast * brightness;
            float m22 = (sb + saturation) * contrast * brightness;
            // Row 3 (alpha - unchanged)
            // Row 4 (offset for midpoint contrast recentering)
            float off = 0.5f * (1 - contrast) * brightness;

            return new ColorMatrix(new float[][]
            {
                new float[] { m00, m01, m02, 0, 0 },
                new float[] { m10, m11, m12, 0, 0 },
                new float[] { m20, m21, m22, 0, 0 },
                new float[] { 0, 0, 0, 1, 0 },
                new float[] { off, off, off, 0, 1 }
            });
        }

        private readonly record struct AmbientPreset(
            int WorkWidth, int WorkHeight, int BlurRadius, int BlurPasses,
            float Brightness, float Saturation, float Contrast);

        /// <summary>
        /// Any style not listed, including Legacy, gets the 480x270, radius 4, two-pass preset
        /// with neutral grade values.
        /// </summary>
        private static AmbientPreset GetAmbientPreset(BackdropStyle style) => style switch
        {
            BackdropStyle.CrispScrim => new AmbientPreset(1280, 720, 2, 1, 0.85f, 1.18f, 1.06f),
            BackdropStyle.Balanced => new AmbientPreset(640, 360, 5, 2, 0.72f, 1.35f, 1.10f),
            BackdropStyle.SoftDark => new AmbientPreset(480, 270, 11, 2, 0.46f, 1.50f, 1.18f),
            BackdropStyle.AmbientV2 => new AmbientPreset(480, 270, 11, 2, 0.92f, 1.48f, 1.10f),
            _                     => new AmbientPreset(480, 270, 4, 2, 1.0f, 1.0f, 1.0f)
        };

        /// <summary>
        /// Renders a blurred-ambient backdrop: fills a work canvas from the
        /// source, blurs it, then upscales it into the output canvas.
        /// </summary>
        /// <remarks>
        /// The blur settings are set by <paramref name="style"/> (see <see cref="BackdropStyle"/>).
        /// Legacy uses a 2-pass 4 px separable box blur at 480×270 without color grading.
        /// CrispScrim, Balanced, SoftDark and AmbientV2 each use their own work size, blur radius, pass count
        /// and color grade.
        /// </remarks>
        public static Bitmap RenderBlurredAmbient(Image src, int outputWidth, int outputHeight, BackdropStyle style = BackdropStyle.Legacy)
        {
            var preset = GetAmbientPreset(style);

            // Work canvas — scale to preset dimensions
            int workW = Math.Clamp(preset.WorkWidth, 32, Math.Max(32, outputWidth));
            int workH = Math.Max(18, (int)Math.Round(workW * (double)outputHeight / Math.Max(1, outputWidth)));
            // Very tall outputs would give a tall work canvas. Above twice the preset height, the
            // height falls back to the preset value and the aspect ratio is no longer kept.
            if (workH > preset.WorkHeight * 2) workH = preset.WorkHeight;

            // PArgb matches the format that ApplySeparableBoxBlur locks, and the blur reads the
            // byte order of this layout.
            using var work = new Bitmap(workW, workH, PixelFormat.Format32bppPArgb);
            using (var wg = Graphics.FromImage(work))
            {
                wg.SmoothingMode = SmoothingMode.HighQuality;
                wg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                wg.PixelOffsetMode = PixelOffsetMode.HighQuality;

                // Cover-fit crop onto the work canvas
                var (cropX, cropY, cropW, cropH) = BackdropImagePolicy.ComputeCoverBounds(src.Width, src.Height, workW, workH);

                using var attrs = new ImageAttributes();
                // TileFlipXY mirrors the image at its edges, so bicubic sampling near the border
                // does not pull in dark or transparent pixels.
                attrs.SetWrapMode(WrapMode.TileFlipXY);
                wg.DrawImage(src,
                    new Rectangle(cropX, cropY, cropW, cropH),
                    0, 0, src.Width, src.Height,
                    GraphicsUnit.Pixel, attrs);
            }

            // Blur passes in-place on the work Bitmap
            ApplySeparableBoxBlur(work, preset.BlurRadius, preset.BlurPasses);

            // Output canvas
            var output = new Bitmap(outputWidth, outputHeight, PixelFormat.Format24bppRgb);
            using (var og = Graphics.FromImage(output))
            {
                og.SmoothingMode = SmoothingMode.HighQuality;
                og.InterpolationMode = InterpolationMode.HighQualityBicubic;
                og.PixelOffsetMode = PixelOffsetMode.HighQuality;

                using var upscaleAttrs = new ImageAttributes();
                upscaleAttrs.SetWrapMode(WrapMode.TileFlipXY);
                // Legacy skips the matrix entirely, so its output is only blurred and scaled.
                if (style != BackdropStyle.Legacy)
                    upscaleAttrs.SetColorMatrix(CreateColorGradeMatrix(preset.Brightness, preset.Saturation, preset.Contrast));
                og.DrawImage(work,
                    new Rectangle(0, 0, outputWidth, outputHeight),
                    0, 0, workW, workH,
                    GraphicsUnit.Pixel, upscaleAttrs);
            }

            return output;
        }

        /// <summary>
        /// Renders a plain downscaled copy of the source image.
        /// </summary>
        private static Bitmap RenderDownscaled(Image src, int outputWidth, int outputHeight)
        {
            var output = new Bitmap(outputWidth, outputHeight, PixelFormat.Format24bppRgb);
            using var og = Graphics.FromImage(output);
            og.SmoothingMode = SmoothingMode.HighQuality;
            og.InterpolationMode = InterpolationMode.HighQualityBicubic;
            og.PixelOffsetMode = PixelOffsetMode.HighQuality;
            og.DrawImage(src,
                new Rectangle(0, 0, outputWidth, outputHeight),
                0, 0, src.Width, src.Height,
                GraphicsUnit.Pixel);
            return output;
        }

        /// <summary>
        /// In-place separable box blur on a 32bppPArgb bitmap. Copies the pixels
        /// out via LockBits + Marshal.Copy; each pass does a horizontal
        /// sliding-accumulator sweep followed by a vertical sweep. Alpha is
        /// written as opaque.
        /// </summary>
        private static void ApplySeparableBoxBlur(Bitmap bmp, int radius, int passes)
        {
            int w = bmp.Width, h = bmp.Height;
            // Radius 0 or a canvas smaller than 2x2 leaves the bitmap untouched.
            if (w < 2 || h < 2 || radius <= 0) return;

            var rect = new Rectangle(0, 0, w, h);
            var data = bmp.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
            try
            {
                int stride = data.Stride;
                int size = stride * h;
                var raw = new byte[size];
                Marshal.Copy(data.Scan0, raw, 0, size);

                var tmp = new byte[size];
                // Each sum covers diam = 2*radius + 1 samples. For example, radius 5 averages 11
                // pixels per axis.
                int diam = radius * 2 + 1;

                for (int pass = 0; pass < passes; pass++)
                {
                    // Horizontal sliding window
                    for (int y = 0; y < h; y++)
                    {
                        int row = y * stride;
                        int sumB = 0, sumG = 0, sumR = 0;
                        // The window is seeded with edge-clamped samples, so the first pixel is
                        // counted radius+1 times; this replicates the edge pixel.
                        for (int k = -radius; k <= radius; k++)
                        {
                            // Only the first three bytes of each pixel are summed, and the alpha
                            // byte is not read.
                            int cx = Math.Clamp(k, 0, w - 1);
                            int idx = row + cx * 4;
                            sumB += raw[idx];
                            sumG += raw[idx + 1];
                            sumR += raw[idx + 2];
                        }
                        for (int x = 0; x < w; x++)
                        {
                            int o = row + x * 4;
                            tmp[o] = (byte)(sumB / diam);
                            tmp[o + 1] = (byte)(sumG / diam);
                            tmp[o + 2] = (byte)(sumR / diam);
                            tmp[o + 3] = 255;

                            // The pixel leaving the window and the pixel entering it are both
                            // clamped to the row, so sums near the edges keep replicating the
                            // border pixel.
                            int outX = Math.Clamp(x - radius, 0, w - 1);
                            int inX = Math.Clamp(x + radius + 1, 0, w - 1);
                            int oi = row + outX * 4;
                            int ii = row + inX * 4;
                            sumB += raw[ii] - raw[oi];
                            sumG += raw[ii + 1] - raw[oi + 1];
                            sumR += raw[ii + 2] - raw[oi + 2];
                        }
                    }

                    // Vertical sliding window (reads from tmp, writes into raw)
                    for (int x = 0; x < w; x++)
                    {
                        int xOff = x * 4;
                        int sumB = 0, sumG = 0, sumR = 0;
                        for (int k = -radius; k <= radius; k++)
                        {
                            // Rows are addressed through stride, not w*4, because stride can
                            // include padding.
                            int cy = Math.Clamp(k, 0, h - 1) * stride + xOff;
                            sumB += tmp[cy];
                            sumG += tmp[cy + 1];
                            sumR += tmp[cy + 2];
                        }
                        for (int y = 0; y < h; y++)
                        {
                            int o = y * stride + xOff;
                            raw[o] = (byte)(sumB / diam);
                            raw[o + 1] = (byte)(sumG / diam);
                            raw[o + 2] = (byte)(sumR / diam);
                            raw[o + 3] = 255;

                            int outY = Math.Clamp(y - radius, 0, h - 1);
                            int inY = Math.Clamp(y + radius + 1, 0, h - 1);
                            int oi2 = outY * stride + xOff;
                            int ii2 = inY * stride + xOff;
                            sumB += tmp[ii2] - tmp[oi2];
                            sumG += tmp[ii2 + 1] - tmp[oi2 + 1];
                            sumR += tmp[ii2 + 2] - tmp[oi2 + 2];
                        }
                    }
                }

                // Nothing reaches the bitmap until all passes are done. The copy back happens
                // before UnlockBits in the finally block.
                Marshal.Copy(raw, 0, data.Scan0, size);
            }
            finally
            {
                bmp.UnlockBits(data);
            }
        }

        /// <summary>
        /// Temp+rename atomicity: write to sibling temp file then File.Move
        /// overwrite, so readers see either the old file (or nothing) or the
        /// complete new JPEG.
        /// </summary>
        private static void SaveJpegAtomic(Bitmap bmp, string targetPath)
        {
            // A unique temp name means two writers of the same key never share a temp file.
            string tempPath = $"{targetPath}.tmp.{Guid.NewGuid():N}";
            try
            {
                var encoder = ImageCodecInfo.GetImageEncoders()
                    .FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);

                if (encoder != null)
                {
                    using var ep = new EncoderParameters(1);
                    using var qp = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, JpegQuality);
                    ep.Param[0] = qp;
                    bmp.Save(tempPath, encoder, ep);
                }
                else
                {
                    bmp.Save(tempPath, ImageFormat.Jpeg);
                }

                // After a successful move the temp file is gone, so the finally block only deletes
                // it when saving or moving failed.
                File.Move(tempPath, targetPath, overwrite: true);
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    // If cleanup fails, the original exception from the try block still
                    // propagates.
                    try { File.Delete(tempPath); } catch { /* best-effort */ }
                }
            }
        }

        /// <summary>
        /// Canonical cache-key formula — same inputs + same mtime + same settings
        /// → same 16-char prefix. Includes style and version suffix (v7) so
        /// SoftDark/AmbientV2 outputs don't shadow Legacy caches.
        /// </summary>
        private static string ComputeCacheKey(string sourcePath, long mtimeTicks, long length, BackdropRenderPlan plan, BackdropStyle style)
        {
            string styleSuffix = BackdropImagePolicy.ToStyleQueryValue(style);
            // The path is lowercased so different casings of a Windows path share one entry.
            // Changing any field or the v7 tag changes every key, which leaves the old files
            // unused.
            string input = $"{sourcePath.ToLowerInvariant()}|{mtimeTicks}|{length}|{plan.Mode}|{plan.OutputWidth}x{plan.OutputHeight}|{styleSuffix}|v7";
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(input));
            // Only the first 8 bytes (16 hex characters) of the hash are kept. Size, mode and
            // style are appended in readable form.
            string hex = Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
            return $"{hex}_{plan.OutputWidth}x{plan.OutputHeight}_{BackdropImagePolicy.ToHeaderValue(plan.Mode)}_{styleSuffix}";
        }

        /// <summary>
        /// Canonical cover cache-key — same source+mtime+size → same SHA-256
        /// prefix + version. The 'cover' literal marks cover downscales in the key.
        /// </summary>
        private static string ComputeCoverCacheKey(string sourcePath, long mtimeTicks, long length, CoverRenderPlan plan)
        {
            // The cover key has its own v1 tag and a cover marker, and it is written to a separate
            // directory from backdrops.
            string input = $"{sourcePath.ToLowerInvariant()}|{mtimeTicks}|{length}|cover|{plan.OutputWidth}x{plan.OutputHeight}|v1";
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(input));
            return $"{Convert.ToHexString(hash, 0, 8).ToLowerInvariant()}_{plan.OutputWidth}x{plan.OutputHeight}_cover";
        }
    }
}
