using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace TvGameLauncher.App.UI;

/// <summary>
/// Design tokens and shared drawing helpers for the “OLED console” aesthetic —
/// near-black canvas, glassy off-white type, single-pixel borders and status indicators.
/// </summary>
internal static class Ps5Theme
{
    // ---- Color tokens --------------------------------------------------------

    public static readonly Color BgOled = Color.FromArgb(6, 8, 14);
    public static readonly Color TextPrimary = Color.FromArgb(242, 244, 248);
    public static readonly Color TextSecondary = Color.FromArgb(148, 154, 168);
    public static readonly Color TextMuted = Color.FromArgb(98, 104, 118);
    public static readonly Color StatusOnline = Color.FromArgb(52, 211, 153);
    public static readonly Color StatusSession = Color.FromArgb(56, 189, 248);
    public static readonly Color StatusWarning = Color.FromArgb(251, 191, 36);
    public static readonly Color StatusDanger = Color.FromArgb(248, 113, 113);
    /// <summary>Fill of the floating cards (pairing popup, privacy card, overlay cards).</summary>
    public static readonly Color SurfaceCard = Color.FromArgb(18, 23, 34);

    // ---- Typography ----------------------------------------------------------

    public static readonly Font FontBrandSub = new("Segoe UI", 8.8f);
    public static readonly Font FontStepPill = new("Segoe UI Semibold", 8.2f, FontStyle.Bold);
    public static readonly Font FontStepNum = new("Segoe UI Semibold", 7.4f, FontStyle.Bold);
    public static readonly Font FontButton = new("Segoe UI Semibold", 9.3f, FontStyle.Bold);
    public static readonly Font FontClose = new("Segoe UI", 9.5f);
    public static readonly Font FontCardTitle = new("Segoe UI Semibold", 10.2f, FontStyle.Bold);
    public static readonly Font FontCardSub = new("Segoe UI", 8.7f);
    public static readonly Font FontBadge = new("Segoe UI Semibold", 7.0f, FontStyle.Bold);
    public static readonly Font FontStrip = new("Segoe UI", 8.8f);
    public static readonly Font FontStripBold = new("Segoe UI Semibold", 8.9f, FontStyle.Bold);
    public static readonly Font FontHeading = new("Segoe UI Semibold", 13.8f, FontStyle.Bold);
    public static readonly Font FontBody = new("Segoe UI", 9.3f);
    public static readonly Font FontKicker = new("Segoe UI Semibold", 7.8f, FontStyle.Bold);
    public static readonly Font FontMono = new("Consolas", 9.2f);

    // ---- Geometry constants --------------------------------------------------

    public const int RadiusCard = 16;
    public const int RadiusStrip = 12;

    private const int DwmwaWindowCornerPreference = 33;
    private const int DwmwcpRound = 2;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

    // ---- Shared drawing helpers ----------------------------------------------

    /// <summary>Returns a rounded rectangle path, clamping the radius to the geometry.</summary>
    public static GraphicsPath CreateRoundedRectPath(RectangleF bounds, float radius)
    {
        var path = new GraphicsPath();
        // The arc box side is the diameter, so the radius is doubled and then capped by the
        // shorter side. For radius 16 on a 200x20 rect, r = min(32, 20) = 20, which gives fully
        // semicircular ends.
        float r = Math.Min(radius * 2.0f, Math.Min(bounds.Width, bounds.Height));
        // Zero, negative or sub-pixel sizes would make degenerate arcs, so a plain rectangle is
        // used instead.
        if (r <= 0.5f)
        {
            path.AddRectangle(bounds);
            return path;
        }

        // The corners run clockwise from top-left in 90° sweeps. GraphicsPath joins consecutive
        // arcs with straight edges, so no explicit lines are needed.
        path.AddArc(bounds.X, bounds.Y, r, r, 180, 90);
        path.AddArc(bounds.Right - r, bounds.Y, r, r, 270, 90);
        path.AddArc(bounds.Right - r, bounds.Bottom - r, r, r, 0, 90);
        path.AddArc(bounds.X, bounds.Bottom - r, r, r, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>Draws a soft luminous dot (radial glow + solid core) — status indicator.</summary>
    public static void DrawGlowingDot(Graphics g, float cx, float cy, float diameter, Color color)
    {
        // The halo spans 2.2x the dot. A 7px dot gets a 15.4px glow.
        float glow = diameter * 2.2f;
        using var glowPath = new GraphicsPath();
        glowPath.AddEllipse(cx - glow / 2, cy - glow / 2, glow, glow);
        // The centre alpha of 110 fades to 0 at the rim, so the glow blends into any background.
        using var brush = new PathGradientBrush(glowPath)
        {
            CenterColor = Color.FromArgb(110, color),
            SurroundColors = new[] { Color.FromArgb(0, color) },
        };
        // The glow is painted first so the opaque core covers its bright centre.
        g.FillEllipse(brush, cx - glow / 2, cy - glow / 2, glow, glow);
        using var core = new SolidBrush(color);
        g.FillEllipse(core, cx - diameter / 2, cy - diameter / 2, diameter, diameter);
    }

    /// <summary>Draws a string with extra per-character letter-spacing.</summary>
    public static void DrawTrackedText(Graphics g, string text, Font font, Color color,
        float x, float y, float trackingPx)
    {
        // This sets the hint on the caller's Graphics, and it stays set after return.
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        using var brush = new SolidBrush(color);
        // The flag change below applies only to this copy.
        using var sf = (StringFormat)StringFormat.GenericTypographic.Clone();
        // With the typographic format, spaces otherwise measure as zero width, which would
        // collapse word gaps.
        sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
        float cursor = x;
        // A null text throws here. Each character is drawn and measured alone, so font kerning
        // between pairs is lost.
        foreach (char ch in text)
        {
            string s = ch.ToString();
            g.DrawString(s, font, brush, cursor, y, sf);
            // Tracking is added after every character, including the last. Ten characters at 1.5px
            // add 15px.
            cursor += g.MeasureString(s, font, PointF.Empty, sf).Width + trackingPx;
        }
    }

    /// <summary>
    /// Rounds the corners of a borderless card window. Returns true when DWM rounds them (Windows 11);
    /// otherwise the window gets a rounded region of <paramref name="radius"/> and false is returned.
    /// Call it again after a resize, because the region follows the current size.
    /// </summary>
    public static bool ApplyRoundedCardChrome(Form form, int radius)
    {
        int pref = DwmwcpRound;
        if (DwmSetWindowAttribute(form.Handle, DwmwaWindowCornerPreference, ref pref, sizeof(int)) == 0)
        {
            form.Region = null;
            return true;
        }

        using GraphicsPath path = CreateRoundedRectPath(new RectangleF(0, 0, form.Width, form.Height), radius);
        Region? old = form.Region;
        form.Region = new Region(path);
        old?.Dispose();
        return false;
    }

    /// <summary>
    /// Paints a card surface into <paramref name="bounds"/>. With DWM chrome the window corners and
    /// border come from DWM, so the whole rectangle is filled; otherwise a rounded fill with a
    /// single-pixel border is drawn.
    /// </summary>
    public static void DrawCardBackground(Graphics g, Rectangle bounds, bool hasDwmChrome, int radius)
    {
        using var fill = new SolidBrush(SurfaceCard);
        if (hasDwmChrome)
        {
            g.FillRectangle(fill, bounds);
            return;
        }

        g.SmoothingMode = SmoothingMode.AntiAlias;
        using GraphicsPath path = CreateRoundedRectPath(
            new RectangleF(bounds.X + 0.5f, bounds.Y + 0.5f, bounds.Width - 1.5f, bounds.Height - 1.5f), radius);
        using var border = new Pen(Color.FromArgb(34, 255, 255, 255), 1);
        g.FillPath(fill, path);
        g.DrawPath(border, path);
    }

    /// <summary>Draws a glowing status dot whose bounding square starts at (<paramref name="x"/>, <paramref name="y"/>).</summary>
    public static void DrawStatusDot(Graphics g, float x, float y, float diameter, Color color)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        DrawGlowingDot(g, x + diameter / 2, y + diameter / 2, diameter, color);
    }
}
