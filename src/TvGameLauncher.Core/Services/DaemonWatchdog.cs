using TvGameLauncher.Core.Abstractions;

namespace TvGameLauncher.Core.Services;

/// <summary>
/// Watchdog that detects when the daemon's UI thread has hung. When the UI thread cannot respond
/// to a posted hop within the configured window, the watchdog fires a callback so the daemon can run
/// emergency rescue.
///
/// The watchdog runs on its own background thread and uses the provided <see cref="Func{Action, Boolean}"/>
/// to attempt a no-op UI hop. The UI thread's responsiveness is tracked via a UTC heartbeat that is
/// updated on the UI thread itself, so the heartbeat only advances when the UI message loop is actually
/// running. If the heartbeat stops advancing for longer than the hang timeout, the watchdog
/// triggers the hang callback exactly once per watchdog instance.
/// </summary>
public sealed class DaemonWatchdog : IDisposable
{
    private readonly Func<Action, bool> _tryPostToUi;
    private readonly Action<string> _onHangDetected;
    private readonly ILauncherLogger _log;
    private readonly IClock _clock;
    private readonly TimeSpan _checkInterval;
    private readonly TimeSpan _hangTimeout;
    private readonly Func<bool> _isDebuggerAttached;
    private readonly ManualResetEventSlim _stopEvent = new(false);
    private Thread? _thread;
    private long _lastHeartbeatUtcTicks;
    private int _started;
    private int _triggered;
    private int _disposed;

    public DaemonWatchdog(
        Func<Action, bool> tryPostToUi,
        Action<string> onHangDetected,
        ILauncherLogger log,
        IClock clock,
        TimeSpan? checkInterval = null,
        TimeSpan? hangTimeout = null,
        Func<bool>? isDebuggerAttached = null)
    {
        _tryPostToUi = tryPostToUi ?? throw new ArgumentNullException(nameof(tryPostToUi));
        _onHangDetected = onHangDetected ?? throw new ArgumentNullException(nameof(onHangDetected));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _checkInterval = checkInterval ?? TimeSpan.FromSeconds(5);
        _hangTimeout = hangTimeout ?? TimeSpan.FromSeconds(25);
        _isDebuggerAttached = isDebuggerAttached ?? (() => false);
        // Seeding the heartbeat here means age is measured from construction if CheckOnce is
        // called without Start.
        _lastHeartbeatUtcTicks = _clock.UtcNow.Ticks;
    }

    public void Start()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        // Reset at start so time spent between construction and Start does not count toward the
        // hang timeout.
        Interlocked.Exchange(ref _lastHeartbeatUtcTicks, _clock.UtcNow.Ticks);
        _thread = new Thread(WatchLoop)
        {
            IsBackground = true,
            Name = "DaemonWatchdog"
        };
        _thread.Start();
    }

    /// <summary>
    /// Evaluates a single watchdog tick. Returns <c>true</c> when the watchdog triggered
    /// the hang callback or has been disposed (and will exit its loop). Returns <c>false</c>
    /// otherwise (heartbeat healthy or debugger attached).
    /// Exposed primarily so the timer loop shape can be unit-tested without spinning up
    /// the background thread.
    /// </summary>
    public bool CheckOnce() => EvaluateTick();

    private void WatchLoop()
    {
        try
        {
            // Waiting on the stop event instead of sleeping lets Dispose end the loop immediately
            // rather than after a full check interval.
            while (Volatile.Read(ref _disposed) == 0 && !_stopEvent.Wait(_checkInterval))
            {
                if (EvaluateTick())
                {
                    return;
                }
            }
        }
        catch (ObjectDisposedException)
        {
            // Stop event was disposed while we were waiting — swallow to keep process shape clean.
        }
    }

    private bool EvaluateTick()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return true;
        }

        // Breakpoints legitimately stall the UI thread, so we must not flag a hang while a
        // debugger is attached. Refresh the heartbeat so a breakpoint stall does not appear
        // as a hang once the debugger detaches.
        if (_isDebuggerAttached())
        {
            Interlocked.Exchange(ref _lastHeartbeatUtcTicks, _clock.UtcNow.Ticks);
            return false;
        }

        // Attempt a UI hop. If the UI thread is responsive, this updates the heartbeat.
        // If the UI thread is hung, the heartbeat will naturally go stale over time.
        try
        {
            // The post only queues the update; if the UI loop is stuck, the lambda never runs and
            // the heartbeat ages. A post that returns false is treated the same as a stall.
            _tryPostToUi(() => Interlocked.Exchange(ref _lastHeartbeatUtcTicks, _clock.UtcNow.Ticks));
        }
        catch
        {
            // Swallow any post failure — the heartbeat-age check below still drives the decision.
        }

        var heartbeatTicks = Interlocked.Read(ref _lastHeartbeatUtcTicks);
        var heartbeatUtc = new DateTime(heartbeatTicks, DateTimeKind.Utc);
        var age = _clock.UtcNow - heartbeatUtc;

        // The exchange on _triggered lets only the first qualifying tick fire the callback, even
        // if CheckOnce and the background loop race. With defaults (5 s interval, 25 s timeout) a
        // hang is reported roughly 25 to 30 seconds after the last heartbeat.
        if (age >= _hangTimeout &&
            Interlocked.Exchange(ref _triggered, 1) == 0)
        {
            try
            {
                _log.Log("fatal", $"Daemon UI thread unresponsive for {age.TotalSeconds:F1}s (timeout={_hangTimeout.TotalSeconds:F1}s) — triggering emergency rescue.");
            }
            catch
            {
                // Logging must not prevent the hang callback from firing.
            }

            // The callback runs on the watchdog thread, or on the caller's thread for CheckOnce,
            // not on the UI thread. Exceptions from it are not caught here.
            _onHangDetected($"ui_hang_{age.TotalSeconds:F0}s");
            return true;
        }

        return false;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _stopEvent.Set();
        var joined = true;
        // Joining from the watchdog thread itself, for example when the hang callback disposes the
        // watchdog, would wait on itself, so that case is skipped.
        if (_thread is { IsAlive: true } thread && !ReferenceEquals(Thread.CurrentThread, thread))
        {
            joined = thread.Join(TimeSpan.FromSeconds(1));
        }

        // If the thread did not exit within one second, the event is left undisposed so the
        // still-running loop does not touch a disposed handle; the catch in WatchLoop covers the
        // remaining race.
        if (joined)
        {
            _stopEvent.Dispose();
        }
    }
}
