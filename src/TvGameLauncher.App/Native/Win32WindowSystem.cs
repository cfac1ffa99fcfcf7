/*
 * Implements the launcher's window-system abstraction on top of user32, dwmapi and kernel32 calls.
 * It measures monitors and classifies windows: captioned, fixed-size dialog, fullscreen, hidden or
 * cloaked. It also enumerates candidate windows and moves, resizes, restyles, minimizes or focuses
 * them. Public methods take a handle as a long and turn it into an IntPtr, and most check it with
 * IsWindow before any other call. The enumerators share ReadVisibilityFlags and BuildWindowInfo so
 * their VisibleWindowInfo records agree. The only mutable instance state is the lock-guarded set
 * that deduplicates skipped-window log lines, and several placement steps sleep briefly so the
 * window manager settles before results are re-read.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.App.Native;

/// <summary>
/// Every method re-queries Win32 on each call, so results reflect the window state at that moment
/// rather than anything cached; the log dedup set is the only thing carried between calls.
/// </summary>
public sealed class Win32WindowSystem : IWindowSystem, IWindowMetadataProvider
{
    // Track which hidden/cloaked windows have already been announced at the `window` log
    // channel. `GetLargeVisibleWindows` runs on every window-wait poll; without this
    // dedup the log fills with one line per poll per hidden window.
    private readonly object _loggedSkippedLock = new();
    /// <summary>
    /// The key is the whole tuple, so one handle logs again whenever any of its iconic, cloaked or
    /// zero-alpha flags changes; a window first seen cloaked and later seen iconic produces two
    /// lines.
    /// </summary>
    private readonly HashSet<(long Handle, bool IsIconic, bool Cloaked, bool ZeroAlpha)> _loggedSkippedWindows = new();

    // Optional logger lets the wrapper announce window-skip decisions during
    // the window-wait phase; a null logger stays silent.
    public Win32WindowSystem(ILauncherLogger? log = null)
    {
        _log = log;
    }

    /// <summary>
    /// Only read in GetLargeVisibleWindows; when it is null the dedup set is never touched.
    /// </summary>
    private readonly ILauncherLogger? _log;


    // -------------------------------------------------- //
    // ------------------- Interface ------------------- //

    public void EnableDpiAwareness()
    {
        // Any exception from the P/Invoke, such as a missing entry point, is swallowed and leaves
        // the process at its current DPI awareness. Calling this before the geometry methods keeps
        // the rectangles they read free of DPI scaling.
        try { SetProcessDPIAware(); } catch { }
    }

    public ScreenBounds GetPrimaryScreenBounds()
    {
        // A null window with MONITOR_DEFAULTTOPRIMARY yields the primary monitor's handle.
        IntPtr hMon = MonitorFromWindow(IntPtr.Zero, MONITOR_DEFAULTTOPRIMARY);
        if (hMon != IntPtr.Zero)
        {
            MONITORINFO mi = new()
            {
                cbSize = Marshal.SizeOf<MONITORINFO>()
            };
            if (GetMonitorInfo(hMon, ref mi))
            {
                // rcMonitor is the full monitor rectangle, including any taskbar area. Width is
                // Right minus Left, so Left 0 and Right 1920 give a width of 1920.
                return new ScreenBounds(
                    mi.rcMonitor.Left,
                    mi.rcMonitor.Top,
                    mi.rcMonitor.Right - mi.rcMonitor.Left,
                    mi.rcMonitor.Bottom - mi.rcMonitor.Top);
            }
        }
        // Fixed fallback, used only when the monitor handle or its info cannot be obtained.
        return new ScreenBounds(0, 0, 2560, 1440);
    }

    /// <summary>
    /// Hidden, minimized or dead windows fail before any size is read. The test uses the outer
    /// window rectangle including its frame and is inclusive, so an 800x600 window passes for
    /// minimums of 800 and 600.
    /// </summary>
    public bool IsWindowAtLeast(long handle, int minWidth, int minHeight)
    {
        IntPtr hWnd = new(handle);
        if (hWnd == IntPtr.Zero || !IsWindow(hWnd) || !IsWindowVisible(hWnd) || IsIconic(hWnd))
        {
            return false;
        }
        if (!GetWindowRect(hWnd, out RECT rc))
        {
            return false;
        }
        return rc.Right - rc.Left >= minWidth && rc.Bottom - rc.Top >= minHeight;
    }

    public bool HasWindowCaption(long handle)
    {
        IntPtr hWnd = new(handle);
        if (hWnd == IntPtr.Zero || !IsWindow(hWnd))
        {
            return false;
        }
        // All bits of WS_CAPTION must be set; a window carrying only one half of that mask does
        // not count as captioned.
        int style = GetWindowLong(hWnd, GWL_STYLE);
        return (style & WS_CAPTION) == WS_CAPTION;
    }

    /// <summary>
    /// A failed affinity query returns false, so a window whose affinity cannot be read is reported
    /// as unprotected.
    /// </summary>
    public bool IsCaptureProtected(long handle)
    {
        IntPtr hWnd = new(handle);
        if (hWnd == IntPtr.Zero || !IsWindow(hWnd))
        {
            return false;
        }

        // GetWindowDisplayAffinity reports whether the window has opted into being
        // skipped by screen capture (WDA_EXCLUDEFROMCAPTURE / WDA_MONITOR).
        return GetWindowDisplayAffinity(hWnd, out uint affinity) && affinity != 0;
    }

    /// <summary>
    /// With MONITOR_DEFAULTTONULL, a window lying on no monitor returns false instead of being
    /// assigned to the nearest one. A window spanning monitors is judged by the monitor that holds
    /// most of its area.
    /// </summary>
    public bool IsWindowOnPrimaryMonitor(long handle)
    {
        IntPtr hWnd = new(handle);
        if (hWnd == IntPtr.Zero || !IsWindow(hWnd))
        {
            return false;
        }
        IntPtr hMon = MonitorFromWindow(hWnd, MONITOR_DEFAULTTONULL);
        if (hMon == IntPtr.Zero)
        {
            return false;
        }
        MONITORINFO mi = new()
        {
            cbSize = Marshal.SizeOf<MONITORINFO>()
        };
        return GetMonitorInfo(hMon, ref mi) && (mi.dwFlags & MONITORINFOF_PRIMARY) != 0;
    }

    public bool IsFullscreenOnAnyMonitor(long handle)
    {
        IntPtr hWnd = new(handle);
        if (hWnd == IntPtr.Zero || !IsWindow(hWnd) || !IsWindowVisible(hWnd) || IsIconic(hWnd))
        {
            return false;
        }

        // A window with a title bar is never "fullscreen" for our purposes. This guards the
        // Sunshine launch path against mistaking a normal windowed desktop app (e.g. Explorer)
        // — which already covers most of whichever monitor it sits on — for the stream client.
        if (HasWindowCaption(handle))
        {
            return false;
        }

        // The coverage test is made against the window's own monitor, so a borderless window
        // filling a secondary display also counts.
        IntPtr hMon = MonitorFromWindow(hWnd, MONITOR_DEFAULTTONULL);
        if (hMon == IntPtr.Zero)
        {
            return false;
        }
        MONITORINFO mi = new()
        {
            cbSize = Marshal.SizeOf<MONITORINFO>()
        };
        if (!GetMonitorInfo(hMon, ref mi))
        {
            return false;
        }
        if (!GetWindowRect(hWnd, out RECT rect))
        {
            return false;
        }

        // For a 1920x1080 monitor the thresholds are 1536 and 864 after truncation. A 1600x900
        // borderless window therefore qualifies and a 1280x720 one does not.
        int monitorWidth = mi.rcMonitor.Right - mi.rcMonitor.Left;
        int monitorHeight = mi.rcMonitor.Bottom - mi.rcMonitor.Top;
        int windowWidth = rect.Right - rect.Left;
        int windowHeight = rect.Bottom - rect.Top;

        // Geometry alone (≥640x480 and ≥80% coverage).
        bool geometryFits = monitorWidth >= 640 && monitorHeight >= 480
            && windowWidth >= (int)(monitorWidth * 0.8)
            && windowHeight >= (int)(monitorHeight * 0.8);

        return geometryFits;
    }

    public bool IsFixedSizeDialog(long handle)
    {
        IntPtr hWnd = new(handle);
        if (hWnd == IntPtr.Zero || !IsWindow(hWnd))
        {
            return false;
        }

        // #32770 is the standard Win32 dialog class, so anything we find with it here
        // is a modal popup (UAC prompt, AppHelp compat dialog, AppLocker block, etc.)
        // that would steal foreground focus for the entire poll lifeline. Filtered out
        // explicitly so callers don't have to remember to second-guess the geometry.
        const int dialogClassBufCapacity = 64;
        // 64 characters are enough for the comparison: a longer class name is truncated to 63
        // characters and still cannot equal the six-character "#32770".
        StringBuilder className = new(dialogClassBufCapacity);
        if (GetClassName(hWnd, className, className.Capacity) > 0
            && className.ToString() == "#32770")
        {
            return true;
        }

        // Styles are read as signed ints; every mask tested below is positive, so the sign does
        // not affect the results.
        int style = GetWindowLong(hWnd, GWL_STYLE);
        int exStyle = GetWindowLong(hWnd, GWL_EXSTYLE);

        // WS_CAPTION (= WS_BORDER | WS_DLGFRAME): has a title bar separate from
        // the body. Every modal popup (UAC, AppHelp, AppLocker, file replace)
        // has one; bare TopMost overlays (MSI Afterburner, RTSS, FPS counters)
        // and draw-your-own borderless windows skip it.
        bool hasCaption = (style & WS_CAPTION) == WS_CAPTION;

        // Resizing signals — a window the user can resize or maximize is not a
        // fixed-size modal popup.
        bool hasSizingBorder = (style & WS_THICKFRAME) != 0;
        // For example, WS_CAPTION with WS_SYSMENU and no sizing, maximize or minimize box returns
        // true even without WS_EX_DLGMODALFRAME. A caption plus a minimize box needs the dialog
        // frame to qualify.
        bool isMaximizable = (style & WS_MAXIMIZEBOX) != 0;
        bool isMinimizable = (style & WS_MINIMIZEBOX) != 0;

        // Windows' standard dialog double-border (WS_EX_DLGMODALFRAME).
        bool hasDlgFrame = (exStyle & WS_EX_DLGMODALFRAME) != 0;

        // A captioned window that can be neither resized nor maximized counts as a
        // fixed-size dialog when it carries the dialog frame or has no minimize box.
        return hasCaption && !hasSizingBorder && !isMaximizable && (hasDlgFrame || !isMinimizable);
    }

    /// <summary>
    /// keybd_event injects into the global input stream, so the keys reach whichever window holds
    /// focus at that moment. The focus attempt and 120 ms pause come first so the target is most
    /// likely the one receiving them; the result of BringToForeground is not used.
    /// </summary>
    public void SendAltEnter(long handle)
    {
        IntPtr hWnd = new(handle);
        if (hWnd == IntPtr.Zero || !IsWindow(hWnd))
        {
            return;
        }

        BringToForeground(handle);
        Thread.Sleep(120);

        // The sequence is Alt down, Enter down, a 40 ms hold, Enter up, Alt up, with the
        // extended-key flag on both Alt events.
        keybd_event(VK_MENU, 0, KEYEVENTF_EXTENDEDKEY, UIntPtr.Zero);
        keybd_event(VK_RETURN, 0, 0, UIntPtr.Zero);
        Thread.Sleep(40);
        keybd_event(VK_RETURN, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        keybd_event(VK_MENU, 0, KEYEVENTF_EXTENDEDKEY | KEYEVENTF_KEYUP, UIntPtr.Zero);
    }

    /// <summary>
    /// Always targets the primary monitor's rectangle from GetPrimaryScreenBounds, whichever
    /// monitor the window is on. Returns true once the resize is verified, whatever
    /// BringToForeground then reports.
    /// </summary>
    public bool MakeBorderlessFullscreen(long handle)
    {
        IntPtr hWnd = new(handle);
        if (hWnd == IntPtr.Zero || !IsWindow(hWnd))
        {
            return false;
        }

        ScreenBounds mon = GetPrimaryScreenBounds();
        // Monitors below 640x480 are refused before any style is changed, so nothing needs
        // restoring on this path.
        if (mon.Width < 640 || mon.Height < 480)
        {
            return false;
        }

        // Restoring first makes the style change and resize apply to the normal window state
        // rather than to a minimized or maximized placement; the 150 ms pause lets the restore
        // finish.
        if (IsIconic(hWnd) || IsZoomed(hWnd))
        {
            ShowWindow(hWnd, SW_RESTORE);
            Thread.Sleep(150);
        }

        // The original styles and rectangle are captured before anything changes so that
        // RestoreWindowStyleAndRect can undo them if placement or verification fails.
        int origStyle = GetWindowLong(hWnd, GWL_STYLE);
        int origExStyle = GetWindowLong(hWnd, GWL_EXSTYLE);
        bool hasOrigRect = GetWindowRect(hWnd, out RECT origRect);

        // Always strip the FULL title bar — caption + system menu + min/max +
        // frame — and the resize borders. This is what makes a windowed game read as
        // full screen.
        const int titleBarMask = WS_CAPTION | WS_THICKFRAME | WS_SYSMENU
            | WS_MINIMIZEBOX | WS_MAXIMIZEBOX;
        const int exStyleMask = WS_EX_DLGMODALFRAME | WS_EX_CLIENTEDGE | WS_EX_STATICEDGE;
        // Clearing with & ~mask leaves every other style bit, such as WS_VISIBLE, as it was.
        int borderlessStyle = origStyle & ~titleBarMask;
        int borderlessExStyle = origExStyle & ~exStyleMask;

        SetWindowLong(hWnd, GWL_STYLE, borderlessStyle);
        SetWindowLong(hWnd, GWL_EXSTYLE, borderlessExStyle);

        // SWP_FRAMECHANGED makes Windows recompute the non-client area so the stripped styles take
        // effect immediately. SWP_NOZORDER keeps the current stacking order during the move.
        const uint posFlags = SWP_NOZORDER | SWP_FRAMECHANGED | SWP_SHOWWINDOW;
        bool placed = SetWindowPos(
            hWnd,
            IntPtr.Zero,
            mon.Left,
            mon.Top,
            mon.Width,
            mon.Height,
            posFlags);

        if (!placed)
        {
            // A failed placement rolls back both styles and the rectangle before reporting false.
            RestoreWindowStyleAndRect(hWnd, origStyle, origExStyle, hasOrigRect, origRect);
            return false;
        }

        Thread.Sleep(150);
        // If the rectangle cannot be read after a successful move, the method returns false and
        // the borderless style stays applied.
        if (!GetWindowRect(hWnd, out RECT after))
        {
            return false;
        }

        // A window slightly smaller than the monitor is acceptable after the title-bar
        // strip. Reject only a clearly broken move and restore the original style instead.
        int afterWidth = after.Right - after.Left;
        int afterHeight = after.Bottom - after.Top;
        // On a 1920x1080 monitor the floor is 1689x950 after truncating 88%. A 1900x1060 result is
        // kept, while a 1280x720 result is rolled back.
        int minAcceptWidth = (int)(mon.Width * 0.88);
        int minAcceptHeight = (int)(mon.Height * 0.88);
        if (afterWidth < minAcceptWidth || afterHeight < minAcceptHeight)
        {
            RestoreWindowStyleAndRect(hWnd, origStyle, origExStyle, hasOrigRect, origRect);
            return false;
        }

        BringToForeground(handle);
        return true;
    }

    /// <summary>
    /// Puts back the saved style and extended style, then calls SetWindowPos with SWP_FRAMECHANGED
    /// so the restored frame is redrawn. With a saved rectangle, that rectangle is reapplied with
    /// width and height clamped to at least 1; otherwise only the frame is refreshed, with no move
    /// or resize.
    /// </summary>
    private static void RestoreWindowStyleAndRect(
        IntPtr hWnd,
        int origStyle,
        int origExStyle,
        bool hasOrigRect,
        RECT origRect)
    {
        SetWindowLong(hWnd, GWL_STYLE, origStyle);
        SetWindowLong(hWnd, GWL_EXSTYLE, origExStyle);
        if (hasOrigRect)
        {
            int w = Math.Max(1, origRect.Right - origRect.Left);
            int h = Math.Max(1, origRect.Bottom - origRect.Top);
            SetWindowPos(hWnd, IntPtr.Zero, origRect.Left, origRect.Top, w, h,
                SWP_NOACTIVATE | SWP_NOZORDER | SWP_FRAMECHANGED);
        }
        else
        {
            SetWindowPos(hWnd, IntPtr.Zero, 0, 0, 0, 0,
                SWP_NOACTIVATE | SWP_NOZORDER | SWP_FRAMECHANGED | SWP_NOSIZE | SWP_NOMOVE);
        }
    }

    public bool CenterWindowOnPrimaryMonitor(long handle)
    {
        return CenterWindowOnBounds(new IntPtr(handle), GetPrimaryScreenBounds());
    }

    /// <summary>
    /// The fractions are clamped to 0.1..1.0 in CenterWindowOnBounds, so 0.5 on a 1920-wide monitor
    /// gives a window 960 pixels wide.
    /// </summary>
    public bool CenterWindowOnPrimaryMonitor(long handle, double widthFraction, double heightFraction)
    {
        return CenterWindowOnBounds(
            new IntPtr(handle),
            GetPrimaryScreenBounds(),
            widthFraction,
            heightFraction);
    }

    /// <summary>
    /// GetPhysicalMonitorBounds yields the first non-primary monitor. With a single monitor it
    /// yields null, and the primary bounds are used instead.
    /// </summary>
    public bool CenterWindowOnPhysicalMonitor(long handle)
    {
        // EnumDisplayMonitors reports physical display rectangles; falls back to the
        // primary monitor when no other monitor is found.
        ScreenBounds? physicalBounds = GetPhysicalMonitorBounds();
        var mon = physicalBounds ?? GetPrimaryScreenBounds();

        return CenterWindowOnBounds(new IntPtr(handle), mon);
    }

    /// <summary>
    /// Tries to center the window on the first non-primary monitor and falls back to minimizing
    /// when there is none or centering fails. On that path the value returned is ShowWindow's,
    /// which is true when the window was visible before the call.
    /// </summary>
    public bool MoveWindowOffPrimaryMonitor(long handle)
    {
        IntPtr hWnd = new(handle);
        if (hWnd == IntPtr.Zero || !IsWindow(hWnd))
        {
            return false;
        }

        ScreenBounds? physicalBounds = GetPhysicalMonitorBounds();
        if (physicalBounds != null && CenterWindowOnBounds(hWnd, physicalBounds.Value))
        {
            return true;
        }

        return ShowWindow(hWnd, SW_MINIMIZE);
    }

    /// <summary>
    /// Enumeration stops at the first monitor without the primary flag, because the callback
    /// returns false there. Monitors whose info cannot be read, and the primary, are passed over by
    /// returning true. With several secondaries, the one found depends on the system's enumeration
    /// order.
    /// </summary>
    private ScreenBounds? GetPhysicalMonitorBounds()
    {
        ScreenBounds? found = null;

        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr hMon, IntPtr _, ref RECT _, IntPtr _) =>
        {
            MONITORINFO mi = new()
            {
                cbSize = Marshal.SizeOf<MONITORINFO>()
            };

            if (!GetMonitorInfo(hMon, ref mi))
            {
                return true;
            }

            if ((mi.dwFlags & MONITORINFOF_PRIMARY) != 0)
            {
                return true;
            }

            // EnumDisplayMonitors runs the callback synchronously, so the captured local is set
            // before the method returns it.
            found = new ScreenBounds(
                mi.rcMonitor.Left,
                mi.rcMonitor.Top,
                mi.rcMonitor.Right - mi.rcMonitor.Left,
                mi.rcMonitor.Bottom - mi.rcMonitor.Top);
            return false;
        }, IntPtr.Zero);

        return found;
    }

    /// <summary>
    /// Shared by the centering methods and MoveWindowOffPrimaryMonitor. It restores the window,
    /// sizes and centers it within mon, verifies the result, and makes at most one corrective
    /// placement if the window drifted.
    /// </summary>
    private static bool CenterWindowOnBounds(
        IntPtr hWnd,
        ScreenBounds mon,
        double? fixedWidthFraction = null,
        double? fixedHeightFraction = null)
    {
        // If the window is minimized or maximized, restore it first so SetWindowPos
        // is constrained by its NORMAL extent.
        if (hWnd == IntPtr.Zero || !IsWindow(hWnd))
        {
            return false;
        }

        // Rejects target areas below 640x480, the same floor used by the other geometry methods.
        if (mon.Width < 640 || mon.Height < 480)
        {
            return false;
        }

        if (IsIconic(hWnd) || IsZoomed(hWnd))
        {
            ShowWindow(hWnd, SW_RESTORE);
            Thread.Sleep(150);
        }

        if (!GetWindowRect(hWnd, out RECT rect))
        {
            return false;
        }

        int width = rect.Right - rect.Left;
        int height = rect.Bottom - rect.Top;
        // A zero or negative extent means the rectangle is unusable, so nothing is moved.
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        // Caps the window at ~88% width / ~78% height so it sits centered on the monitor
        // without looking like a maximized window. Explicit fractions override the caps.
        int targetWidth = fixedWidthFraction is { } widthFraction
            ? (int)Math.Round(mon.Width * Math.Clamp(widthFraction, 0.1, 1.0))
            : Math.Min(width, (int)(mon.Width * 0.88));
        int targetHeight = fixedHeightFraction is { } heightFraction
            ? (int)Math.Round(mon.Height * Math.Clamp(heightFraction, 0.1, 1.0))
            : Math.Min(height, (int)(mon.Height * 0.78));

        // Without fractions, a 2400x1400 window on a 1920x1080 monitor becomes 1689 by 842 (the
        // smaller of its size and the caps). It is placed at (1920-1689)/2 = 115 and (1080-842)/2
        // = 119, both relative to the monitor origin.
        int left = mon.Left + (mon.Width - targetWidth) / 2;
        int top = mon.Top + (mon.Height - targetHeight) / 2;

        uint flags = SWP_SHOWWINDOW;
        // When the target equals the current size, SWP_NOSIZE turns the call into a pure move. A
        // window already smaller than the caps keeps its size because Math.Min picks it.
        if (targetWidth == width && targetHeight == height)
        {
            flags |= SWP_NOSIZE;
        }

        // HWND_TOP raises the window to the top of the Z order as part of the same move.
        bool ok = SetWindowPos(hWnd, HWND_TOP, left, top, targetWidth, targetHeight, flags);

        // `ok == false` means SetWindowPos returned FALSE.
        if (!ok)
        {
            return false;
        }

        // Restore again if SetWindowPos leaked the window into a zoomed state.
        Thread.Sleep(60);
        if (IsZoomed(hWnd))
        {
            ShowWindow(hWnd, SW_RESTORE);
            Thread.Sleep(100);
        }

        // The check tolerates up to 24 pixels of size difference, so a target width of 1689
        // accepts 1665 to 1713. Only one corrective SetWindowPos is made and its result becomes
        // the return value. If the rectangle cannot be re-read, the first call's success stands.
        if (GetWindowRect(hWnd, out RECT check))
        {
            int cw = check.Right - check.Left;
            int ch = check.Bottom - check.Top;
            bool outOfBounds =
                check.Left < mon.Left || check.Top < mon.Top
                || check.Right > mon.Left + mon.Width
                || check.Bottom > mon.Top + mon.Height;
            bool sizeDrifted = Math.Abs(cw - targetWidth) > 24
                || Math.Abs(ch - targetHeight) > 24;
            if (outOfBounds || sizeDrifted)
            {
                ok = SetWindowPos(hWnd, HWND_TOP, left, top, targetWidth, targetHeight,
                    SWP_SHOWWINDOW);
            }
        }

        return ok;
    }

    /// <summary>
    /// Windows restricts SetForegroundWindow for processes that do not own the foreground. Each
    /// attempt therefore joins this thread's input queue to the foreground and target threads
    /// before calling BringWindowToTop and SetForegroundWindow. Up to three attempts run 120 ms
    /// apart, and success is judged by reading GetForegroundWindow, not by the API return values.
    /// </summary>
    public bool BringToForeground(long handle)
    {
        IntPtr hWnd = new(handle);
        if (hWnd == IntPtr.Zero || !IsWindow(hWnd))
        {
            return false;
        }

        // Short-circuit: if we're already the foreground window AND we aren't
        // minimized, the whole dance below is a no-op.
        if (!IsIconic(hWnd) && GetForegroundWindow() == hWnd)
        {
            return true;
        }

        for (int attempt = 0; attempt < 3; attempt++)
        {
            if (IsIconic(hWnd))
            {
                ShowWindow(hWnd, SW_RESTORE);
            }

            IntPtr fg = GetForegroundWindow();
            uint currentThread = GetCurrentThreadId();
            // With no foreground window the thread id is 0, and no attach to it is attempted.
            uint fgThread = fg != IntPtr.Zero ? GetWindowThreadProcessId(fg, out _) : 0;
            uint targetThread = GetWindowThreadProcessId(hWnd, out _);

            bool attachedFg = false;
            bool attachedTarget = false;

            try
            {
                if (fgThread != 0 && fgThread != currentThread)
                {
                    attachedFg = AttachThreadInput(currentThread, fgThread, true);
                }
                // The target thread is attached only when it differs from the foreground thread,
                // which is already attached.
                if (targetThread != 0 && targetThread != currentThread && targetThread != fgThread)
                {
                    attachedTarget = AttachThreadInput(currentThread, targetThread, true);
                }

                // On retries, a synthetic Alt press and release is sent first. Having received the
                // last input event is one of the conditions under which a process may set the
                // foreground window.
                if (attempt > 0)
                {
                    keybd_event(VK_MENU, 0, KEYEVENTF_EXTENDEDKEY, UIntPtr.Zero);
                    keybd_event(VK_MENU, 0, KEYEVENTF_EXTENDEDKEY | KEYEVENTF_KEYUP, UIntPtr.Zero);
                }

                BringWindowToTop(hWnd);
                SetForegroundWindow(hWnd);
            }
            catch
            {
                // best effort
            }
            finally
            {
                // Detaching runs in reverse order and only for attachments that succeeded, even
                // when an exception escaped the calls above, so no input queue stays joined after
                // an attempt.
                if (attachedTarget)
                {
                    try { AttachThreadInput(currentThread, targetThread, false); } catch { }
                }
                if (attachedFg)
                {
                    try { AttachThreadInput(currentThread, fgThread, false); } catch { }
                }
            }

            if (GetForegroundWindow() == hWnd)
            {
                return true;
            }

            Thread.Sleep(120);
        }

        // Final read after the last 120 ms wait; it catches a focus change that landed late.
        return GetForegroundWindow() == hWnd;
    }

    /// <summary>
    /// Walks every top-level window in EnumWindows order. Each window passing all the filters below
    /// is either minimized, or, when it is a tool or no-activate window admitted by
    /// demoteToolWindows, stripped of its topmost flag and sent to the bottom. Returns one readable
    /// line per affected window, giving its process and title.
    /// </summary>
    public IReadOnlyList<string> MinimizeOtherWindowsOnPrimaryMonitor(
        long excludeHandle,
        int excludePid,
        IReadOnlySet<long>? onlyHandles = null,
        bool demoteToolWindows = false)
    {
        List<string> minimized = [];
        IntPtr excludePtr = new IntPtr(excludeHandle);
        EnumWindows((hWnd, _) =>
        {
            // The excluded handle, hidden windows and already-minimized windows are left alone.
            if (hWnd == excludePtr || !IsWindowVisible(hWnd) || IsIconic(hWnd))
            {
                return true;
            }

            // onlyHandles restricts to a pre-staged candidate set; demoteToolWindows lets
            // topmost tool windows through (they aren't taskbar-listed but can hold focus,
            // so they are pushed to the bottom instead of minimized).
            if (onlyHandles != null && !onlyHandles.Contains(hWnd.ToInt64()))
            {
                return true;
            }
            int ex = GetWindowLong(hWnd, GWL_EXSTYLE);
            const int ghosts = WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW;
            // isGhost is true when either WS_EX_NOACTIVATE or WS_EX_TOOLWINDOW is set. Such
            // windows go on only when demoteToolWindows is on and they are also topmost.
            bool isGhost = (ex & ghosts) != 0;
            bool isTopmost = (ex & WS_EX_TOPMOST) != 0;
            if (isGhost && !(demoteToolWindows && isTopmost))
            {
                return true;
            }

            IntPtr m = MonitorFromWindow(hWnd, MONITOR_DEFAULTTONULL);
            if (m == IntPtr.Zero)
            {
                return true;
            }
            MONITORINFO mi = new()
            {
                cbSize = Marshal.SizeOf<MONITORINFO>()
            };
            // Only windows whose monitor is the primary one are touched; MONITOR_DEFAULTTONULL
            // already excluded windows that lie on no monitor.
            if (!GetMonitorInfo(m, ref mi) || (mi.dwFlags & MONITORINFOF_PRIMARY) == 0)
            {
                return true;
            }

            const int classBufCapacity = 128;
            StringBuilder cls = new(classBufCapacity);
            // The return length is ignored. On failure the builder stays empty, and the empty name
            // is not in SkipMinimizeClasses, so the window goes on to the later checks.
            GetClassName(hWnd, cls, cls.Capacity);
            if (SkipMinimizeClasses.Contains(cls.ToString()))
            {
                return true;
            }

            if (!GetWindowRect(hWnd, out RECT rect))
            {
                return true;
            }
            int width = rect.Right - rect.Left;
            int height = rect.Bottom - rect.Top;
            // Windows smaller than 200x150 are ignored.
            if (width < 200 || height < 150)
            {
                return true;
            }

            GetWindowThreadProcessId(hWnd, out uint windowPid);
            // An excludePid of zero or less turns off the process exclusion; the handle exclusion
            // still applies.
            if (windowPid == 0 || (excludePid > 0 && (int)windowPid == excludePid))
            {
                return true;
            }

            string? procName = TryGetProcessName((int)windowPid);
            // A process that has exited or cannot be opened yields null and is skipped, as are the
            // overlay, shell and launcher processes in SkipMinimizeProcs.
            if (procName == null || SkipMinimizeProcs.Contains(procName))
            {
                return true;
            }

            string title = GetTitle(hWnd);
            if (string.IsNullOrWhiteSpace(title))
            {
                return true;
            }

            // Topmost windows are first moved out of the topmost band with HWND_NOTOPMOST, without
            // being moved, sized or activated.
            if (isTopmost)
            {
                SetWindowPos(hWnd, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
            }

            if (isGhost)
            {
                SetWindowPos(hWnd, HWND_BOTTOM, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
                // The "demoted" suffix separates windows sent to the bottom from those that were
                // minimized.
                minimized.Add($"{procName} ('{title}', demoted)");
            }
            else
            {
                // ShowWindowAsync posts the minimize to the window's own thread, so an
                // unresponsive window cannot stall the enumeration. The window may still be
                // visible when this method returns.
                ShowWindowAsync(hWnd, SW_MINIMIZE);
                minimized.Add($"{procName} ('{title}')");
            }

            return true;
        }, IntPtr.Zero);

        return minimized;
    }

    /// <summary>
    /// Collects every visible top-level window of at least minWidth by minHeight whose process name
    /// resolves, leaving out minimized, cloaked and fully transparent layered windows. Positive
    /// minimums also make BuildWindowInfo fill the style and monitor fields; zero or negative
    /// minimums return lighter records.
    /// </summary>
    public IReadOnlyList<VisibleWindowInfo> GetLargeVisibleWindows(int minWidth, int minHeight)
    {
        List<VisibleWindowInfo> result = [];

        EnumWindows((hWnd, _) =>
        {
            if (!IsWindowVisible(hWnd))
            {
                return true;
            }

            if (!GetWindowRect(hWnd, out RECT rect))
            {
                return true;
            }

            int width = rect.Right - rect.Left;
            int height = rect.Bottom - rect.Top;
            // The inclusive size test on the outer rectangle runs before any process lookup, so
            // small windows cost no further calls.
            if (width < minWidth || height < minHeight)
            {
                return true;
            }

            GetWindowThreadProcessId(hWnd, out uint windowPid);
            if (windowPid == 0)
            {
                return true;
            }

            string? processName = TryGetProcessName((int)windowPid);
            if (processName == null)
            {
                return true;
            }

            // Filter out hidden / cloaked windows that IsWindowVisible() reports as visible:
            //  - iconic (minimized)  → shell-faded, not really present
            //  - DWMWA_CLOAKED       → UWP "in between viewports" (Xbox App preloads its
            //                          window off-screen and cloaks it to avoid a visible
            //                          transition on launch); also what DWM uses to hide
            //                          background windows on other Virtual Desktops
            //  - WS_EX_LAYERED + alpha=0 → transparent overlay window
            ReadVisibilityFlags(hWnd, out long exStyle, out bool isIconic, out bool cloaked, out byte? layeredAlpha);

            // layeredAlpha == 0 is false when the value is null. Only layered windows with
            // LWA_ALPHA and an alpha of exactly 0 count as transparent; an alpha of 1 stays
            // visible.
            bool looksHidden = isIconic || cloaked || (layeredAlpha == 0);
            if (looksHidden)
            {
                // Log-dedup: `GetLargeVisibleWindows` is called on every iteration
                // of the window-wait poll. Announce once per handle + state
                // combination, then stay silent until the state changes (which
                // would indicate a real transition worth logging).
                long handle = hWnd.ToInt64();
                if (_log is not null)
                {
                    bool alphaZero = layeredAlpha == 0;
                    // The dedup set is only consulted when a logger exists, so without one it
                    // stays empty.
                    if (RecordSkippedWindowLog(handle, isIconic, cloaked, alphaZero))
                    {
                        // "n/a" marks windows that are not layered or do not use an alpha value.
                        string alphaStr = layeredAlpha.HasValue ? layeredAlpha.Value.ToString() : "n/a";
                        _log.Log("window", $"Skipped invisible window ({processName} " +
                            $"HWND={handle} {width}x{height} title='{GetTitle(hWnd)}' " +
                            $"iconic={isIconic} cloaked={cloaked} alpha={alphaStr})");
                    }
                }
                return true;
            }

            result.Add(BuildWindowInfo(
                hWnd, (int)windowPid, processName, GetTitle(hWnd), width, height,
                isIconic, cloaked, layeredAlpha, exStyle,
                enrichWin32State: minWidth > 0 && minHeight > 0));
            return true;
        }, IntPtr.Zero);

        return result;
    }

    /// <summary>
    /// Constructs a <see cref="VisibleWindowInfo"/>. When <paramref name="enrichWin32State"/>
    /// is false (the <c>GetLauncherWindows</c> path, or an unbounded
    /// <c>GetLargeVisibleWindows</c> query), the five Win32-state fields — HasCaption,
    /// IsFixedSizeDialog, CaptureProtected, IsOnPrimaryMonitor, IsFullscreenOnAnyMonitor —
    /// stay null; CaptureProtected is left null in either case. The remaining signals
    /// (IsIconic, IsCloaked, LayeredAlpha) are already computed by the caller so they flow
    /// through regardless.
    /// </summary>
    private VisibleWindowInfo BuildWindowInfo(
        IntPtr hWnd,
        int pid,
        string procName,
        string title,
        int width,
        int height,
        bool isMinimized,
        bool cloaked,
        byte? layeredAlpha,
        long exStyle,
        bool enrichWin32State)
    {
        long handle = hWnd.ToInt64();

        if (!enrichWin32State)
        {
            return new VisibleWindowInfo(
                handle,
                pid,
                procName,
                title,
                width,
                height,
                isMinimized,
                cloaked,
                layeredAlpha,
                exStyle);
        }

        // Inline the IsFixedSizeDialog / IsWindowOnPrimaryMonitor / IsFullscreenOnAnyMonitor
        // checks rather than calling those public methods: their `IsWindow` /
        // `IsWindowVisible` / `IsIconic` guards have already been covered by the
        // enumerator, so re-running them would just be wasted syscalls.
        int style = GetWindowLong(hWnd, GWL_STYLE);
        bool hasCaption = (style & WS_CAPTION) == WS_CAPTION;
        bool hasSizingBorder = (style & WS_THICKFRAME) != 0;
        bool isMaximizable = (style & WS_MAXIMIZEBOX) != 0;
        bool isMinimizable = (style & WS_MINIMIZEBOX) != 0;
        bool hasDlgFrame = (exStyle & WS_EX_DLGMODALFRAME) != 0;
        // The same rule as IsFixedSizeDialog, except that exStyle comes from the caller's
        // ReadVisibilityFlags call instead of a fresh read.
        bool isFixedSizeDialog = hasCaption && !hasSizingBorder && !isMaximizable
                                 && (hasDlgFrame || !isMinimizable);
        // The #32770 class lookup runs for every window that the style test did not already flag:
        // as in IsFixedSizeDialog, a window of that class counts whatever its styles are.
        if (!isFixedSizeDialog)
        {
            const int dialogClassBufCapacity = 64;
            StringBuilder fallbackClass = new(dialogClassBufCapacity);
            if (GetClassName(hWnd, fallbackClass, fallbackClass.Capacity) > 0
                && fallbackClass.ToString() == "#32770")
            {
                isFixedSizeDialog = true;
            }
        }

        bool isOnPrimaryMonitor = false;
        bool isFullscreenOnAnyMonitor = false;
        // The monitor is looked up once and feeds both the primary flag and the fullscreen test.
        IntPtr hMon = MonitorFromWindow(hWnd, MONITOR_DEFAULTTONULL);
        if (hMon != IntPtr.Zero)
        {
            MONITORINFO mi = new()
            {
                cbSize = Marshal.SizeOf<MONITORINFO>()
            };
            if (GetMonitorInfo(hMon, ref mi))
            {
                isOnPrimaryMonitor = (mi.dwFlags & MONITORINFOF_PRIMARY) != 0;
                // Captioned or minimized windows stay non-fullscreen, matching
                // IsFullscreenOnAnyMonitor, which returns false for both. Width and height are the
                // outer size the caller already measured.
                if (!hasCaption && !isMinimized)
                {
                    int monitorWidth = mi.rcMonitor.Right - mi.rcMonitor.Left;
                    int monitorHeight = mi.rcMonitor.Bottom - mi.rcMonitor.Top;
                    // Mirror the 80%-coverage + 640x480 guard in IsFullscreenOnAnyMonitor.
                    isFullscreenOnAnyMonitor = monitorWidth >= 640 && monitorHeight >= 480
                        && width >= (int)(monitorWidth * 0.8)
                        && height >= (int)(monitorHeight * 0.8);
                }
            }
        }

        return new VisibleWindowInfo(
            handle,
            pid,
            procName,
            title,
            width,
            height,
            isMinimized,
            cloaked,
            layeredAlpha,
            exStyle,
            hasCaption,
            isFixedSizeDialog,
            null,
            isOnPrimaryMonitor,
            isFullscreenOnAnyMonitor);
    }

    /// <summary>
    /// Returns true only the first time we see this (handle, iconic, cloaked, zeroAlpha)
    /// combination. Subsequent enumerator hits for the same window state stay silent so
    /// the log stops being flooded with identical "Skipped invisible window" lines on
    /// every window-wait poll.
    /// </summary>
    private bool RecordSkippedWindowLog(long handle, bool isIconic, bool cloaked, bool zeroAlpha)
    {
        // HashSet<T> does not support concurrent writers, so every read, clear and add goes
        // through _loggedSkippedLock.
        lock (_loggedSkippedLock)
        {
            // Cheap bounded cache. If the set grows pathological we just clear it:
            // the next occurrence logs once more, which is fine.
            if (_loggedSkippedWindows.Count > 512)
            {
                // Clearing once the count exceeds 512 caps the set at 513 tuples; after a clear,
                // each hidden window logs one more line.
                _loggedSkippedWindows.Clear();
            }

            // HashSet.Add returns false for a tuple that is already present, which is what
            // suppresses the repeat log line.
            return _loggedSkippedWindows.Add((handle, isIconic, cloaked, zeroAlpha));
        }
    }

    /// <summary>
    /// Queries the bundled signals the enumerator uses to decide whether a window
    /// is a real, visible one. Extended-style flags, iconic state, DWM cloak, and
    /// the layered-window alpha. <paramref name="cloaked"/> is <c>false</c> when
    /// DWM rejects the attribute.
    /// </summary>
    private static void ReadVisibilityFlags(
        IntPtr hWnd,
        out long exStyle,
        out bool isIconic,
        out bool cloaked,
        out byte? layeredAlpha)
    {
        // Casting through uint before widening to long keeps the value non-negative, so a set top
        // bit is not sign-extended into the upper 32 bits.
        exStyle = (uint)GetWindowLong(hWnd, GWL_EXSTYLE);
        isIconic = IsIconic(hWnd);
        int cloakedRaw;
        // DwmGetWindowAttribute returns an HRESULT. Only S_OK (0) with a nonzero cloak value
        // counts as cloaked, so any failure reads as not cloaked.
        cloaked = DwmGetWindowAttribute(hWnd, DWMWA_CLOAKED, out cloakedRaw, sizeof(int)) == 0
            && cloakedRaw != 0;
        layeredAlpha = null;
        // Alpha is reported only for layered windows whose attributes include LWA_ALPHA;
        // colour-key-only layered windows, and any failed query, leave it null.
        if ((exStyle & WS_EX_LAYERED) != 0
            && GetLayeredWindowAttributes(hWnd, out _, out byte alpha, out uint flags)
            && (flags & LWA_ALPHA) != 0)
        {
            layeredAlpha = alpha;
        }
    }

    /// <summary>
    /// Lists visible, titled, non-tool windows owned by any of the named processes. Names are
    /// compared case-insensitively with Process.ProcessName, which has no ".exe" extension. Unlike
    /// GetLargeVisibleWindows, minimized and cloaked windows are kept with their flags recorded,
    /// and the records are not enriched.
    /// </summary>
    public IReadOnlyList<VisibleWindowInfo> GetLauncherWindows(IReadOnlyCollection<string> targetProcessNames)
    {
        List<VisibleWindowInfo> result = [];
        HashSet<string> targetSet = new(targetProcessNames, StringComparer.OrdinalIgnoreCase);

        EnumWindows((hWnd, _) =>
        {
            if (!IsWindowVisible(hWnd))
            {
                return true;
            }

            ReadVisibilityFlags(hWnd, out long exStyle, out bool isIconic, out bool cloaked, out byte? layeredAlpha);
            if ((exStyle & WS_EX_TOOLWINDOW) != 0)
            {
                return true;
            }

            GetWindowThreadProcessId(hWnd, out uint windowPid);
            if (windowPid == 0)
            {
                return true;
            }

            string? processName = TryGetProcessName((int)windowPid);
            if (processName == null || !targetSet.Contains(processName))
            {
                return true;
            }

            string title = GetTitle(hWnd);
            if (string.IsNullOrWhiteSpace(title))
            {
                return true;
            }

            // Size stays 0x0 when the rectangle cannot be read; such a window survives the next
            // check only if it is minimized.
            int width = 0;
            int height = 0;
            if (GetWindowRect(hWnd, out RECT rect))
            {
                width = rect.Right - rect.Left;
                height = rect.Bottom - rect.Top;
            }

            // Minimized windows are kept regardless of size; any other window must be
            // at least 320x240.
            if (!isIconic && (width < 320 || height < 240))
            {
                return true;
            }

            result.Add(BuildWindowInfo(
                hWnd, (int)windowPid, processName, title, width, height,
                isIconic, cloaked, layeredAlpha, exStyle,
                enrichWin32State: false));
            return true;
        }, IntPtr.Zero);

        return result;
    }

    /// <summary>
    /// Builds a lighter record for the current foreground window. The process name is empty when
    /// the pid is 0 or the process cannot be read, and the size is 0x0 if the rectangle read fails.
    /// Cloak, alpha and extended style are not queried and are fixed at false, null and 0.
    /// </summary>
    public VisibleWindowInfo? GetForegroundWindowInfo()
    {
        IntPtr fg = GetForegroundWindow();
        if (fg == IntPtr.Zero || !IsWindow(fg))
        {
            return null;
        }

        GetWindowThreadProcessId(fg, out uint pid);
        string procName = pid > 0 ? TryGetProcessName((int)pid) ?? "" : "";
        int width = 0, height = 0;
        if (GetWindowRect(fg, out RECT rect))
        {
            width = rect.Right - rect.Left;
            height = rect.Bottom - rect.Top;
        }

        return new VisibleWindowInfo(
            fg.ToInt64(),
            (int)pid,
            procName,
            GetTitle(fg),
            width,
            height,
            IsIconic(fg),
            IsCloaked: false,
            LayeredAlpha: null,
            ExStyle: 0);
    }

    /// <summary>
    /// Passing the target as hWndInsertAfter places the backdrop directly below the target in the Z
    /// order without moving, resizing or activating it. A hidden backdrop is refused.
    /// </summary>
    public bool PlaceBackdropBehind(long backdropHandle, long targetHandle)
    {
        IntPtr backdrop = new(backdropHandle);
        IntPtr target = new(targetHandle);
        if (backdrop == IntPtr.Zero || !IsWindow(backdrop) || !IsWindowVisible(backdrop)
            || target == IntPtr.Zero || !IsWindow(target))
        {
            return false;
        }

        return SetWindowPos(
            backdrop,
            target,
            0, 0, 0, 0,
            SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    /// <summary>
    /// Shell_TrayWnd is the primary taskbar's class; taskbars on other monitors are separate
    /// windows and are not affected. Errors are swallowed, and ShowPrimaryTaskbar reverses this
    /// call.
    /// </summary>
    public void HidePrimaryTaskbar()
    {
        try
        {
            IntPtr trayWnd = FindWindow("Shell_TrayWnd", null);
            if (trayWnd != IntPtr.Zero)
            {
                ShowWindow(trayWnd, SW_HIDE);
            }
        }
        catch { }
    }

    public void ShowPrimaryTaskbar()
    {
        try
        {
            IntPtr trayWnd = FindWindow("Shell_TrayWnd", null);
            if (trayWnd != IntPtr.Zero)
            {
                ShowWindow(trayWnd, SW_SHOW);
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns the raw style, extended style, class name, owner presence and visibility flags for
    /// one window. It returns null for an invalid handle or if any call throws. The class name is
    /// cut at 127 characters and is empty if GetClassName fails.
    /// </summary>
    public WindowWin32Metadata? TryGetWindowMetadata(long handle)
    {
        IntPtr hWnd = new(handle);
        if (hWnd == IntPtr.Zero || !IsWindow(hWnd))
        {
            return null;
        }

        try
        {
            uint style = (uint)GetWindowLong(hWnd, GWL_STYLE);
            ReadVisibilityFlags(hWnd, out long exStyle, out bool isIconic, out bool cloaked, out byte? layeredAlpha);

            const int classBufCapacity = 128;
            StringBuilder className = new StringBuilder(classBufCapacity);
            GetClassName(hWnd, className, className.Capacity);

            // GW_OWNER returns the owner window, which is distinct from the parent; HasOwner
            // records only whether one exists.
            nint owner = GetWindow(hWnd, GW_OWNER);
            return new WindowWin32Metadata(
                style,
                exStyle,
                className.ToString(),
                HasOwner: owner != IntPtr.Zero,
                IsIconic: isIconic,
                Cloaked: cloaked,
                LayeredAlpha: layeredAlpha);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the error saved by the most recent call, on this thread, to a P/Invoke declared with
    /// SetLastError = true: SetForegroundWindow, SetWindowPos, AttachThreadInput or SetWindowLong.
    /// Other calls do not update it, so read it right after the operation of interest.
    /// </summary>
    public int GetLastWin32Error()
    {
        return Marshal.GetLastWin32Error();
    }


    // -------------------------------------------------- //
    // ------------------ Win32 API ------------------- //

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsZoomed(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(
        IntPtr hWnd,
        IntPtr hWndInsertAfter,
        int X,
        int Y,
        int cx,
        int cy,
        uint uFlags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

    [DllImport("user32.dll")]
    private static extern bool GetLayeredWindowAttributes(IntPtr hwnd, out uint pcrKey, out byte pbAlpha, out uint pdwFlags);

    /// <summary>
    /// Declared with an int out parameter, so callers must pass sizeof(int) as cbAttribute and use
    /// it only for 4-byte attributes such as DWMWA_CLOAKED.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

    /// <summary>
    /// CharSet.Unicode marshals the StringBuilder as a wide-character buffer; nMaxCount is its
    /// capacity in characters, including the terminator.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

    /// <summary>
    /// These are the 32-bit GetWindowLong and SetWindowLong entry points; the style and
    /// extended-style values read and written here fit in 32 bits.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? lpClassName, string? lpWindowName);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    private static extern bool GetWindowDisplayAffinity(IntPtr hWnd, out uint dwAffinity);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(
        IntPtr hdc,
        IntPtr lprcClip,
        MonitorEnumProc lpfnEnum,
        IntPtr dwData);

    /// <summary>
    /// Returning false from either enumeration callback stops the enumeration early; returning true
    /// continues it.
    /// </summary>
    private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData);

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    /// <summary>
    /// Returns null when the process has exited or cannot be inspected. The Process object is
    /// disposed on every call, so repeated enumerations do not pile up process handles.
    /// </summary>
    private static string? TryGetProcessName(int pid)
    {
        try
        {
            using Process process = Process.GetProcessById(pid);
            return process.ProcessName;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Titles longer than 255 characters are truncated, and a failed read yields an empty string.
    /// </summary>
    private static string GetTitle(IntPtr hWnd)
    {
        StringBuilder title = new(256);
        GetWindowText(hWnd, title, title.Capacity);
        return title.ToString();
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

    private const uint MONITOR_DEFAULTTONULL = 0;
    private const uint MONITOR_DEFAULTTOPRIMARY = 1;
    private const uint MONITORINFOF_PRIMARY = 1;
    private const int SW_HIDE = 0;
    private const int SW_SHOW = 5;
    private const int SW_MINIMIZE = 6;
    private const int SW_RESTORE = 9;

    /// <summary>
    /// SetWindowPos insert-after markers: HWND_TOP is the null handle, HWND_BOTTOM is 1 and
    /// HWND_NOTOPMOST is -2.
    /// </summary>
    private static readonly IntPtr HWND_TOP = IntPtr.Zero;
    private static readonly IntPtr HWND_BOTTOM = new(1);
    private static readonly IntPtr HWND_NOTOPMOST = new(-2);
    /// <summary>
    /// Shell and system window classes that MinimizeOtherWindowsOnPrimaryMonitor always leaves
    /// untouched, matched case-insensitively against the class name.
    /// </summary>
    private static readonly HashSet<string> SkipMinimizeClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Progman",
        "WorkerW",
        "Shell_TrayWnd",
        "Shell_SecondaryTrayWnd",
        "NotifyIconOverflowWindow",
        "TopLevelWindowForOverflowXamlIsland",
        "Windows.UI.Core.CoreWindow",
        "ForegroundStaging",
        "MultitaskingViewFrame",
    };

    /// <summary>
    /// Process names, in ProcessName form without ".exe", that MinimizeOtherWindowsOnPrimaryMonitor
    /// never minimizes or demotes, matched case-insensitively.
    /// </summary>
    private static readonly HashSet<string> SkipMinimizeProcs = new(StringComparer.OrdinalIgnoreCase)
    {
        "NVIDIA Overlay",
        "NVIDIA Share",
        "nvcontainer",
        "NVDisplay.Container",
        "GameBar",
        "XboxGameBarWidgets",
        "RTSS",
        "RTSSHooksLoader64",
        "Sunshine",
        // Windows shell / global UX — not "other apps" from the user's perspective.
        "ShellExperienceHost",
        "StartMenuExperienceHost",
        "SearchHost",
        "TabTip",
        "TextInputHost",
        // The launcher itself.
        "TvGameLauncher"
    };

    private const int GWL_STYLE = -16;
    private const int GWL_EXSTYLE = -20;
    private const int WS_CAPTION = 0x00C00000;
    private const int WS_THICKFRAME = 0x00040000;
    private const int WS_MINIMIZEBOX = 0x00020000;
    private const int WS_MAXIMIZEBOX = 0x00010000;
    private const int WS_SYSMENU = 0x00080000;
    private const int WS_EX_DLGMODALFRAME = 0x00000001;
    private const int WS_EX_TOPMOST = 0x00000008;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_CLIENTEDGE = 0x00000200;
    private const int WS_EX_STATICEDGE = 0x00020000;
    private const int WS_EX_LAYERED = 0x00080000;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const uint LWA_ALPHA = 0x2;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_FRAMECHANGED = 0x0020;
    private const uint SWP_SHOWWINDOW = 0x0040;
    private const byte VK_RETURN = 0x0D;
    private const byte VK_MENU = 0x12;
    private const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const uint GW_OWNER = 4;
    private const int DWMWA_CLOAKED = 14;

    /// <summary>
    /// cbSize must be set to Marshal.SizeOf&lt;MONITORINFO&gt;() before GetMonitorInfo, and every
    /// caller here does so; no method here reads rcWork.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// Screen coordinates with exclusive Right and Bottom edges, so Right - Left is the width and
    /// Bottom - Top the height.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
