using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using TvGameLauncher.App;

namespace TvGameLauncher.App.UI;

/// <summary>
/// Loads the bundled Prompt TTF from assembly manifest resources into a
/// private font family. Text falls back to Segoe UI if the bundled TTF could
/// not be loaded.
///
/// The font file is registered via GDI+ <c>AddMemoryFont</c> on first use,
/// and the resulting <see cref="FontFamily"/> is held in <see cref="Family"/>.
/// </summary>
internal static class PromptFontLoader
{
    private const string ResourceName = "TvGameLauncher.App.promptfont.ttf";

    // Holds the private font collection for the lifetime of the process.
    // GDI+ does NOT dispose the underlying font data until this collection
    // is GC'd, so it MUST outlive every Font we hand out — hence the static.
    private static PrivateFontCollection? _collection;

    /// <summary>
    /// Lazy runs LoadFamily at most once, thread-safe by default; a null result is kept too, so a
    /// missing resource is not retried.
    /// </summary>
    private static readonly Lazy<FontFamily?> Family = new(LoadFamily);

    /// <summary>
    /// Create a Prompt font at the requested pixel size, falling back to a bold
    /// Segoe UI if the bundled TTF could not be loaded. Caller owns the returned
    /// Font (use a using block).
    /// </summary>
    public static Font CreateFont(float pixelSize)
    {
        var family = Family.Value;
        if (family is null)
        {
            // The fallback is scaled to 65% of the requested size, e.g. 40 px Prompt becomes 26 px
            // bold Segoe UI.
            return new Font("Segoe UI", pixelSize * 0.65f, FontStyle.Bold, GraphicsUnit.Pixel);
        }

        return new Font(family, pixelSize, FontStyle.Regular, GraphicsUnit.Pixel);
    }

    public static Color ParseHexColor(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            return Color.White;
        }

        var stripped = hex.TrimStart('#');
        // Only exactly six hex digits after any leading '#' are accepted; any other form, null or
        // blank gives white.
        if (stripped.Length == 6 &&
            int.TryParse(stripped, System.Globalization.NumberStyles.HexNumber, null, out var value))
        {
            return Color.FromArgb(255, (value >> 16) & 0xFF, (value >> 8) & 0xFF, value & 0xFF);
        }

        return Color.White;
    }

    private static FontFamily? LoadFamily()
    {
        using var stream = typeof(PromptFontLoader).Assembly.GetManifestResourceStream(ResourceName);
        if (stream is null)
        {
            return null;
        }

        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes, 0, bytes.Length);

        var collection = new PrivateFontCollection();
        var fontPtr = Marshal.AllocCoTaskMem(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, fontPtr, bytes.Length);
            collection.AddMemoryFont(fontPtr, bytes.Length);
        }
        catch
        {
            // GDI+ reads the font from this buffer for as long as the collection is used, so it
            // is freed only when AddMemoryFont failed and is otherwise kept for the process.
            Marshal.FreeCoTaskMem(fontPtr);
            throw;
        }

        _collection = collection;
        return collection.Families.Length > 0 ? collection.Families[0] : null;
    }
}
