/*
 * Decides whether to push LED and color to a controller slot again. ShouldApply compares the
 * requested player index and color with the last values passed to MarkApplied and then checks
 * elapsed time. MarkApplied records those values and counts down a short burst of quick
 * re-applies. Callers are expected to call ShouldApply each tick and MarkApplied after a
 * successful apply.
 */
namespace TvGameLauncher.Core.Policies;

/// <summary>
/// Limits how often we re-apply LED + assigned colors to the same controller slot.
/// A short burst of faster retries follows a change or an explicit request;
/// steady-state refresh is a slow safety-net.
/// </summary>
public sealed class ControllerIdentityRefreshTracker
{
    public static readonly TimeSpan BurstInterval = TimeSpan.FromMilliseconds(950);
    public static readonly TimeSpan IdleRefreshInterval = TimeSpan.FromMilliseconds(2500);
    public const int BurstCount = 2;

    /// <summary>
    /// Starting at -1 means any non-negative index counts as a change, so the first ShouldApply
    /// returns true.
    /// </summary>
    private int _lastPlayerIndex = -1;
    private string? _lastColorHex;
    private DateTime? _lastAppliedAtUtc;
    private volatile int _burstRemaining;

    public bool HasPendingBurst => _burstRemaining > 0;

    public void RequestBurst()
    {
        _burstRemaining = BurstCount;
        // Clearing the timestamp makes the next ShouldApply return true straight away, whatever
        // the interval.
        _lastAppliedAtUtc = null;
    }

    public bool ShouldApply(DateTime nowUtc, int playerIndex, string? colorHex)
    {
        // Colors compare case-insensitively, so "#3b82f6" and "#3B82F6" count as the same value.
        if (playerIndex != _lastPlayerIndex ||
            !string.Equals(_lastColorHex, colorHex, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (_lastAppliedAtUtc is not { } last)
        {
            return true;
        }

        var elapsed = nowUtc - last;
        if (_burstRemaining > 0)
        {
            return elapsed >= BurstInterval;
        }

        return elapsed >= IdleRefreshInterval;
    }

    public void MarkApplied(DateTime nowUtc, int playerIndex, string? colorHex)
    {
        var changed = playerIndex != _lastPlayerIndex ||
            !string.Equals(_lastColorHex, colorHex, StringComparison.OrdinalIgnoreCase);

        _lastPlayerIndex = playerIndex;
        _lastColorHex = colorHex;
        _lastAppliedAtUtc = nowUtc;

        // A change restarts the burst. Example: a change applied at t=0 sets the counter to 2,
        // re-applies at 950 ms and 1900 ms bring it to 0, and after that the 2500 ms interval
        // applies.
        if (changed)
        {
            _burstRemaining = BurstCount;
            return;
        }

        if (_burstRemaining > 0)
        {
            _burstRemaining--;
        }
    }
}
