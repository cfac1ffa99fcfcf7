namespace TvGameLauncher.Core.Policies;

/// <summary>
/// Per-tick update returned by <see cref="GameFocusLossPolicy.Update"/>. Bundles every state
/// transition that may happen this tick so the caller can react atomically (toast UI flip, log,
/// scheduled restore) without re-reading the policy's internal fields.
/// </summary>
public readonly record struct GameFocusLossUpdate(
    bool ToastVisible,
    bool ToastVisibilityChanged,
    bool FocusJustLost,
    bool RestoreRequested);

/// <summary>
/// Tracks the TV client's focus on the target game window and decides when to surface a "return to game"
/// toast plus when to fire the Start-hold restore. Owns three independent timers (focus debounce, toast
/// on/off, Start-hold start/fire) so the caller only needs to feed it a steady stream of
/// (now, isGameFocused, padSnapshot) ticks.
///
/// The debounce on the focus-lost timer absorbs brief transient focus drops (notification toast,
/// alt-tab flicker) so the UI never flashes for genuine sub-second glimpses of other windows.
/// The Start-hold timer requires the user to actually keep Start held against the elapsed threshold —
/// switching controllers mid-hold resets cleanly because each new pads-presses-Start cycle starts a
/// fresh timer at <c>pad.Connected && pad.Buttons.Start</c> false-to-true transition.
/// </summary>
public sealed class GameFocusLossPolicy
{
    public TimeSpan FocusLossDebounce { get; }

    public TimeSpan StartHoldDuration { get; }

    private DateTime? _focusLostSinceUtc;
    private bool _toastVisible;
    private DateTime? _startPressedSinceUtc;
    private bool _startHoldFired;

    public GameFocusLossPolicy(
        TimeSpan? focusLossDebounce = null,
        TimeSpan? startHoldDuration = null)
    {
        FocusLossDebounce = focusLossDebounce ?? TimeSpan.FromMilliseconds(500);
        StartHoldDuration = startHoldDuration ?? TimeSpan.FromMilliseconds(800);
    }

    public GameFocusLossUpdate Update(DateTime nowUtc, bool isGameFocused, GamepadSnapshot pad)
    {
        if (isGameFocused)
        {
            // Focus is back — clear all timers, drop the toast, nothing else to do.
            _focusLostSinceUtc = null;
            _startPressedSinceUtc = null;
            _startHoldFired = false;
            var wasVisible = _toastVisible;
            _toastVisible = false;
            return new GameFocusLossUpdate(
                ToastVisible: false,
                ToastVisibilityChanged: wasVisible,
                FocusJustLost: false,
                RestoreRequested: false);
        }

        // Only set on the first unfocused tick; later ticks measure from that moment.
        _focusLostSinceUtc ??= nowUtc;

        var toastVisibilityChanged = false;
        var focusJustLost = false;
        // Toast appears once the loss has lasted the debounce, e.g. lost at 0 ms shows at the
        // first tick at or after 500 ms.
        if (!_toastVisible && nowUtc - _focusLostSinceUtc.Value >= FocusLossDebounce)
        {
            _toastVisible = true;
            toastVisibilityChanged = true;
            // FocusJustLost is true only on the tick the toast turns on, not on every unfocused
            // tick.
            focusJustLost = true;
        }

        var restoreRequested = false;
        // Start counts only while the toast shows, so a Start held before the toast starts timing
        // from the first tick it is visible.
        if (_toastVisible && pad.Connected && pad.Buttons.HasFlag(GamepadButtons.Start))
        {
            if (_startPressedSinceUtc is null)
            {
                _startPressedSinceUtc = nowUtc;
                _startHoldFired = false;
            }
            else if (!_startHoldFired && nowUtc - _startPressedSinceUtc.Value >= StartHoldDuration)
            {
                _startHoldFired = true;
                restoreRequested = true;
            }
        }
        else
        {
            _startPressedSinceUtc = null;
            _startHoldFired = false;
        }

        return new GameFocusLossUpdate(
            ToastVisible: _toastVisible,
            ToastVisibilityChanged: toastVisibilityChanged,
            FocusJustLost: focusJustLost,
            RestoreRequested: restoreRequested);
    }
}
