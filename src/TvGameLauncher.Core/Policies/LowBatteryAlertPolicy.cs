using TvGameLauncher.Core.Services;

namespace TvGameLauncher.Core.Policies;

/// <summary>
/// Pure low-battery detection for connected controllers: alert once after discharge crosses the
/// threshold, re-arm only after the pad charges back to a higher level (hysteresis).
/// </summary>
public sealed class LowBatteryAlertPolicy
{
    public const int LowThresholdPercent = 15;

    /// <summary>Battery level at or above this floor clears the alert latch for that controller.</summary>
    public const int ResetThresholdPercent = LowThresholdPercent + 10;

    private readonly HashSet<string> _alertedKeys = new(StringComparer.Ordinal);

    public void Reset()
    {
        _alertedKeys.Clear();
    }

    /// <summary>
    /// Returns controllers that should surface a "Low battery" prompt this poll.
    /// Keys are derived from ControllerId when present, otherwise Kind + player slot.
    /// </summary>
    public IReadOnlyList<GamepadControllerInfo> Evaluate(IReadOnlyList<GamepadControllerInfo> controllers)
    {
        if (controllers.Count == 0)
        {
            // An empty list clears every latch, so a controller that is still low alerts again
            // once it reappears.
            _alertedKeys.Clear();
            return Array.Empty<GamepadControllerInfo>();
        }

        var presentKeys = new HashSet<string>(StringComparer.Ordinal);
        var newAlerts = new List<GamepadControllerInfo>();

        for (var i = 0; i < controllers.Count; i++)
        {
            var ctrl = controllers[i];
            var key = ResolveKey(ctrl, i);
            // Two controllers that resolve to the same key share one latch, and the later one's
            // state wins.
            presentKeys.Add(key);

            // Charging or reaching 25% re-arms the alert; levels 16 to 24 leave the latch as it
            // is, which is the hysteresis gap.
            if (ctrl.IsCharging ||
                (ctrl.BatteryPercent is int level && level >= ResetThresholdPercent))
            {
                _alertedKeys.Remove(key);
                continue;
            }

            // HashSet.Add returns false when the key is already latched, so each discharge alerts
            // only once; a null level never alerts.
            if (ctrl.BatteryPercent is int pct && pct <= LowThresholdPercent && _alertedKeys.Add(key))
            {
                newAlerts.Add(ctrl);
            }
        }

        // Controllers missing from this poll lose their latch, so a reconnect at low battery
        // alerts again.
        _alertedKeys.RemoveWhere(k => !presentKeys.Contains(k));

        return newAlerts;
    }

    private static string ResolveKey(GamepadControllerInfo ctrl, int index)
    {
        if (!string.IsNullOrWhiteSpace(ctrl.Id))
        {
            return ctrl.Id!;
        }

        // Falls back to the list position when no player slot is set, so reordering the list can
        // change these keys.
        var slot = ctrl.PlayerIndex > 0 ? ctrl.PlayerIndex : index + 1;
        return $"{ctrl.Kind}:{slot}";
    }
}
