using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;

namespace TvGameLauncher.Core.Services;

/// <summary>
/// Watches the foreground window while a launched game is the running session. When something
/// else keeps the focus past the <see cref="GameFocusLossPolicy"/> debounce, the TV banner turns
/// into a "return to game" toast (the Steam Big Picture hint when Big Picture took the focus), and
/// holding Start on the pad brings the game window back. The banner goes back to the game name once
/// the game has the focus again.
/// </summary>
public sealed class GameFocusMonitor
{
    /// <summary>Toast shown while another window holds the focus.</summary>
    public const string FocusLossToastMessage = "Gra w tle · Przytrzymaj Start, aby wrócić do gry";

    // Short enough for the 800 ms Start hold to fire on time.
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

    private readonly IWindowSystem _windows;
    private readonly IOverlaySystem _overlays;
    private readonly Action? _restoreNvidiaLpm;
    private readonly ILauncherLogger _log;
    private readonly Func<GamepadSnapshot?>? _readGamepad;
    private readonly Action? _onBigPictureDetected;

    public GameFocusMonitor(
        IWindowSystem windows,
        IOverlaySystem overlays,
        Action? restoreNvidiaLpm,
        ILauncherLogger log,
        Func<GamepadSnapshot?>? readGamepad,
        Action? onBigPictureDetected)
    {
        _windows = windows;
        _overlays = overlays;
        _restoreNvidiaLpm = restoreNvidiaLpm;
        _log = log;
        _readGamepad = readGamepad;
        _onBigPictureDetected = onBigPictureDetected;
    }

    /// <summary>
    /// Runs until <paramref name="ct"/> is cancelled or <paramref name="session"/> stops being the
    /// running current session. Failures are logged and end the watch; they never escape.
    /// </summary>
    public async Task WatchAsync(
        ActiveSession session,
        long gameWindowHandle,
        Func<ActiveSession?> getCurrentSession,
        CancellationToken ct)
    {
        var policy = new GameFocusLossPolicy();
        string? shownToast = null;
        var bigPictureReported = false;
        _log.Log("focus", $"Focus monitor started for '{session.GameName}' (HWND={gameWindowHandle})");

        try
        {
            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(PollInterval, ct); }
                catch (OperationCanceledException) { break; }

                if (!IsStillCurrent(session, getCurrentSession()))
                    break;

                // A handle adopted later (fast resume refocus) wins over the one we started with.
                var handle = session.GameWindowHandle != 0 ? session.GameWindowHandle : gameWindowHandle;
                var foreground = _windows.GetForegroundWindowInfo();
                var pad = _readGamepad?.Invoke() ?? GamepadSnapshot.Disconnected;
                var update = policy.Update(DateTime.UtcNow, IsGameFocused(foreground, handle, session), pad);

                if (update.ToastVisible)
                {
                    // The message is re-picked every tick, so Big Picture opening after the toast
                    // appeared still swaps in its hint.
                    var bigPictureToast = SteamBigPicturePolicy.GetFocusLossToastMessage(foreground);
                    var toast = bigPictureToast ?? FocusLossToastMessage;
                    if (update.FocusJustLost)
                        _log.Log("focus", $"Game lost focus to {foreground?.ProcessName ?? "?"} (title='{foreground?.Title}') — showing return toast");
                    if (bigPictureToast is not null && !bigPictureReported)
                    {
                        bigPictureReported = true;
                        _log.Log("focus", "Steam Big Picture took the focus from the game");
                        _onBigPictureDetected?.Invoke();
                    }
                    if (toast != shownToast)
                    {
                        _overlays.ShowTvBanner(toast);
                        shownToast = toast;
                    }
                }
                else if (update.ToastVisibilityChanged)
                {
                    _log.Log("focus", $"Game '{session.GameName}' has the focus again");
                    _overlays.ShowTvBanner(session.GameName);
                    shownToast = null;
                }

                if (update.RestoreRequested)
                {
                    _log.Log("focus", $"Start held — bringing '{session.GameName}' back to the foreground (HWND={handle})");
                    if (!_windows.BringToForeground(handle))
                        _log.Log("focus", $"WARN: Could not bring HWND={handle} to the foreground");
                    _restoreNvidiaLpm?.Invoke();
                }
            }
        }
        catch (Exception ex)
        {
            _log.Log("focus", $"WARN: Focus monitor for '{session.GameName}' failed: {ex.Message}");
            return;
        }

        _log.Log("focus", $"Focus monitor stopped for '{session.GameName}'");
    }

    /// <summary>The session must still be the current one and not be stopping.</summary>
    private static bool IsStillCurrent(ActiveSession session, ActiveSession? current) =>
        current is not null
        && current.SessionId == session.SessionId
        && session.Phase == SessionPhase.Running;

    /// <summary>
    /// The game counts as focused when its window, any other window of its process, or one of this
    /// launcher's own windows (guard, prompts) is in front. No foreground window at all (a desktop
    /// switch, the secure UAC desktop) is not treated as a loss either.
    /// </summary>
    private static bool IsGameFocused(VisibleWindowInfo? foreground, long gameWindowHandle, ActiveSession session)
    {
        if (foreground is null) return true;
        if (foreground.Handle == gameWindowHandle) return true;
        if (foreground.Pid == Environment.ProcessId) return true;
        if (session.Pid > 0 && foreground.Pid == session.Pid) return true;
        return !string.IsNullOrWhiteSpace(session.ProcessName)
            && string.Equals(foreground.ProcessName, session.ProcessName, StringComparison.OrdinalIgnoreCase);
    }
}
