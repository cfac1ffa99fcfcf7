/*
 * Filters gamepad polls down to those that change a discrete input class and queues them in a
 * bounded first-in, first-out buffer. The classes are connection state, the button bits, the
 * quantized left-stick/D-pad direction, and whether the right stick is past its dead zone. Push
 * and Drain share the queue and last-snapshot state under one lock, so a polling thread can push
 * while another thread drains. Polls that change nothing discrete still update the last snapshot
 * but are not queued.
 */
using TvGameLauncher.Core.Services;

namespace TvGameLauncher.Core.Policies;

/// <summary>
/// Buffers gamepad snapshots when discrete inputs change (buttons, quantized direction, right-stick
/// POINTER activity) so brief taps between native polls are not lost. Heartbeat polls with identical
/// button/stick-class state are ignored to avoid flooding the bridge queue.
/// </summary>
public sealed class GamepadInputEdgeLatch
{
    private const float StickThreshold = 0.55f;
    private readonly int _maxBuffered;
    private readonly Queue<GamepadSnapshot> _queue;
    private bool _hasLast;
    private GamepadSnapshot _lastSnapshot;
    private readonly object _lock = new();

    public GamepadInputEdgeLatch(int maxBuffered = 64)
    {
        // Capacity is clamped to at least 4, so maxBuffered of 0 or -5 still gives a four-slot
        // queue.
        _maxBuffered = Math.Max(4, maxBuffered);
        _queue = new Queue<GamepadSnapshot>(_maxBuffered);
    }

    /// <summary>Enqueue a snapshot when it differs discretely from the last accepted snapshot.</summary>
    public bool Push(GamepadSnapshot snapshot)
    {
        lock (_lock)
        {
            // A rejected snapshot still replaces _lastSnapshot, so later polls are compared with
            // the latest poll rather than the last queued one.
            if (_hasLast && !HasDiscreteChange(in _lastSnapshot, in snapshot))
            {
                _lastSnapshot = snapshot;
                return false;
            }

            _hasLast = true;
            _lastSnapshot = snapshot;
            // When the buffer is full the oldest snapshot is dropped first, so the queue never
            // exceeds _maxBuffered and the newest edges are kept.
            if (_queue.Count >= _maxBuffered)
            {
                _queue.Dequeue();
            }

            _queue.Enqueue(snapshot);
            return true;
        }
    }

    /// <summary>Drain queued snapshots in order into <paramref name="destination"/> (cleared first).</summary>
    public int Drain(List<GamepadSnapshot> destination)
    {
        // The caller's list is cleared outside the lock; only the dequeue loop runs under it.
        destination.Clear();
        lock (_lock)
        {
            while (_queue.Count > 0)
            {
                destination.Add(_queue.Dequeue());
            }

            return destination.Count;
        }
    }

    private static bool HasDiscreteChange(in GamepadSnapshot prev, in GamepadSnapshot next)
    {
        if (prev.Connected != next.Connected)
        {
            return true;
        }

        if (prev.Buttons != next.Buttons)
        {
            return true;
        }

        if (QuantizeDirection(in prev) != QuantizeDirection(in next))
        {
            return true;
        }

        return IsRightStickActive(in prev) != IsRightStickActive(in next);
    }

    /// <summary>
    /// The right stick counts as active past 0.35 on either axis; a disconnected pad is never
    /// active, whatever its axes report.
    /// </summary>
    private static bool IsRightStickActive(in GamepadSnapshot pad) =>
        pad.Connected && (Math.Abs(pad.RightStickX) > 0.35f || Math.Abs(pad.RightStickY) > 0.35f);

    /// <summary>
    /// Returns 0 for no direction or a disconnected pad, and 1 to 4 for up, down, left and right.
    /// Up wins over down, down over left, and left over right, so LeftStickY 0.6 with LeftStickX
    /// 0.7 gives 1.
    /// </summary>
    private static int QuantizeDirection(in GamepadSnapshot pad)
    {
        if (!pad.Connected)
        {
            return 0;
        }

        bool up = pad.Buttons.HasFlag(GamepadButtons.DpadUp) || pad.LeftStickY >= StickThreshold;
        bool down = pad.Buttons.HasFlag(GamepadButtons.DpadDown) || pad.LeftStickY <= -StickThreshold;
        bool left = pad.Buttons.HasFlag(GamepadButtons.DpadLeft) || pad.LeftStickX <= -StickThreshold;
        bool right = pad.Buttons.HasFlag(GamepadButtons.DpadRight) || pad.LeftStickX >= StickThreshold;
        if (up)
        {
            return 1;
        }

        if (down)
        {
            return 2;
        }

        if (left)
        {
            return 3;
        }

        if (right)
        {
            return 4;
        }

        return 0;
    }
}
