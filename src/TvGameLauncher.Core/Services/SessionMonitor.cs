/*
 * Watches one launched game session by polling for its process, and calls back once when that
 * process exits naturally so the caller can clean up. WatchAsync waits an initial settle period,
 * then polls every PollInterval until MaxSessionDuration runs out. Each pass checks that the
 * caller's current session is still this one and tests liveness by PID or process name. It
 * late-binds or re-binds to processes that WindowClassifier finds under the install dir or game
 * name. Binding changes are written onto the session object and saved through the catalog
 * snapshot, and the reaper takes over for sessions that end while still unbound.
 */
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;

namespace TvGameLauncher.Core.Services;

/// <summary>Tracks the running game and triggers cleanup when it exits.</summary>
public sealed class SessionMonitor
{
    /// <summary>
    /// All waiting and deadlines go through _clock, and every bind or reset of the session is
    /// persisted through _catalog.
    /// </summary>
    private readonly IProcessSystem _processes;
    private readonly ICatalogRepository _catalog;
    private readonly IClock _clock;
    private readonly ILauncherLogger _log;

    /// <summary>
    /// Waited once before the first poll; cancellation during this wait goes straight to the reaper
    /// check instead of the loop.
    /// </summary>
    public TimeSpan InitialSettleDelay { get; set; } = TimeSpan.FromSeconds(6);
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromMilliseconds(150);
    public TimeSpan ExitSettleDelay { get; set; } = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Decides how an exit is handled: a process tracked at least this long triggers cleanup at
    /// once, a shorter-lived one gets ExitSettleDelay and a replacement scan. E.g. bound at 0s and
    /// gone at 4s means a scan; gone at 12s means immediate cleanup.
    /// </summary>
    public TimeSpan SkipReplacementScanAfter { get; set; } = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Measured from the end of the initial delay; when it passes, the loop ends and WatchAsync
    /// returns without calling the exit callback.
    /// </summary>
    public TimeSpan MaxSessionDuration { get; set; } = TimeSpan.FromHours(8);

    /// <summary>
    /// How long to keep watching a session after it has ended before its game process appeared,
    /// in case the underlying process spawns late. Set to <see cref="TimeSpan.Zero"/>
    /// to disable the late-spawn reaper.
    /// </summary>
    public TimeSpan AbandonedTtl { get; set; } = TimeSpan.FromSeconds(180);

    public SessionMonitor(
        IProcessSystem processes,
        ICatalogRepository catalog,
        IClock clock,
        ILauncherLogger log)
    {
        _processes = processes;
        _catalog = catalog;
        _clock = clock;
        _log = log;
    }

    /// <summary>
    /// A positive PID or a non-blank process name is enough to count as bound; the liveness check
    /// can use either.
    /// </summary>
    private static bool HasBoundProcess(ActiveSession session) =>
        session.Pid > 0 || !string.IsNullOrWhiteSpace(session.ProcessName);

    /// <param name="session">Session being watched.</param>
    /// <param name="getCurrentSession">Returns the daemon's current session (may be null).</param>
    /// <param name="onNaturalGameExitAsync">
    /// Called once when the session process exits naturally. Receives the session id and the
    /// "quit reason" (<c>game_exited</c>).
    /// </param>
    public async Task WatchAsync(
        ActiveSession session,
        Func<ActiveSession?> getCurrentSession,
        Func<string, string, Task> onNaturalGameExitAsync,
        CancellationToken ct)
    {
        // Late binding needs a non-desktop session with no bound process and an install dir or
        // game name to search by; the same flag later decides whether the reaper may run.
        var canLateBind = !HasBoundProcess(session) && !session.IsDesktop &&
                          (!string.IsNullOrWhiteSpace(session.InstallDir) ||
                           !string.IsNullOrWhiteSpace(session.GameName));
        _log.Log("watcher",
            $"Started monitor (session={session.SessionId}, pid={session.Pid}, proc={session.ProcessName}, dir={session.InstallDir})");

        try
        {
            await _clock.DelayAsync(InitialSettleDelay, ct);
        }
        catch (OperationCanceledException)
        {
            await MaybeRunAbandonedReaperAsync(session, canLateBind, getCurrentSession);
            return;
        }

        // boundAt is reset on every bind, so it measures how long the current process has been
        // tracked rather than the session's age.
        var boundAt = _clock.UtcNow;
        var deadline = boundAt + MaxSessionDuration;
        while (_clock.UtcNow < deadline)
        {
            var current = getCurrentSession();
            // Cancellation, a null current session or a different session id all end watching; the
            // reaper then decides whether to keep scanning for a late spawn.
            if (ct.IsCancellationRequested || current == null || current.SessionId != session.SessionId)
            {
                await MaybeRunAbandonedReaperAsync(session, canLateBind, getCurrentSession);
                return;
            }

            if (HasBoundProcess(session))
            {
                // PID is checked first, then any process with the same name, so a game that
                // reappears under a new PID with the same name still counts as alive.
                var alive = session.Pid > 0 && _processes.IsProcessAlive(session.Pid);
                if (!alive && !string.IsNullOrWhiteSpace(session.ProcessName))
                    alive = _processes.GetProcessesByName(session.ProcessName).Count > 0;

                if (!alive)
                {
                    // Early/bootstrap exits (e.g. PSO/shader compilation helpers that fire during
                    // LoadScreen) must NOT trigger cleanup. Instead, reset the session's bound
                    // process and switch into late-bind mode so we wait for the real game process
                    // (e.g. proton/wine64).
                    if (current.Phase is SessionPhase.Launching or SessionPhase.WaitingForProcess or SessionPhase.LoadScreen)
                    {
                        _log.Log("watcher",
                            $"Tracked early/bootstrap process '{session.ProcessName}' (PID {session.Pid}) exited while session {session.SessionId} is in phase {current.Phase}; resetting late-bind and waiting for main game process.");
                        // Clearing both PID and name makes HasBoundProcess false, so the next pass
                        // takes the late-bind branch; canLateBind is recomputed because it was
                        // false if the session started bound.
                        session.Pid = 0;
                        session.ProcessName = "";
                        canLateBind = !session.IsDesktop && (!string.IsNullOrWhiteSpace(session.InstallDir) ||
                                                             !string.IsNullOrWhiteSpace(session.GameName));
                        _catalog.SaveActiveSessionSnapshot(session);
                        // Continue the loop to late-bind to the next live process.
                    }
                    else
                    {
                        var aliveDuration = _clock.UtcNow - boundAt;
                        if (aliveDuration >= SkipReplacementScanAfter)
                        {
                            _log.Log("watcher",
                                $"Tracked game process exited after {aliveDuration.TotalSeconds:F1}s (session={session.SessionId}); triggering immediate cleanup.");
                            await onNaturalGameExitAsync(session.SessionId, "game_exited");
                            return;
                        }

                        _log.Log("watcher", "Tracked game process exited (session=" + session.SessionId + "); triggering cleanup.");
                        try
                        {
                            // The short settle delay lets the caller replace or end the session
                            // before the replacement scan runs.
                            await _clock.DelayAsync(ExitSettleDelay, ct);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }

                        // A session changed during the settle delay returns with neither the
                        // callback nor the reaper.
                        var again = getCurrentSession();
                        if (again == null || again.SessionId != session.SessionId)
                            return;

                        // Only the first match is taken; with no match the exit is reported as
                        // natural.
                        var replacement = WindowClassifier
                            .FindGameProcesses(_processes.GetAllProcesses(), session.InstallDir, session.GameName)
                            .FirstOrDefault();
                        if (replacement == null)
                        {
                            await onNaturalGameExitAsync(session.SessionId, "game_exited");
                            return;
                        }

                        // Resetting boundAt gives the replacement its own SkipReplacementScanAfter
                        // window.
                        session.Pid = replacement.Pid;
                        session.ProcessName = replacement.ProcessName;
                        boundAt = _clock.UtcNow;
                        _catalog.SaveActiveSessionSnapshot(session);
                        _log.Log("watcher",
                            $"Re-bound session {session.SessionId} to replacement process '{replacement.ProcessName}' (PID {replacement.Pid})");
                    }
                }
            }
            else if (canLateBind)
            {
                var found = WindowClassifier
                    .FindGameProcesses(_processes.GetAllProcesses(), session.InstallDir, session.GameName)
                    .FirstOrDefault();
                if (found != null)
                {
                    // The current session is read again after the scan, and binding happens only
                    // if it is still this session and still unbound.
                    var cur = getCurrentSession();
                    if (cur != null && cur.SessionId == session.SessionId && !HasBoundProcess(session))
                    {
                        session.Pid = found.Pid;
                        session.ProcessName = found.ProcessName;
                        boundAt = _clock.UtcNow;
                        _catalog.SaveActiveSessionSnapshot(session);
                        _log.Log("watcher",
                            $"Late-bound game process '{found.ProcessName}' (PID {found.Pid}) for session {session.SessionId}");
                    }
                }
            }

            try
            {
                await _clock.DelayAsync(PollInterval, ct);
            }
            catch (OperationCanceledException)
            {
                await MaybeRunAbandonedReaperAsync(session, canLateBind, getCurrentSession);
                return;
            }
        }

    }

    /// <summary>
    /// Keeps watching for a process matching the now-superseded session's install dir / game
    /// name for up to <see cref="AbandonedTtl"/>. Closes any matching process it finds.
    /// </summary>
    private async Task MaybeRunAbandonedReaperAsync(
        ActiveSession session,
        bool canLateBind,
        Func<ActiveSession?> getCurrentSession)
    {
        // The reaper runs only when late binding was possible, the session is still unbound and
        // AbandonedTtl is positive; otherwise the monitor just logs and exits.
        if (!canLateBind || HasBoundProcess(session) || AbandonedTtl <= TimeSpan.Zero)
        {
            _log.Log("watcher", "Session " + session.SessionId + " superseded or cleaned up; exiting monitor.");
            return;
        }

        // If the daemon has already moved on to a newer session for the same game, we are now
        // holding a stale reference. Bail out quietly to avoid double-killing what the newer
        // session is doing.
        var currentForReaper = getCurrentSession();
        if (currentForReaper != null &&
            string.Equals(currentForReaper.GameId, session.GameId, StringComparison.OrdinalIgnoreCase))
        {
            _log.Log("watcher",
                $"Session {session.SessionId} replaced by active session for same game ({session.GameId}); exiting.");
            return;
        }

        _log.Log("watcher",
            $"Session {session.SessionId} ended before game process appeared; watching up to {AbandonedTtl.TotalSeconds:F0}s for late-spawning process.");
        // The TTL is counted from this point, after the session ended, not from when watching
        // started.
        var reaperDeadline = _clock.UtcNow + AbandonedTtl;

        while (_clock.UtcNow < reaperDeadline)
        {
            var current = getCurrentSession();
            // Checked on every pass, so a re-launch of the same game (case-insensitive GameId)
            // stops the reaper at any time during the TTL.
            if (current != null && string.Equals(current.GameId, session.GameId, StringComparison.OrdinalIgnoreCase))
            {
                _log.Log("watcher", "Game " + session.GameId + " re-launched during abandoned TTL; stopping reaper.");
                return;
            }

            var found = WindowClassifier
                .FindGameProcesses(_processes.GetAllProcesses(), session.InstallDir, session.GameName)
                .ToList();
            if (found.Count > 0)
            {
                foreach (var proc in found)
                {
                    _log.Log("watcher",
                        $"Closing late-spawning process '{proc.ProcessName}' (PID {proc.Pid}) from abandoned session {session.SessionId}");
                    // Matches are closed one after another, each awaited before the next.
                    await _processes.CloseGracefullyOrKillAsync(proc.Pid, proc.ProcessName, 1500);
                }
                // Returns after the first scan that finds anything; processes spawning later are
                // not watched.
                return;
            }

            await _clock.DelayAsync(PollInterval);
        }

        _log.Log("watcher", "Abandoned-session TTL expired without late-spawning process for session " + session.SessionId + ".");
    }
}
