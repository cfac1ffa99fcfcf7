/*
 * Watches gamepad snapshots and reports when a controller should wake the TV. It fires on a
 * connect edge from zero controllers, or on a long hold of the Guide button or a Start+Back chord.
 * Update must be called each tick. It keeps edge and hold state between calls, and it sends
 * nothing while disabled, while the session is not idle, while the TV has subscribers, or during a
 * cooldown after a trigger.
 */
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Policies;

/// <summary>
/// Decides when a gamepad should ask the TV to wake from the launcher session home (connect or long Guide hold).
/// </summary>
public sealed class ControllerTvPowerPolicy
{
    private bool _initialized;
    private int _prevConnectedCount;
    private bool _wasGuidePressed;
    private DateTime? _guidePressedSinceUtc;
    private bool _guideHoldFired;
    private DateTime? _lastTriggeredAtUtc;

    public ControllerTvPowerTrigger Update(
        DateTime nowUtc,
        int connectedCount,
        GamepadSnapshot pad,
        bool isSessionIdle,
        bool hasTvSubscribers,
        TvPowerShortcutConfig config)
    {
        // In chord mode HasFlag on the combined flags needs both Start and Back down, and the
        // result is then handled exactly like a Guide press.
        var chordMode = string.Equals(config.ShortcutMode, "start_select_hold", StringComparison.OrdinalIgnoreCase);
        var guidePressed = pad.Connected && (chordMode
            ? pad.Buttons.HasFlag(GamepadButtons.Start | GamepadButtons.Back)
            : pad.Buttons.HasFlag(GamepadButtons.Guide));

        // The first call only seeds the state and never triggers, so a controller that is already
        // connected or a button already held at startup does not wake the TV.
        if (!_initialized)
        {
            _initialized = true;
            _prevConnectedCount = connectedCount;
            _wasGuidePressed = guidePressed;
            _guidePressedSinceUtc = guidePressed ? nowUtc : null;
            return ControllerTvPowerTrigger.None;
        }

        // The connect count is still tracked here, so a controller that connects while blocked
        // does not count as a 0-to-1 edge once the conditions clear.
        if (!config.Enabled || !isSessionIdle || hasTvSubscribers)
        {
            _prevConnectedCount = connectedCount;
            _wasGuidePressed = guidePressed;
            _guidePressedSinceUtc = null;
            _guideHoldFired = false;
            return ControllerTvPowerTrigger.None;
        }

        // Out-of-range settings are clamped, so a configured 1 becomes 3 seconds and 500 becomes
        // 120.
        var cooldownSeconds = Math.Clamp(config.CooldownSeconds, 3, 120);
        if (_lastTriggeredAtUtc is { } last && nowUtc - last < TimeSpan.FromSeconds(cooldownSeconds))
        {
            _prevConnectedCount = connectedCount;
            _wasGuidePressed = guidePressed;
            // A hold that continues through the cooldown keeps its start time and fired flag, so
            // one long press cannot fire again as soon as the cooldown ends.
            if (!guidePressed)
            {
                _guidePressedSinceUtc = null;
                _guideHoldFired = false;
            }

            return ControllerTvPowerTrigger.None;
        }

        if (config.TriggerOnConnect && _prevConnectedCount == 0 && connectedCount > 0)
        {
            _prevConnectedCount = connectedCount;
            _wasGuidePressed = guidePressed;
            _guidePressedSinceUtc = guidePressed ? nowUtc : null;
            // If the button is already down when the connect fires, the hold is marked as fired so
            // the same press does not trigger a second wake.
            _guideHoldFired = guidePressed;
            _lastTriggeredAtUtc = nowUtc;
            return ControllerTvPowerTrigger.ControllerConnected;
        }

        var trigger = ControllerTvPowerTrigger.None;
        if (guidePressed)
        {
            // A new press edge, or a press with no start time after a reset, starts the hold timer
            // instead of counting it as held.
            if (!_wasGuidePressed || _guidePressedSinceUtc is null)
            {
                _guidePressedSinceUtc = nowUtc;
                _guideHoldFired = false;
            }
            else if (config.TriggerOnGuideHold && !_guideHoldFired)
            {
                // Example: GuideHoldMs 300 is clamped to 500, so the trigger comes on the first
                // tick at least 500 ms after the press began, and only once per hold.
                var holdMs = Math.Clamp(config.GuideHoldMs, 500, 5000);
                if ((nowUtc - _guidePressedSinceUtc.Value).TotalMilliseconds >= holdMs)
                {
                    _guideHoldFired = true;
                    _lastTriggeredAtUtc = nowUtc;
                    trigger = ControllerTvPowerTrigger.GuideButtonHeld;
                }
            }
        }
        else
        {
            _guidePressedSinceUtc = null;
            _guideHoldFired = false;
        }

        _prevConnectedCount = connectedCount;
        _wasGuidePressed = guidePressed;
        return trigger;
    }
}
