/*
 * Declares the window operations the launcher needs from the desktop, with every window identified
 * by a long handle so callers never hold native handle types. IWindowSystem covers finding
 * windows, testing their size, style and monitor, and moving, resizing, raising or minimizing
 * them, plus the primary taskbar. IWindowMetadataProvider is kept separate and only exposes raw
 * Win32 details and the last error code for the diagnostics trace.
 */
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Abstractions;

/// <summary>Top-level windows of the desktop: enumeration, geometry and presentation.</summary>
public interface IWindowSystem
{
    void EnableDpiAwareness();
    ScreenBounds GetPrimaryScreenBounds();
    IReadOnlyList<VisibleWindowInfo> GetLargeVisibleWindows(int minWidth, int minHeight);
    IReadOnlyList<VisibleWindowInfo> GetLauncherWindows(IReadOnlyCollection<string> targetProcessNames);
    VisibleWindowInfo? GetForegroundWindowInfo();
    bool IsWindowAtLeast(long handle, int minWidth, int minHeight);
    bool HasWindowCaption(long handle);
    bool IsCaptureProtected(long handle);
    bool IsWindowOnPrimaryMonitor(long handle);
    bool IsFullscreenOnAnyMonitor(long handle);
    bool IsFixedSizeDialog(long handle);
    void SendAltEnter(long handle);
    bool MakeBorderlessFullscreen(long handle);
    bool CenterWindowOnPrimaryMonitor(long handle);
    bool CenterWindowOnPrimaryMonitor(long handle, double widthFraction, double heightFraction);
    bool CenterWindowOnPhysicalMonitor(long handle);
    bool MoveWindowOffPrimaryMonitor(long handle);
    bool BringToForeground(long handle);

    /// <summary>Returns the titles of the windows it minimized.</summary>
    IReadOnlyList<string> MinimizeOtherWindowsOnPrimaryMonitor(
        long excludeHandle,
        int excludePid,
        IReadOnlySet<long>? onlyHandles = null,
        bool demoteToolWindows = false);

    bool PlaceBackdropBehind(long backdropHandle, long targetHandle);
    void HidePrimaryTaskbar();
    void ShowPrimaryTaskbar();
}

/// <summary>Raw Win32 details of a window, for the diagnostics trace.</summary>
public interface IWindowMetadataProvider
{
    /// <summary>
    /// The nullable result means callers must handle a handle for which no metadata comes back.
    /// </summary>
    WindowWin32Metadata? TryGetWindowMetadata(long handle);
    int GetLastWin32Error();
}
