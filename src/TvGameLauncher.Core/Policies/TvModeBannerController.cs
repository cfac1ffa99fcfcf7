namespace TvGameLauncher.Core.Policies;

// TV Mode banner state: position, drag and session-lifetime dismissal.
// The banner is dismissed only by an explicit user action, and once dismissed
// it stays hidden for the rest of the session.
public sealed class TvModeBannerController
{
    public const int DefaultTopMargin = 24;
    public const int DismissButtonSize = 24;
    public const int DismissButtonMarginRight = 10;
    public const int DismissButtonMarginTop = 10;

    public bool IsDismissed { get; private set; }

    // Effective target visibility: false only while dismissed (session-lifetime).
    public bool ShouldBeVisible => !this.IsDismissed;

    // Whether the user dragged the banner since open.
    public bool HasCustomPosition { get; private set; }

    public BannerPoint Position { get; private set; }

    // Position the banner for a monitor working area: top-centre with the margin, or
    // the user-dragged ("custom") position clamped into the area.
    public BannerPoint ResolvePosition(BannerRect monitorWorkingArea, int bannerWidth, int bannerHeight)
    {
        if (!this.HasCustomPosition)
        {
            // Integer division centres the banner; for example Left 0, Width 1920, banner 600
            // gives X 660, and a banner wider than the area gives a negative offset that the clamp
            // corrects.
            var centredX = monitorWorkingArea.Left + (monitorWorkingArea.Width - bannerWidth) / 2;
            var topY = monitorWorkingArea.Top + DefaultTopMargin;
            this.Position = Clamp(centredX, topY, monitorWorkingArea, bannerWidth, bannerHeight);
        }
        else
        {
            // A custom position is re-clamped on every resolve, so a banner dragged on a larger
            // area is pulled back inside when the working area shrinks.
            this.Position = Clamp(this.Position.X, this.Position.Y, monitorWorkingArea, bannerWidth, bannerHeight);
        }

        return this.Position;
    }

    // Drag: banner follows the cursor from the captured drag origin, clamped to the monitor working area.
    public BannerPoint ApplyDrag(
        BannerPoint dragOriginBanner,
        BannerPoint dragOriginCursor,
        BannerPoint currentCursor,
        BannerRect monitorWorkingArea,
        int bannerWidth,
        int bannerHeight)
    {
        // The offset comes from the drag origin rather than the last position, so clamping at an
        // edge does not accumulate drift; the banner catches up as soon as the cursor returns.
        var x = dragOriginBanner.X + (currentCursor.X - dragOriginCursor.X);
        var y = dragOriginBanner.Y + (currentCursor.Y - dragOriginCursor.Y);
        this.Position = Clamp(x, y, monitorWorkingArea, bannerWidth, bannerHeight);
        // Once any drag happens, later resolves keep the dragged position instead of recentring.
        this.HasCustomPosition = true;
        return this.Position;
    }

    // Explicit close button — the only user-initiated close.
    public void DismissForSession()
    {
        // Nothing in this class clears the flag, so the banner stays hidden until a new controller
        // is created.
        this.IsDismissed = true;
    }

    // The in-banner close-button hit rect: top-right, inset by the button margins.
    public static BannerRect GetDismissButtonRect(int bannerWidth, int bannerHeight)
    {
        // Coordinates are relative to the banner, not the desktop; for a banner 400 wide the
        // button spans X 366 to 390 and Y 10 to 34.
        return new BannerRect(
            bannerWidth - DismissButtonMarginRight - DismissButtonSize,
            DismissButtonMarginTop,
            DismissButtonSize,
            DismissButtonSize);
    }

    public static bool IsPointInRect(BannerPoint point, BannerRect rect)
    {
        // Right and Bottom are exclusive, so a point on the far edge is outside and adjacent rects
        // never both contain a point.
        return point.X >= rect.Left
            && point.X < rect.Right
            && point.Y >= rect.Top
            && point.Y < rect.Bottom;
    }

    private static BannerPoint Clamp(int x, int y, BannerRect area, int width, int height)
    {
        var maxX = area.Right - width;
        var maxY = area.Bottom - height;
        // When the banner is wider than the area, maxX falls below Left and Math.Clamp would
        // throw, so the banner is pinned to the left edge instead; for example Left 0, Width 800,
        // banner 1000 gives maxX -200 and X 0.
        var clampedX = maxX < area.Left ? area.Left : Math.Clamp(x, area.Left, maxX);
        var clampedY = maxY < area.Top ? area.Top : Math.Clamp(y, area.Top, maxY);
        return new BannerPoint(clampedX, clampedY);
    }
}

// Virtual-desktop working rectangle.
public readonly record struct BannerRect(int Left, int Top, int Width, int Height)
{
    public int Right => Left + Width;

    public int Bottom => Top + Height;
}

// A point in virtual-desktop pixel space.
public readonly record struct BannerPoint(int X, int Y);
