/*
 * Wraps another window system so its queries and window moves run unchanged while the results are
 * logged to the diagnostics recorder. Actions that can fail are logged as ok or failed and, on
 * failure, with the last Win32 error from the metadata provider. During an active session,
 * large-window scans also feed a sanitized windows snapshot, which is rebuilt only when the
 * recorder accepts the raw-list signature. Most pure queries and the taskbar calls pass straight
 * through unlogged.
 */
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;

namespace TvGameLauncher.Core.Services;

/// <summary>
/// Transparent decorator that records every IWindowSystem call into the diagnostics trace
/// before delegating to the inner OS-specific window system.
///
/// Plumbing-only: it does NOT change any decision the inner system makes.
/// </summary>
public sealed class TracingWindowSystem : IWindowSystem, IWindowMetadataProvider
{
    private readonly IWindowSystem _inner;
    private readonly DiagnosticsTraceRecorder _recorder;
    private readonly IWindowMetadataProvider? _metaProvider;

    public TracingWindowSystem(
        IWindowSystem inner,
        DiagnosticsTraceRecorder recorder,
        IWindowMetadataProvider? metaProvider = null)
    {
        _inner = inner;
        _recorder = recorder;
        // An explicit provider takes precedence; otherwise the inner system is used if it also
        // implements the metadata interface. With neither, metadata lookups return null and error
        // codes return 0.
        _metaProvider = metaProvider
            ?? inner as IWindowMetadataProvider;
    }

    public void EnableDpiAwareness() => _inner.EnableDpiAwareness();

    // IWindowMetadataProvider
    public WindowWin32Metadata? TryGetWindowMetadata(long handle)
        => _metaProvider?.TryGetWindowMetadata(handle);

    public int GetLastWin32Error()
        => _metaProvider?.GetLastWin32Error() ?? 0;

    public ScreenBounds GetPrimaryScreenBounds()
    {
        var bounds = _inner.GetPrimaryScreenBounds();
        // Bounds are stored on every call, with or without an active session.
        _recorder.UpdatePrimaryScreen(bounds);
        return bounds;
    }

    public IReadOnlyList<VisibleWindowInfo> GetLargeVisibleWindows(int minWidth, int minHeight)
    {
        var list = _inner.GetLargeVisibleWindows(minWidth, minHeight);
        // Without an active session nothing is captured and no extra scan happens.
        if (!_recorder.HasActiveSession) return list;

        // Auto-capture always uses a canonical (0,0) scan, regardless of the caller's thresholds,
        // so scans with custom thresholds don't produce redundant "windows_snapshot" entries.
        var baselineList = minWidth == 0 && minHeight == 0
            ? list
            : _inner.GetLargeVisibleWindows(0, 0);

        // The recorder checks the raw signature first, so sanitizing and the per-window queries
        // run only when it asks for a capture; callers still get their own thresholded list.
        string sig = ComputeRawSignature(baselineList);
        if (_recorder.ShouldCaptureWindowsSnapshot(0, 0, sig))
        {
            var sanitized = BuildSanitizedSnapshots(baselineList);
            _recorder.RecordWindowsSnapshot(0, 0, sig, sanitized);
        }
        return list;
    }

    /// <summary>Builds a change-detection signature from the raw (unsanitized) window list.</summary>
    private static string ComputeRawSignature(IReadOnlyList<VisibleWindowInfo> list)
    {
        // 48 characters per window is only a starting capacity; the builder grows past it as
        // needed.
        var sb = new System.Text.StringBuilder(list.Count * 48);
        for (int i = 0; i < list.Count; i++)
        {
            var w = list[i];
            // Example: handle 100, pid 42, process "game", 1920x1080, not minimized, title "Menu"
            // appends "100|42|game|1920x1080|0|Menu;". The raw title is included, so a title
            // change alone alters the signature; fields are not escaped.
            sb.Append(w.Handle).Append('|')
              .Append(w.Pid).Append('|')
              .Append(w.ProcessName).Append('|')
              .Append(w.Width).Append('x').Append(w.Height).Append('|')
              .Append(w.IsMinimized ? '1' : '0').Append('|')
              .Append(w.Title).Append(';');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Launcher-window lookups and the single-window checks below are passed through without
    /// logging.
    /// </summary>
    public IReadOnlyList<VisibleWindowInfo> GetLauncherWindows(IReadOnlyCollection<string> targetProcessNames)
        => _inner.GetLauncherWindows(targetProcessNames);

    public VisibleWindowInfo GetForegroundWindowInfo() => _inner.GetForegroundWindowInfo();

    public bool IsWindowAtLeast(long handle, int minWidth, int minHeight) =>
        _inner.IsWindowAtLeast(handle, minWidth, minHeight);

    public bool HasWindowCaption(long handle) => _inner.HasWindowCaption(handle);

    public bool IsCaptureProtected(long handle) => _inner.IsCaptureProtected(handle);

    public bool IsWindowOnPrimaryMonitor(long handle) => _inner.IsWindowOnPrimaryMonitor(handle);

    public bool IsFullscreenOnAnyMonitor(long handle) => _inner.IsFullscreenOnAnyMonitor(handle);

    public bool IsFixedSizeDialog(long handle) => _inner.IsFixedSizeDialog(handle);

    public void SendAltEnter(long handle)
    {
        _inner.SendAltEnter(handle);
        // SendAltEnter reports no result, so the entry always reads "sent" and carries no error
        // code.
        _recorder.RecordAction("send_alt_enter", handle, "sent");
    }

    public bool MakeBorderlessFullscreen(long handle)
    {
        var ok = _inner.MakeBorderlessFullscreen(handle);
        // The error code is fetched only on failure, straight after the inner call, and is null
        // when there is no metadata provider.
        _recorder.RecordAction("make_borderless_fullscreen", handle, ok ? "ok" : "failed",
            ok ? null : _metaProvider?.GetLastWin32Error());
        return ok;
    }

    public bool CenterWindowOnPrimaryMonitor(long handle)
    {
        var ok = _inner.CenterWindowOnPrimaryMonitor(handle);
        _recorder.RecordAction("center_on_primary", handle, ok ? "ok" : "failed",
            ok ? null : _metaProvider?.GetLastWin32Error());
        return ok;
    }

    public bool CenterWindowOnPrimaryMonitor(long handle, double widthFraction, double heightFraction)
    {
        var ok = _inner.CenterWindowOnPrimaryMonitor(handle, widthFraction, heightFraction);
        // Both centering overloads log under the same action name; the size fractions of this one
        // are not recorded.
        _recorder.RecordAction("center_on_primary", handle, ok ? "ok" : "failed",
            ok ? null : _metaProvider?.GetLastWin32Error());
        return ok;
    }

    public bool CenterWindowOnPhysicalMonitor(long handle)
    {
        var ok = _inner.CenterWindowOnPhysicalMonitor(handle);
        _recorder.RecordAction("center_on_physical", handle, ok ? "ok" : "failed",
            ok ? null : _metaProvider?.GetLastWin32Error());
        return ok;
    }

    public bool MoveWindowOffPrimaryMonitor(long handle)
    {
        var ok = _inner.MoveWindowOffPrimaryMonitor(handle);
        _recorder.RecordAction("move_off_primary", handle, ok ? "ok" : "failed",
            ok ? null : _metaProvider?.GetLastWin32Error());
        return ok;
    }

    public bool BringToForeground(long handle)
    {
        var ok = _inner.BringToForeground(handle);
        _recorder.RecordAction("bring_to_foreground", handle, ok ? "ok" : "failed",
            ok ? null : _metaProvider?.GetLastWin32Error());
        return ok;
    }

    public IReadOnlyList<string> MinimizeOtherWindowsOnPrimaryMonitor(
        long excludeHandle,
        int excludePid,
        IReadOnlySet<long>? onlyHandles = null,
        bool demoteToolWindows = false)
    {
        var minimized = _inner.MinimizeOtherWindowsOnPrimaryMonitor(
            excludeHandle, excludePid, onlyHandles, demoteToolWindows);
        // Only a non-empty result is logged, and only its count, not the returned strings.
        if (minimized.Count > 0)
            _recorder.RecordAction("minimize_others", excludeHandle,
                $"count={minimized.Count}");
        return minimized;
    }

    public bool PlaceBackdropBehind(long backdropHandle, long targetHandle)
    {
        var ok = _inner.PlaceBackdropBehind(backdropHandle, targetHandle);
        // The entry is keyed by the target window, not the backdrop handle.
        _recorder.RecordAction("place_backdrop_behind", targetHandle, ok ? "ok" : "failed",
            ok ? null : _metaProvider?.GetLastWin32Error());
        return ok;
    }

    /// <summary>
    /// Taskbar hide and show are not logged.
    /// </summary>
    public void HidePrimaryTaskbar() => _inner.HidePrimaryTaskbar();

    public void ShowPrimaryTaskbar() => _inner.ShowPrimaryTaskbar();

    private IReadOnlyList<TraceWindowSnapshot> BuildSanitizedSnapshots(IReadOnlyList<VisibleWindowInfo> list)
    {
        // The active game name is read once and used to sanitize every title in this pass.
        string? game = _recorder.ActiveGameName;
        var snapshots = new TraceWindowSnapshot[list.Count];
        for (int i = 0; i < list.Count; i++)
        {
            var w = list[i];
            string sanitizedTitle = DiagnosticsSanitizer.SanitizeWindowTitle(w.Title, w.ProcessName, game, null);
            // Each snapshot adds five inner queries and one metadata lookup per window on top of
            // the scan; Win32 is null when there is no metadata provider.
            snapshots[i] = new TraceWindowSnapshot(
                Handle: w.Handle,
                Pid: w.Pid,
                ProcessName: w.ProcessName,
                Title: sanitizedTitle,
                Width: w.Width,
                Height: w.Height,
                IsMinimized: w.IsMinimized,
                HasCaption: _inner.HasWindowCaption(w.Handle),
                IsCaptureProtected: _inner.IsCaptureProtected(w.Handle),
                IsOnPrimary: _inner.IsWindowOnPrimaryMonitor(w.Handle),
                IsFullscreenOnAny: _inner.IsFullscreenOnAnyMonitor(w.Handle),
                IsFixedSizeDialog: _inner.IsFixedSizeDialog(w.Handle),
                Win32: _metaProvider?.TryGetWindowMetadata(w.Handle));
        }
        return snapshots;
    }
}
