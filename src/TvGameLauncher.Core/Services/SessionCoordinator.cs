/*
 * Runs one streamed session at a time, either a game or the desktop, from launch through teardown,
 * and turns launcher commands into those actions. The current session and the two
 * CancellationTokenSources (one for the launch, one for monitoring) are shared state guarded by
 * _stateLock. _launchSequence is raised on every new launch and every full stop, and launch steps
 * compare it with the value they claimed so a stale launch can bail out. A launch claims a
 * sequence number, cancels the previous launch and waits on _launchGate. It then registers the
 * session, switches the display, starts or resumes the process, watches for the window and marks
 * the session Running. A stop clears the session, closes processes and restores the display only
 * when no newer launch has started meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Services;

/// <summary>
/// The constructor subscribes to two overlay events, and only Dispose removes those handlers, so an
/// instance that is not disposed keeps receiving hotkey and backdrop-cancel callbacks.
/// </summary>
public sealed class SessionCoordinator : IDisposable
{
    /// <summary>
    /// Injected collaborators are stored as given, with no null checks. The helper services below
    /// are built from these same instances when the caller does not supply them.
    /// </summary>
    private readonly IWindowSystem _windows;
    private readonly IProcessSystem _processes;
    private readonly IDisplaySystem _display;
    private readonly IOverlaySystem _overlays;
    private readonly IHaNotifier _ha;
    private readonly ICatalogRepository _catalog;
    private readonly IClock _clock;
    private readonly ILauncherLogger _log;

    /// <summary>
    /// The same tracker instance is handed to LibrarySyncService when that service is built here,
    /// so sync progress and session phases are reported through one tracker.
    /// </summary>
    private readonly ConsoleStateTracker _stateTracker;
    private readonly GameLaunchStrategy _launchStrategy;
    private readonly WindowWatchCoordinator _windowWatcher;
    private readonly SessionMonitor _sessionMonitor;
    private readonly GameFocusMonitor _focusMonitor;
    private readonly LibrarySyncService _syncService;
    /// <summary>
    /// These three optional services may be null. Every use goes through ?. or an explicit null
    /// check, so leaving them out turns off sidecar waiting, stream closing or audio muting.
    /// </summary>
    private readonly IStreamingSidecarManager? _sidecarManager;
    private readonly IStreamingSessionCloser? _streamingSessionCloser;
    private readonly PcAudioMuteService? _audioMute;

    /// <summary>Shared console state tracker for status/wait polling.</summary>
    public ConsoleStateTracker StateTracker => _stateTracker;
    
    /// <summary>The library sync service for Playnite and Steam.</summary>
    public LibrarySyncService SyncService => _syncService;

    /// <summary>
    /// Guards _currentSession, _launchCts and _monitorCts. Code that must check the sequence and
    /// publish a session as one step does both inside this lock.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// Lets only one desktop or game launch run past registration at a time. Stops use _stopGate
    /// instead, so a full stop never waits for a blocked launch to release this gate.
    /// </summary>
    private readonly SemaphoreSlim _launchGate = new(1, 1);
    /// <summary>
    /// Lets only one StopSessionAsync run at a time. The switch-game stop inside a launch calls
    /// StopSessionCoreAsync directly and does not take this gate.
    /// </summary>
    private readonly SemaphoreSlim _stopGate = new(1, 1);

    /// <summary>
    /// Monotonically incremented whenever the current launch/session is cancelled or replaced.
    /// Lets an in-flight launch detect when it has been superseded mid-flight (e.g. the user
    /// pressed the stop hotkey while a launch was still tearing down its previous game) so it
    /// can avoid taking over after a new session was started by someone else.
    /// </summary>
    private long _launchSequence;

    /// <summary>
    /// Null when idle. A launch sets it when it registers. A stop clears it, and so does
    /// ClearOrphanedLaunchingSession when a launch rolls back before reaching Running.
    /// </summary>
    private ActiveSession? _currentSession;
    /// <summary>
    /// Owned by the launch that registered it. CancelInFlightLaunch and a full stop cancel it
    /// before disposing it, so a launch that copied its token still sees cancellation.
    /// </summary>
    private CancellationTokenSource? _launchCts;
    /// <summary>
    /// Cancels the session monitor, the focus monitor and the resumed-dialog watcher together.
    /// StartSessionMonitor replaces it, and desktop registration and every stop cancel it.
    /// </summary>
    private CancellationTokenSource? _monitorCts;
    private Task? _monitorTask;

    /// <summary>
    /// These two values are the settle delays SwitchToVddWithOptionalWaitAsync applies once the
    /// display switch has found its target: VddSettleDelay for game launches and
    /// DesktopVddSettleDelay for desktop launches.
    /// </summary>
    public TimeSpan VddSettleDelay { get; set; } = TimeSpan.FromMilliseconds(700);
    public TimeSpan DesktopVddSettleDelay { get; set; } = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// A zero or negative timeout turns off the polling wait. With the defaults of 10 s and 150 ms,
    /// and a clock that advances exactly by each delay, the loop makes at most 67 extra switch
    /// attempts.
    /// </summary>
    public TimeSpan SudoVdaWaitTimeout { get; set; } = TimeSpan.FromSeconds(10);
    public TimeSpan SudoVdaPollInterval { get; set; } = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Optional collaborators default to new instances built from the required ones.
    /// GameFocusMonitor is always created here, and it alone receives readGamepad and
    /// onBigPictureDetected. The event subscriptions come last so handlers cannot fire against
    /// unset fields.
    /// </summary>
    public SessionCoordinator(
        IWindowSystem windows,
        IProcessSystem processes,
        IDisplaySystem display,
        IOverlaySystem overlays,
        IHaNotifier ha,
        ICatalogRepository catalog,
        IClock clock,
        ILauncherLogger log,
        GameLaunchStrategy? launchStrategy = null,
        WindowWatchCoordinator? windowWatcher = null,
        SessionMonitor? sessionMonitor = null,
        LibrarySyncService? syncService = null,
        ConsoleStateTracker? stateTracker = null,
        IStreamingSidecarManager? sidecarManager = null,
        IStreamingSessionCloser? streamingSessionCloser = null,
        Func<TvGameLauncher.Core.Policies.GamepadSnapshot?>? readGamepad = null,
        Action? onBigPictureDetected = null,
        PcAudioMuteService? audioMute = null)
    {
        _windows = windows;
        _processes = processes;
        _display = display;
        _overlays = overlays;
        _ha = ha;
        _catalog = catalog;
        _clock = clock;
        _log = log;

        // This must be assigned before _syncService is built below, which receives _stateTracker.
        _stateTracker = stateTracker ?? new ConsoleStateTracker(clock);
        _sidecarManager = sidecarManager;
        _streamingSessionCloser = streamingSessionCloser;
        _audioMute = audioMute;
        
        _launchStrategy = launchStrategy ?? new GameLaunchStrategy(processes, clock, log);
        _windowWatcher = windowWatcher ?? new WindowWatchCoordinator(windows, processes, overlays, ha, clock, log);
        _sessionMonitor = sessionMonitor ?? new SessionMonitor(processes, catalog, clock, log);
        _focusMonitor = new GameFocusMonitor(windows, overlays, restoreNvidiaLpm: null, log, readGamepad, onBigPictureDetected);
        _syncService = syncService ?? new LibrarySyncService(processes, catalog, ha, clock, log, _stateTracker);

        // Both handlers start StopSessionAsync on the thread pool and return at once, so the
        // overlay's event thread never waits for teardown.
        _overlays.StopHotkeyPressed += OnStopHotkeyPressed;
        _overlays.BackdropCancelRequested += OnBackdropCancelRequested;
    }

    /// <summary>
    /// Only reading the reference is locked. Fields of the returned object, such as Phase, Pid and
    /// GameWindowHandle, are changed elsewhere without the lock, so callers see a live object
    /// rather than a copy.
    /// </summary>
    public ActiveSession? CurrentSession
    {
        get
        {
            lock (_stateLock)
            {
                return _currentSession;
            }
        }
    }

    /// <summary>
    /// Sub-100ms path for when Moonlight reconnects while a game is still running.
    /// Must NOT recreate the VDD: doing so would hide the game window (it lived on the
    /// old virtual display) and leave a stale SESSION BACKGROUND windowless overlay covering it.
    /// </summary>
    public bool TryFastResume(string targetId)
    {
        // The tracker decides whether targetId qualifies. A match with no registered session still
        // returns false.
        if (!_stateTracker.IsFastResumeMatch(targetId)) return false;
        var session = CurrentSession;
        if (session == null) return false;

        // A desktop session is accepted with no process check and no catalog update.
        if (!session.IsDesktop)
        {
            var proc = FindAliveProcess(session.Pid, session.ProcessName);
            // Rejects only when a PID was tracked and neither the PID nor the name finds a
            // process. With Pid 0 and no process found, the method still records the launch and
            // returns true, but focuses nothing.
            if (session.Pid > 0 && proc == null)
            {
                _log.Log("session", $"Fast Resume rejected for '{session.GameName}': tracked PID {session.Pid} is no longer alive");
                return false;
            }
            // Focusing needs a real main window. A process found by name whose handle is 0 is
            // resumed without a focus change.
            if (proc != null && proc.MainWindowHandle > 0)
            {
                var entry = _catalog.ResolveGame(session.GameId);
                _windowWatcher.FocusGameAndCleanPrimaryDisplay(proc.MainWindowHandle, proc.Pid, entry);
            }
            _catalog.RecordGameLaunched(session.GameId, _clock.UtcNow);
        }
        return true;
    }
    public async Task<CommandResult> ExecuteAsync(LauncherCommand command)
    {
        // Stop always does a full teardown that also closes the game. The two sync kinds differ
        // only in the boolean passed first. Exceptions from any handler reach the caller, and
        // unknown kinds return code 1.
        return command.Kind switch
        {
            CommandKind.Stop => await StopSessionAsync(closeGame: true, keepDisplay: false, reason: "moonlight_quit"),
            CommandKind.Desktop => await LaunchDesktopAsync(command.SkipVddSwitch, command.NoNotify, command.LaunchId),
            CommandKind.Sync => await _syncService.SyncAsync(false, command.NoNotify, CancellationToken.None),
            CommandKind.SyncClosePlaynite => await _syncService.SyncAsync(true, command.NoNotify, CancellationToken.None),
            CommandKind.SwitchDisplay => HandleSwitchDisplay(command),
            CommandKind.Status => HandleStatus(),
            CommandKind.LaunchGame => await LaunchGameAsync(command),
            _ => new CommandResult(1, "Empty or unknown command")
        };
    }

    private CommandResult HandleSwitchDisplay(LauncherCommand cmd)
    {
        // The sizes are cast from the command to uint, and the raw result string from the display
        // system becomes the reply message.
        string res = _display.SwitchPrimary(cmd.DisplayToVdd, (uint)cmd.DisplayWidth, 
                                          (uint)cmd.DisplayHeight, cmd.DryRun);
        // Any result beginning with ERR_ or NOT_FOUND yields exit code 1; every other result
        // yields 0.
        return new CommandResult(res.StartsWith("ERR_", StringComparison.OrdinalIgnoreCase) || 
                                res.StartsWith("NOT_FOUND", StringComparison.OrdinalIgnoreCase) ? 1 : 0, res);
    }

    private CommandResult HandleStatus()
    {
        var session = CurrentSession;
        // For a live session the reply reads like "phase=Running game=<id> name=<name> pid=1234",
        // with pid 0 when no process has been recorded.
        if (session == null) return new CommandResult(0, "phase=Idle");
        return new CommandResult(0, $"phase={session.Phase} game={session.GameId} name={session.GameName} pid={session.Pid}");
    }

    private async Task<CommandResult> LaunchDesktopAsync(bool skipVdd, bool noNotify, string? explicitLaunchId = null)
    {
        _log.Log("session", "Preparing clean Desktop stream (__desktop__)");
        // The sequence is claimed before the previous launch is cancelled, so that launch sees a
        // changed number at its next check. Example: a running launch holds 4, and this call makes
        // it 5.
        long mySeq = Interlocked.Increment(ref _launchSequence);
        CancelInFlightLaunch();
        // Waits until the previous launch, now cancelled, leaves its gated section.
        await _launchGate.WaitAsync();
        try
        {
            // Another launch or a full stop raised the sequence while this call waited. Example:
            // this call holds 5, the stop hotkey raises it to 6, and the launch returns code 0
            // without touching any state.
            if (Volatile.Read(ref _launchSequence) != mySeq)
            {
                _log.Log("session", "Desktop launch aborted after waiting on launch gate (superseded or stopped)");
                return new CommandResult(0, "Launch cancelled (superseded or stopped)");
            }
            // The CTS stays local until the locked check passes. Only then is it published to
            // _launchCts.
            var launchCts = new CancellationTokenSource();
            CancellationToken ct = launchCts.Token;
            string launchId = ResolveLaunchId(explicitLaunchId);

            var session = new ActiveSession
            {
                GameId = "__desktop__",
                GameName = "Pulpit PC",
                LaunchId = launchId,
                StartedAtUtc = _clock.UtcNow,
                Phase = SessionPhase.Launching
            };

            // Register session + guard in one lock scope so no legacy/parallel caller
            // can self-nullify mid-launch now that Desktop also has a cooperative gate.
            var superseded = false;
            lock (_stateLock)
            {
                if (Volatile.Read(ref _launchSequence) != mySeq) superseded = true;
                else
                {
                    _launchCts = launchCts;
                    // The desktop path never starts a session monitor, so any monitor left from an
                    // earlier game session is cancelled here rather than being left watching a
                    // session it no longer owns.
                    _monitorCts?.Cancel(); _monitorCts?.Dispose(); _monitorCts = null;
                    _currentSession = session;
                }
            }
            if (superseded)
            {
                // This CTS was never published, so nothing else will dispose it.
                launchCts.Dispose();
                _log.Log("session", "Desktop launch aborted before session registration (superseded or stopped)");
                return new CommandResult(0, "Launch cancelled (superseded or stopped)");
            }

            _catalog.SaveActiveSessionSnapshot(session);
            _stateTracker.Transition("preparing_game", "__desktop__", "Pulpit PC", launchId, 0);
            // Balanced by OnSessionEnded, either in ClearOrphanedLaunchingSession when rollback
            // clears this session or in a full stop.
            _audioMute?.OnSessionStarted();

            // Rollback steps run in reverse order of addition. This first step clears the session
            // and resets the tracker, so it runs last, after any display restore added later.
            var compensations = new List<Func<Task>>();
            compensations.Add(() => { ClearOrphanedLaunchingSession(session); _stateTracker.ResetToIdle(launchId); return Task.CompletedTask; });

            if (!skipVdd)
            {
                try
                {
                    string vddOut = await SwitchToVddWithOptionalWaitAsync("desktop", DesktopVddSettleDelay, ct);
                    // Only timeout and open-circuit results abort, with code 1. Other error
                    // results let the launch continue.
                    if (IsDisplayResilienceFailure(vddOut))
                    {
                        _log.Log("session", $"Desktop launch aborted: display subsystem unavailable ({vddOut})");
                        await RunCompensationsAsync(compensations);
                        return new CommandResult(1, "Display unavailable (" + vddOut + ")");
                    }
                    // NOT_FOUND means nothing was switched, so no display restore is queued. Any
                    // other result adds a restore step that rollback runs before the
                    // session-clearing step.
                    if (!vddOut.StartsWith("NOT_FOUND", StringComparison.OrdinalIgnoreCase))
                    {
                        compensations.Add(() => { _display.SwitchPrimary(false, 2560, 1440, false); return Task.CompletedTask; });
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the sidecar wait or the settle delay surfaces here as an
                    // exception. The partial launch is undone and code 0 is returned.
                    _log.Log("session", "Desktop launch cancelled during VDD settle");
                    await RunCompensationsAsync(compensations);
                    return new CommandResult(0, "Launch cancelled early");
                }
                catch (Exception)
                {
                    // Any other failure still undoes the registered session and display switch
                    // before the exception reaches the caller.
                    await RunCompensationsAsync(compensations);
                    throw;
                }
            }

            // Check cancellation before revealing the UI
            if (ct.IsCancellationRequested || IsSessionSuperseded(session.SessionId))
            {
                // IsSessionSuperseded is also true when a stop has cleared the session, so a stop
                // that arrived during the display switch rolls this launch back too.
                await RunCompensationsAsync(compensations);
                return new CommandResult(0, "Launch cancelled");
            }

            // Atomically mark Running and reveal UI together
            session.Phase = SessionPhase.Running;
            
            // From here on the session is Running, so the first rollback step could no longer
            // clear it. That is why the cancellation check above comes before this point.
            _overlays.HideLauncherBackdrop();
            _windows.ShowPrimaryTaskbar();
            
            _catalog.SaveActiveSessionSnapshot(session);
            _stateTracker.Transition("ready", "__desktop__", "Pulpit PC", launchId, 0);

            // Banner and event are skipped when the display switch was skipped, as well as when
            // notifications are off.
            if (!noNotify && !skipVdd)
            {
                _overlays.ShowTvBanner("Pulpit PC");
                await _ha.SendEventAsync(new Dictionary<string, object?>
                {
                    ["event"] = "game_ready",
                    ["game"] = "__desktop__",
                    ["reason"] = "desktop"
                }, launchId, ct);
            }

            return new CommandResult(0, "Desktop ready");
        }
        finally
        {
            // Runs on every exit path, including rethrown exceptions, so the next queued launch
            // can proceed.
            _launchGate.Release();
        }
    }

    /// <summary>
    /// Applies the CCD switch to make the launcher display primary. When the SudoVDA sidecar is still
    /// initializing, retries for a bounded window until the virtual display appears, then applies a
    /// short settle delay for driver path / capture alignment.
    /// </summary>
    private async Task<string> SwitchToVddWithOptionalWaitAsync(string contextLabel, TimeSpan settleDelay, CancellationToken ct)
    {
        // The target size comes from the catalog and is used again unchanged for every retry and
        // for the re-assert.
        var res = _catalog.GetTargetVddResolution();
        string vddOut = _display.SwitchPrimary(true, (uint)res.Width, (uint)res.Height, false);
        // The prefix only labels log lines and does not affect behaviour.
        string prefix = string.Equals(contextLabel, "desktop", StringComparison.OrdinalIgnoreCase)
            ? $"CCD VDD switch (desktop {res.Width}x{res.Height})"
            : $"CCD VDD switch ({res.Width}x{res.Height})";

        // Resilience failures return at once with no wait or settle. Callers treat them as a
        // reason to abort.
        if (IsDisplayResilienceFailure(vddOut))
        {
            _log.Log("session", prefix + ": " + vddOut);
            return vddOut;
        }

        // Polling happens only when the display was not found, the sidecar asks callers to wait,
        // and the timeout is positive. Otherwise the first result stands.
        bool virtualDisplayNotReady = vddOut.StartsWith("NOT_FOUND", StringComparison.OrdinalIgnoreCase);
        bool waitForSudoVda = _sidecarManager?.ShouldWaitForDynamicVirtualDisplay() == true;
        if (virtualDisplayNotReady && waitForSudoVda && SudoVdaWaitTimeout > TimeSpan.Zero)
        {
            var waitStart = _clock.UtcNow;
            var deadline = waitStart + SudoVdaWaitTimeout;
            _log.Log("session", $"{prefix}: SudoVDA not yet active — waiting up to {SudoVdaWaitTimeout.TotalSeconds:0.#}s for Moonlight stream display...");
            // Each pass checks the token, waits one poll interval through the token and retries
            // the switch, so cancelling the launch throws OperationCanceledException out to the
            // caller.
            while (virtualDisplayNotReady && _clock.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();
                await _clock.DelayAsync(SudoVdaPollInterval, ct);
                vddOut = _display.SwitchPrimary(true, (uint)res.Width, (uint)res.Height, false);
                if (IsDisplayResilienceFailure(vddOut))
                {
                    _log.Log("session", prefix + ": " + vddOut);
                    return vddOut;
                }

                virtualDisplayNotReady = vddOut.StartsWith("NOT_FOUND", StringComparison.OrdinalIgnoreCase);
            }

            // Clamped at 0 so a clock that reads earlier than waitStart still logs a non-negative
            // wait.
            long waitedMs = (long)Math.Max(0, (_clock.UtcNow - waitStart).TotalMilliseconds);
            _log.Log("session", $"{prefix} (after {waitedMs}ms wait): {vddOut}");
        }
        else
        {
            _log.Log("session", prefix + ": " + vddOut);
        }

        // The settle delay runs only once the display was found. If the wait times out still at
        // NOT_FOUND, the method returns NOT_FOUND with no delay.
        if (!virtualDisplayNotReady)
        {
            await _clock.DelayAsync(settleDelay, ct);
            // Re-asserts only when the sidecar wait applies. Apart from resilience failures, the
            // re-assert result is logged but never returned: the caller still receives the earlier
            // vddOut.
            if (waitForSudoVda)
            {
                string reassert = _display.SwitchPrimary(true, (uint)res.Width, (uint)res.Height, false);
                if (IsDisplayResilienceFailure(reassert))
                {
                    _log.Log("session", prefix + " (post-settle re-assert): " + reassert);
                    return reassert;
                }

                // OK_ALREADY_PRIMARY means the re-assert changed nothing. Any other result except
                // NOT_FOUND also adds a fixed 800 ms delay before returning.
                if (!reassert.StartsWith("OK_ALREADY_PRIMARY", StringComparison.OrdinalIgnoreCase))
                {
                    _log.Log("session", prefix + " (post-settle re-assert): " + reassert);
                    if (!reassert.StartsWith("NOT_FOUND", StringComparison.OrdinalIgnoreCase))
                    {
                        // Give SudoVDA display pipeline time to initialize before launching the game.
                        await _clock.DelayAsync(TimeSpan.FromMilliseconds(800), ct);
                    }
                }
            }
        }

        return vddOut;
    }

    /// <summary>
    /// Matches only the ERR_TIMEOUT and ERR_CIRCUIT_OPEN prefixes. HandleSwitchDisplay, by
    /// contrast, counts every ERR_ result as a failure.
    /// </summary>
    private static bool IsDisplayResilienceFailure(string result)
    {
        return result.StartsWith("ERR_TIMEOUT", StringComparison.OrdinalIgnoreCase)
            || result.StartsWith("ERR_CIRCUIT_OPEN", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs from the last entry to the first. Example: [clearSession, restoreDisplay] runs
    /// restoreDisplay and then clearSession. A step that throws is logged and the loop moves on, so
    /// later steps still run.
    /// </summary>
    private async Task RunCompensationsAsync(List<Func<Task>> compensations)
    {
        for (int i = compensations.Count - 1; i >= 0; i--)
        {
            try
            {
                await compensations[i]();
            }
            catch (Exception ex)
            {
                _log.Log("session", "WARN: Launch rollback step failed: " + ex.Message);
            }
        }
    }

    /// <summary>True when a newer launch/session has been registered since the caller started.</summary>
    private bool IsSessionSuperseded(string sessionId)
    {
        // A null session counts as superseded, so a stop that cleared the session also ends the
        // caller's work.
        var current = CurrentSession;
        return current == null || current.SessionId != sessionId;
    }

    /// <summary>
    /// Unlike IsSessionSuperseded, this is false when no session exists. It is true only when a
    /// different session has taken the slot, not after a plain stop.
    /// </summary>
    private bool IsNewSessionStarted(string sessionId)
    {
        var current = CurrentSession;
        return current != null && current.SessionId != sessionId;
    }

    /// <summary>
    /// Tries the explicit id first (trimmed), then the catalog's current id, then a freshly
    /// generated one. Whitespace-only values count as absent at both of the first two steps.
    /// </summary>
    private string ResolveLaunchId(string? explicitLaunchId)
    {
        if (!string.IsNullOrWhiteSpace(explicitLaunchId))
            return explicitLaunchId.Trim();
        var fromCatalog = _catalog.ReadCurrentLaunchId();
        return string.IsNullOrWhiteSpace(fromCatalog) ? _stateTracker.GenerateLaunchId() : fromCatalog;
    }

    private async Task<CommandResult> LaunchGameAsync(LauncherCommand cmd)
    {
        // The lookup happens before a sequence number is claimed, so a query that matches no game
        // (exit code 2) leaves any in-flight launch untouched.
        var game = _catalog.ResolveGame(cmd.RawArgument);
        if (game == null)
        {
            _log.Log("session", "ERROR: Game not found for query '" + cmd.RawArgument + "'");
            return new CommandResult(2, "Game not found: " + cmd.RawArgument);
        }

        // Claim a launch sequence number so an in-flight launch can detect that a
        // newer one superseded it (e.g. user pressed the stop hotkey mid-launch) and
        // bail out instead of taking over. Cancelling any in-flight launch's CTS must
        // use the *current* sequence so a just-arrived stop is not mistaken for a supersede.
        long mySeq = Interlocked.Increment(ref _launchSequence);
        CancelInFlightLaunch();

        // Launches are serialized below this point, but stop/WM_QUERYENDSESSION
        // intentionally bypasses this gate so VDDs can still be torn down without
        // waiting for a launch that may be blocked elsewhere.
        await _launchGate.WaitAsync();
        try
        {
            // Same sequence check as in the desktop path, done after the gate wait, which may have
            // been long.
            if (Volatile.Read(ref _launchSequence) != mySeq)
            {
                _log.Log("session", "Launch of '" + game.Name + "' aborted after waiting on launch gate (superseded or stopped)");
                return new CommandResult(0, "Launch cancelled (superseded or stopped)");
            }

            // Everything in the core runs while this call holds _launchGate and the sequence
            // number it claimed.
            return await LaunchGameCoreAsync(cmd, game, mySeq);
        }
        finally
        {
            _launchGate.Release();
        }
    }

    private async Task<CommandResult> LaunchGameCoreAsync(LauncherCommand cmd, Models.GameEntry game, long launchSeq)
    {
        // The previous session decides between closing a different game, resuming the same game,
        // or a fresh start.
        var previous = CurrentSession;
        // Only a different non-desktop game is closed first. A desktop session is replaced without
        // a stop, and a session for the same game falls through to the resume check below.
        if (previous != null && !previous.IsDesktop
            && !string.Equals(previous.GameId, game.Id, StringComparison.OrdinalIgnoreCase))
        {
            _log.Log("session", $"Switching game from '{previous.GameName}' ({previous.GameId}) to '{game.Name}' ({game.Id}) — closing previous game (keeping VDD)");
            // Calls the core directly with keepDisplay true, bypassing _stopGate. That mode does
            // not raise _launchSequence, so this launch's own sequence check below still passes.
            await StopSessionCoreAsync(closeGame: true, keepDisplay: true, reason: "switch_game");
        }

        // Closing the previous game can take seconds, during which a stop or newer launch may have
        // raised the sequence.
        if (Volatile.Read(ref _launchSequence) != launchSeq)
        {
            _log.Log("session", "Launch of '" + game.Name + "' aborted after closing previous game (superseded or stopped)");
            return new CommandResult(0, "Launch cancelled (superseded or stopped)");
        }

        var launchCts = new CancellationTokenSource();
        CancellationToken ct = launchCts.Token;
        string launchId = ResolveLaunchId(cmd.LaunchId);

        // InstallDir is trimmed and then loses trailing slashes. Example: "C:\Games\X\ " becomes
        // "C:\Games\X\" and then "C:\Games\X", which is the form the process matching later uses.
        var session = new ActiveSession
        {
            GameId = game.Id,
            GameName = game.Name,
            InstallDir = (game.InstallDir ?? "").Trim().TrimEnd('\\', '/'),
            LaunchId = launchId,
            StartedAtUtc = _clock.UtcNow,
            Phase = SessionPhase.Launching
        };

        bool resumedFromActiveSession = false;
        long existingHwnd = 0;

        // Relaunching the game already in the session reuses its live process, PID and window
        // instead of starting a new one.
        if (previous != null && string.Equals(previous.GameId, game.Id, StringComparison.OrdinalIgnoreCase))
        {
            var proc = FindAliveProcess(previous.Pid, previous.ProcessName);
            if (proc != null)
            {
                resumedFromActiveSession = true;
                session.Pid = proc.Pid;
                session.ProcessName = proc.ProcessName;
                existingHwnd = proc.MainWindowHandle;
                _log.Log("session", $"Resuming active session for '{game.Name}' ({proc.ProcessName}, PID {proc.Pid})");
            }
        }

        // Synchronous commit of launch state.
        var superseded = false;
        // The sequence check and publication happen under one lock, so a stop cannot slip between
        // them. Unlike the desktop path, _monitorCts is left alone until StartSessionMonitor
        // replaces it.
        lock (_stateLock)
        {
            if (Volatile.Read(ref _launchSequence) != launchSeq) superseded = true;
            else
            {
                _launchCts = launchCts;
                _currentSession = session;
            }
        }
        if (superseded)
        {
            launchCts.Dispose();
            _log.Log("session", "Launch of '" + game.Name + "' aborted before session registration (superseded or stopped)");
            return new CommandResult(0, "Launch cancelled (superseded or stopped)");
        }

        _stateTracker.Transition("preparing_game", game.Id, game.Name, launchId, 0);
        _catalog.SaveActiveSessionSnapshot(session);
        _audioMute?.OnSessionStarted();

        var compensations = new List<Func<Task>>();
        // This first rollback step runs last and clears only a session still in Launching. See
        // ClearOrphanedLaunchingSession.
        compensations.Add(() => { ClearOrphanedLaunchingSession(session); _stateTracker.ResetToIdle(launchId); return Task.CompletedTask; });

        try
        {
            return await LaunchGameAfterSessionRegisteredAsync(cmd, game, session, launchId, resumedFromActiveSession, existingHwnd, launchSeq, compensations, ct);
        }
        catch (Exception)
        {
            // Any exception from the rest of the launch undoes the registration, and the display
            // switch if one was made, before rethrowing.
            await RunCompensationsAsync(compensations);
            throw;
        }
    }

    /// <summary>
    /// Clears only when the slot still holds this exact object and it is still Launching. A session
    /// that reached Running, was stopped, or was replaced by a newer launch is left as it is, and
    /// only a real clear resets the snapshot and audio.
    /// </summary>
    private void ClearOrphanedLaunchingSession(ActiveSession session)
    {
        bool wasLaunching = false;
        lock (_stateLock)
        {
            if (ReferenceEquals(_currentSession, session) && session.Phase == SessionPhase.Launching)
            {
                _currentSession = null;
                wasLaunching = true;
            }
        }
        if (wasLaunching)
        {
            _catalog.SaveActiveSessionSnapshot(null);
            _audioMute?.OnSessionEnded();
        }
    }

    private async Task<CommandResult> LaunchGameAfterSessionRegisteredAsync(
        LauncherCommand cmd, GameEntry game, ActiveSession session, string launchId,
        bool resumedFromActiveSession, long existingHwnd, long launchSeq,
        List<Func<Task>> compensations, CancellationToken ct)
    {
        // Mirrors the desktop display switch, except that unexpected exceptions are left to the
        // caller's catch, which runs the same rollback list.
        if (!cmd.SkipVddSwitch)
        {
            try
            {
                string vddOut = await SwitchToVddWithOptionalWaitAsync("game", VddSettleDelay, ct);
                if (IsDisplayResilienceFailure(vddOut))
                {
                    _log.Log("session", $"Launch of '{game.Name}' aborted: display subsystem unavailable ({vddOut})");
                    await RunCompensationsAsync(compensations);
                    return new CommandResult(1, "Display unavailable (" + vddOut + ")");
                }
                if (!vddOut.StartsWith("NOT_FOUND", StringComparison.OrdinalIgnoreCase))
                {
                    compensations.Add(() => { _display.SwitchPrimary(false, 2560, 1440, false); return Task.CompletedTask; });
                }
            }
            catch (OperationCanceledException)
            {
                _log.Log("session", "Launch of '" + game.Name + "' cancelled before starting process");
                await RunCompensationsAsync(compensations);
                return new CommandResult(0, "Launch cancelled early");
            }
        }

        // Also compares the sequence, so a full stop or newer launch during the settle delay rolls
        // back even if the token is not yet cancelled.
        if (ct.IsCancellationRequested || Volatile.Read(ref _launchSequence) != launchSeq)
        {
            _log.Log("session", "Launch of '" + game.Name + "' cancelled after VDD switch");
            await RunCompensationsAsync(compensations);
            return new CommandResult(0, "Launch cancelled early");
        }

        // Window watching needs a switched display, notifications enabled and a positive timeout.
        // Without it, no baseline is taken and an empty set is passed along.
        bool shouldWatchWindow = !cmd.SkipVddSwitch && !cmd.NoNotify && cmd.WindowTimeoutSec > 0;
        // The baseline is taken before any process starts and is later handed to the window
        // watcher.
        var baselineHandles = shouldWatchWindow ? _windowWatcher.CaptureBaselineWindows() : new HashSet<long>();

        bool isAlreadyRunning = resumedFromActiveSession;
        if (!resumedFromActiveSession)
        {
            // Runs only for a fresh start. See CleanupOrphanedAntiCheatIfNoGameRunningAsync for
            // when it actually closes anything.
            await CleanupOrphanedAntiCheatIfNoGameRunningAsync(game);

            LaunchAttemptResult launchRes;
            try
            {
                // Passes shouldWatchWindow and the launch token. Cancellation inside the strategy
                // returns code 0 at once.
                launchRes = await _launchStrategy.LaunchAsync(game, shouldWatchWindow, ct);
            }
            catch (OperationCanceledException)
            {
                return new CommandResult(0, "Launch cancelled");
            }

            if (ct.IsCancellationRequested || Volatile.Read(ref _launchSequence) != launchSeq)
            {
                _log.Log("session", "Launch of '" + game.Name + "' cancelled after starting process");
                return new CommandResult(0, "Launch cancelled");
            }

            // The strategy can report AlreadyRunning, which sends a fresh launch into the resume
            // branch below with the handle it found.
            session.Pid = launchRes.Pid;
            session.ProcessName = launchRes.ProcessName ?? "";
            isAlreadyRunning = launchRes.AlreadyRunning;
            existingHwnd = launchRes.ExistingWindowHandle;

            // Saves the snapshot again now that the PID and process name are known.
            _catalog.SaveActiveSessionSnapshot(session);
        }

        if (!cmd.SkipVddSwitch && !cmd.NoNotify)
        {
            _overlays.ShowTvBanner(game.Name);
        }

        if (!cmd.SkipVddSwitch && !cmd.NoNotify)
        {
            // Starts a new monitor token for this session and cancels any older one. The focus and
            // dialog watchers below depend on that token.
            StartSessionMonitor(session);
        }

        // Already running means no window watch: the session is Running at once and the existing
        // window is focused when watching applies.
        if (isAlreadyRunning)
        {
            session.Phase = SessionPhase.Running;
            _catalog.RecordGameLaunched(game.Id, _clock.UtcNow);

            // Focusing is attempted only when window watching applies. Its result decides between
            // placing a backdrop and starting the dialog watcher.
            bool foregroundMovedOnVdd = shouldWatchWindow
                && _windowWatcher.FocusGameAndCleanPrimaryDisplay(existingHwnd, session.Pid, game);

            // Only place a game-covering backdrop when the game window was NOT just brought
            // to foreground on VDD. If FocusGameAndCleanPrimaryDisplay moved the game, placing
            // the backdrop over it would be harmful; the WatchResumedDialogBackdropAsync task
            // below handles dialog coverage in that case.
            if (shouldWatchWindow && !foregroundMovedOnVdd)
            {
                long backdropHwnd = _overlays.ShowLauncherBackdrop(
                    game.Id,
                    game.Name,
                    game.ResolveBackdropUrl(),
                    game.Name,
                    mode: BackdropMode.SessionBackground);
                // The backdrop is placed behind the game only when both handles are known;
                // otherwise it stays wherever the overlay put it.
                if (backdropHwnd != 0 && existingHwnd != 0)
                {
                    _windows.PlaceBackdropBehind(backdropHwnd, existingHwnd);
                }
            }

            _stateTracker.Transition("ready", game.Id, game.Name, launchId, session.Pid);

            // The dialog watcher uses the monitor token read under the lock, so a stop cancels it.
            // Without a monitor it gets CancellationToken.None and relies on the supersede
            // predicate.
            if (foregroundMovedOnVdd && existingHwnd != 0)
            {
                CancellationToken monitorToken;
                lock (_stateLock)
                {
                    monitorToken = _monitorCts?.Token ?? CancellationToken.None;
                }
                _ = Task.Run(() => _windowWatcher.WatchResumedDialogBackdropAsync(
                    existingHwnd,
                    () => IsSessionSuperseded(session.SessionId),
                    monitorToken));
            }

            // Passes a default token, so cancelling the launch does not interrupt this
            // notification.
            if (!cmd.NoNotify && !cmd.SkipVddSwitch)
            {
                await _ha.SendEventAsync(new Dictionary<string, object?>
                {
                    ["event"] = "game_ready",
                    ["game"] = game.Id,
                    ["reason"] = "already_running",
                    ["process"] = session.ProcessName
                }, launchId, default);
            }

            return new CommandResult(0, "Resumed running game");
        }

        // Without window watching the session becomes Running right after the process starts, with
        // no backdrop and no ready notification.
        if (!shouldWatchWindow)
        {
            session.Phase = SessionPhase.Running;
            _catalog.RecordGameLaunched(game.Id, _clock.UtcNow);
            _stateTracker.Transition("ready", game.Id, game.Name, launchId, session.Pid);
            return new CommandResult(0, "Launched (no window watch)");
        }

        // The backdrop is shown before waiting_game_window so the screen is covered for the whole
        // wait.
        _overlays.ShowLauncherBackdrop(
            game.Id,
            game.Name,
            game.ResolveBackdropUrl(),
            game.Name,
            mode: BackdropMode.SessionBackground);
        _stateTracker.Transition("waiting_game_window", game.Id, game.Name, launchId, session.Pid);

        // The watcher gets two predicates. One is true when this session is gone or replaced. The
        // other is true only when the sequence changed or a different session exists, so a plain
        // stop with no successor does not trigger it.
        var watchResult = await _windowWatcher.WatchForGameWindowAsync(
            game, session, baselineHandles,
            string.IsNullOrEmpty(session.ProcessName) ? null : session.ProcessName,
            session.Pid, cmd.WindowTimeoutSec, cmd.NoNotify,
            () => IsSessionSuperseded(session.SessionId), ct,
            onOverlayReady: () =>
            {
                lock (_stateLock)
                {
                    // Checked under the lock so game_ready is never reported after a stop or a
                    // newer launch has taken the slot.
                    if (ct.IsCancellationRequested || _currentSession?.SessionId != session.SessionId) return;
                    _stateTracker.Transition("game_ready", game.Id, game.Name, launchId, session.Pid);
                }
            },
            isNewSessionStarted: () => Volatile.Read(ref _launchSequence) != launchSeq || IsNewSessionStarted(session.SessionId));

        // Any cancel signal, from the watcher, the token or a missing session, returns code 0
        // without marking the session Running.
        if (watchResult.Cancelled || ct.IsCancellationRequested || IsSessionSuperseded(session.SessionId))
        {
            return new CommandResult(0, "Launch cancelled");
        }

        // If the detected window belongs to another process, the session follows it. Example: the
        // launch gives PID 100 and the window's PID is 200, so session.Pid becomes 200 and the
        // snapshot is rewritten.
        if (watchResult.DetectedWindow?.Pid > 0 && watchResult.DetectedWindow.Pid != session.Pid)
        {
            session.Pid = watchResult.DetectedWindow.Pid;
            session.ProcessName = watchResult.DetectedWindow.ProcessName;
            _catalog.SaveActiveSessionSnapshot(session);
        }

        session.Phase = SessionPhase.Running;
        _catalog.RecordGameLaunched(game.Id, _clock.UtcNow);
        _stateTracker.Transition("ready", game.Id, game.Name, launchId, session.Pid);

        var detectedWin = watchResult.DetectedWindow;
        if (detectedWin != null && !session.IsDesktop)
        {
            var monitorCt = CancellationToken.None;
            lock (_stateLock)
            {
                // A monitor token exists only when StartSessionMonitor ran and this session is
                // still current. Otherwise None is used and the focus monitor is skipped.
                monitorCt = (_currentSession?.SessionId == session.SessionId) && _monitorCts != null
                    ? _monitorCts.Token
                    : CancellationToken.None;
            }
            if (monitorCt.CanBeCanceled)
            {
                // Stored only when focus monitoring starts. OnStreamOverlayStateChanged needs a
                // non-zero handle to refocus the game.
                session.GameWindowHandle = detectedWin.Handle;
                _ = Task.Run(() => _focusMonitor.WatchAsync(
                    session, detectedWin.Handle, () => CurrentSession, monitorCt));
            }
        }

        return new CommandResult(0, "Launched");
    }

    /// <summary>
    /// Event-driven streaming overlay handler, called from the stream overlay-state route when
    /// Moonlight's in-stream sidebar opens or closes.
    ///
    /// Open: shows the solid guard window. When <paramref name="bigPicturePending"/> is true the
    /// desktop hint is still shown, but the configured Steam settings shortcut is not sent right
    /// away. A gamepad detector owns that one deferred press so keyboard-primary users do not get
    /// Steam settings opened while clicking around the stream overlay. Close: hides back.
    /// </summary>
    public void OnStreamOverlayStateChanged(
        bool open,
        bool bigPicturePending,
        Action? onOpenSteamSettings = null,
        Action? onSwitchShortcut = null,
        Action? onDismissHint = null)
    {
        var session = CurrentSession;
        if (open)
        {
            // The guard is shown only for a Running game session. Desktop sessions and launches
            // still in progress are ignored.
            if (session != null && !session.IsDesktop && session.Phase == SessionPhase.Running)
            {
                _overlays.ShowStreamOverlayGuard(
                    bigPicturePending,
                    onOpenSteamSettings,
                    onSwitchShortcut,
                    onDismissHint);
            }
        }
        else
        {
            // Hiding runs on every close, even when no guard was shown. Refocusing still needs a
            // Running game session with a stored window handle.
            _overlays.HideStreamOverlayGuard();
            // Bring the game window back to the foreground once the guard is hidden.
            if (session != null && !session.IsDesktop && session.Phase == SessionPhase.Running
                && session.GameWindowHandle != 0)
            {
                _windows.BringToForeground(session.GameWindowHandle);
            }
        }
    }

    public async Task<CommandResult> StopSessionAsync(bool closeGame, bool keepDisplay, string reason, string? expectedSessionId = null)
    {
        // A quick check without the lock so a stale monitor skips the gate wait.
        // StopSessionCoreAsync repeats it under the lock.
        if (!string.IsNullOrWhiteSpace(expectedSessionId))
        {
            var current = CurrentSession;
            if (current == null || current.SessionId != expectedSessionId)
            {
                _log.Log("cleanup", $"Skipping stop: expected session '{expectedSessionId}' is no longer active.");
                return new CommandResult(0, "Skipped (session mismatch)");
            }
        }

        // Cancel any in-flight launch immediately so its slow steps can observe
        // cancellation, unwind, and release _launchGate sooner (instead of waiting
        // for its own timeout before this path can take the gate).
        if (!keepDisplay)
        {
            // A stop with keepDisplay true leaves the in-flight launch running, because in that
            // mode a launch is the caller.
            CancelInFlightLaunch();
        }

        await _stopGate.WaitAsync();
        try
        {
            return await StopSessionCoreAsync(closeGame, keepDisplay, reason, expectedSessionId);
        }
        finally
        {
            _stopGate.Release();
        }
    }

    /// <summary>
    /// Clears shared state under the lock first, then closes processes. Only for a full stop does
    /// it go on to close the stream, overlays and display, and only if no newer launch appeared
    /// meanwhile.
    /// </summary>
    private async Task<CommandResult> StopSessionCoreAsync(bool closeGame, bool keepDisplay, string reason, string? expectedSessionId = null)
    {
        _log.Log("cleanup", $"StopSession triggered (reason={reason}, closeGame={closeGame}, keepDisplay={keepDisplay}, expectedSessionId={expectedSessionId})");

        // Snapshot the launch sequence before touching shared state. A full stop advances it
        // so in-flight launches see they were stopped; the cleanup steps below compare against
        // the snapshot to abort teardown if a newer launch registered mid-flight.
        long seqAtStart;
        ActiveSession? toStop;
        lock (_stateLock)
        {
            if (!string.IsNullOrWhiteSpace(expectedSessionId))
            {
                if (_currentSession == null || _currentSession.SessionId != expectedSessionId)
                {
                    _log.Log("cleanup", $"Skipping stop: expected session '{expectedSessionId}' is no longer active.");
                    return new CommandResult(0, "Skipped (session mismatch)");
                }
            }
            // A full stop raises the sequence so every in-flight launch fails its next check. With
            // keepDisplay the value is only read: raising it would make the calling launch abort
            // itself after closing the previous game.
            seqAtStart = keepDisplay ? Volatile.Read(ref _launchSequence) : Interlocked.Increment(ref _launchSequence);
            toStop = _currentSession;
            if (toStop != null)
            {
                // Objects already handed to watchers see Stopping even though the slot itself is
                // cleared below.
                toStop.Phase = SessionPhase.Stopping;
            }
            if (!keepDisplay)
            {
                _launchCts?.Cancel();
                _launchCts?.Dispose();
                _launchCts = null;
            }
            // The monitor is cancelled even with keepDisplay, because the next launch starts its
            // own monitor.
            _monitorCts?.Cancel();
            _monitorCts?.Dispose();
            _monitorCts = null;
            _currentSession = null;
        }

        if (!keepDisplay)
        {
            _stateTracker.Transition("stopping", null, null, null);
        }
        // Cleared in both modes. With keepDisplay the launch that called this saves its new
        // session right after.
        _catalog.SaveActiveSessionSnapshot(null);

        // Desktop sessions and stops with closeGame false leave processes running. A
        // monitor-triggered stop passes false.
        if (closeGame && toStop != null && !toStop.IsDesktop)
        {
            await CloseSessionGameProcessesAsync(toStop);
        }

        if (keepDisplay)
        {
            _log.Log("cleanup", "KeepDisplay requested (switching game) — leaving VDD, session backdrop, and TV banner active.");
            return new CommandResult(0, "Previous game closed (VDD kept)");
        }

        // The sequence and slot are checked before and after closing the stream. Example: this
        // stop snapshots 7, a new launch raises it to 8 and registers, and the stop returns
        // without hiding overlays or restoring the display.
        if (_streamingSessionCloser != null)
        {
            if (Volatile.Read(ref _launchSequence) != seqAtStart || CurrentSession != null)
            {
                _log.Log("cleanup", "Aborting stop cleanup before closing stream: a newer launch has started.");
                return new CommandResult(0, "Skipped (superseded by newer launch)");
            }

            try
            {
                // The stream close gets 5 seconds. Any failure, including a timeout, is logged and
                // the stop carries on.
                using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await _streamingSessionCloser.CloseActiveSessionAsync(closeCts.Token);
            }
            catch (Exception ex)
            {
                _log.Log("cleanup", "WARN: Failed to close active streaming session: " + ex.Message);
            }

            if (Volatile.Read(ref _launchSequence) != seqAtStart || CurrentSession != null)
            {
                _log.Log("cleanup", "Aborting stop cleanup after closing stream: a newer launch has started.");
                return new CommandResult(0, "Skipped (superseded by newer launch)");
            }
        }
        else
        {
            if (Volatile.Read(ref _launchSequence) != seqAtStart || CurrentSession != null)
            {
                _log.Log("cleanup", "Aborting stop cleanup before restoring display: a newer launch has started.");
                return new CommandResult(0, "Skipped (superseded by newer launch)");
            }
        }

        // Overlays and taskbar are reset before the display restore, so this happens even when the
        // restore fails.
        _overlays.HideLauncherBackdrop();
        _windows.ShowPrimaryTaskbar();
        _overlays.HideTvBanner();
        _overlays.HideStreamOverlayGuard();

        try
        {
            // The restore uses fixed arguments and is not undone. A degraded result or an
            // exception is logged and cleanup continues.
            string restoreOut = _display.SwitchPrimary(false, 2560, 1440, false);
            if (IsDisplayResilienceFailure(restoreOut))
            {
                _log.Log("cleanup", "WARN: Display restore degraded (" + restoreOut + ") — continuing cleanup");
            }
            else
            {
                _log.Log("cleanup", "Restored Main primary display: " + restoreOut);
            }
        }
        catch (Exception ex)
        {
            _log.Log("cleanup", "WARN: Failed to restore Main primary display: " + ex.Message);
        }

        _audioMute?.OnSessionEnded();
        _stateTracker.ResetToIdle(null);
        // The event carries the stopped session's launch id, or null when nothing was active.
        await _ha.SendEventAsync(new Dictionary<string, object?>
        {
            ["event"] = "session_stopped",
            ["reason"] = reason
        }, toStop?.LaunchId);

        return new CommandResult(0, "Session stopped");
    }

    /// <summary>
    /// Closes the tracked process by PID or name first. Only when that reports false, or nothing
    /// was tracked, does it close every process matched by install dir and game name. Anti-cheat
    /// cleanup runs in every case.
    /// </summary>
    private async Task CloseSessionGameProcessesAsync(ActiveSession sess)
    {
        bool closedByPid = false;
        if (sess.Pid > 0 || !string.IsNullOrWhiteSpace(sess.ProcessName))
        {
            closedByPid = await _processes.CloseGracefullyOrKillAsync(sess.Pid, sess.ProcessName, gracefulWaitMs: 2000);
        }

        if (!closedByPid)
        {
            var allProcs = _processes.GetAllProcesses();
            var siblings = TvGameLauncher.Core.Policies.WindowClassifier.FindGameProcesses(allProcs, sess.InstallDir, sess.GameName);
            foreach (var p in siblings)
            {
                _log.Log("cleanup", $"Closing game process '{p.ProcessName}' (PID {p.Pid})");
                await _processes.CloseGracefullyOrKillAsync(p.Pid, p.ProcessName, gracefulWaitMs: 2000);
            }
        }

        await CloseAntiCheatProcessesAsync("session_stop");
    }

    private async Task CleanupOrphanedAntiCheatIfNoGameRunningAsync(GameEntry game)
    {
        // Only matched processes with a main window count. A game process whose handle is 0 does
        // not stop the anti-cheat cleanup.
        var visibleGames = TvGameLauncher.Core.Policies.WindowClassifier
            .FindGameProcesses(_processes.GetAllProcesses(), game.InstallDir, game.Name)
            .Where(p => p.MainWindowHandle != 0)
            .ToList();
        if (visibleGames.Count > 0)
        {
            return;
        }

        await CloseAntiCheatProcessesAsync("pre_launch");
    }

    /// <summary>
    /// Walks one snapshot of all processes and closes each one the policy flags, one after another,
    /// giving each 1200 ms to exit gracefully.
    /// </summary>
    private async Task CloseAntiCheatProcessesAsync(string context)
    {
        foreach (var proc in _processes.GetAllProcesses())
        {
            if (TvGameLauncher.Core.Policies.ProcessFilterPolicy.IsAntiCheatProcess(proc.ProcessName))
            {
                _log.Log("cleanup", $"Closing orphaned anti-cheat process '{proc.ProcessName}' (PID {proc.Pid}, context={context})");
                await _processes.CloseGracefullyOrKillAsync(proc.Pid, proc.ProcessName, gracefulWaitMs: 1200);
            }
        }
    }

    /// <summary>
    /// Tries the PID first and then the first process with that name, so the name fallback can
    /// return any running instance with that name. It returns null when neither is usable.
    /// </summary>
    private ProcessSummary? FindAliveProcess(int pid, string? procName)
    {
        if (pid > 0)
        {
            var p = _processes.GetProcessById(pid);
            if (p != null) return p;
        }
        if (!string.IsNullOrWhiteSpace(procName))
        {
            return _processes.GetProcessesByName(procName).FirstOrDefault();
        }
        return null;
    }

    private void SetCurrentSession(ActiveSession session)
    {
        lock (_stateLock)
        {
            _monitorCts?.Cancel();
            _monitorCts?.Dispose();
            _monitorCts = null;
            _currentSession = session;
        }
        _catalog.SaveActiveSessionSnapshot(session);
    }

    /// <summary>
    /// The old monitor token is cancelled under the lock before the new one is published, so at
    /// most one session monitor holds a live token.
    /// </summary>
    private void StartSessionMonitor(ActiveSession session)
    {
        var cts = new CancellationTokenSource();
        lock (_stateLock)
        {
            _monitorCts?.Cancel();
            _monitorCts?.Dispose();
            _monitorCts = cts;
        }

        if (_streamingSessionCloser != null)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // Warm-up is tied to the monitor token and capped at 5 seconds, so a stop or a
                    // newer monitor cuts it short.
                    using var warmCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                    warmCts.CancelAfter(TimeSpan.FromSeconds(5));
                    await _streamingSessionCloser.WarmUpAsync(warmCts.Token);
                }
                catch
                {
                    // Warm-up is best effort.
                }
            });
        }

        _monitorTask = Task.Run(async () =>
        {
            try
            {
                // The stop callback passes the monitored session id as expectedSessionId, so a
                // monitor that outlives its session cannot stop a newer one. Its stops pass
                // closeGame false.
                await _sessionMonitor.WatchAsync(
                    session, () => CurrentSession,
                    (sid, reason) => StopSessionAsync(closeGame: false, keepDisplay: false, reason: reason, expectedSessionId: sid),
                    cts.Token);
            }
            catch (Exception ex)
            {
                // A faulting monitor is logged and ends. The session stays registered until
                // something else stops it.
                _log.Log("watcher", "WARN: Session monitor faulted: " + ex.Message);
            }
        });
    }

    private void CancelInFlightLaunch()
    {
        // Cancel comes before Dispose so a launch still holding the token observes cancellation.
        // The field is nulled so a later call does nothing.
        lock (_stateLock)
        {
            _launchCts?.Cancel();
            _launchCts?.Dispose();
            _launchCts = null;
        }
    }

    // ── Stop-source event wiring ────────────────────────────────────
    // The overlay system raises hotkey/backdrop callbacks; we adapt them
    // into async session stops here.

    private void OnStopHotkeyPressed(object? sender, EventArgs e)
    {
        _log.Log("hotkey", "Global hotkey Ctrl+Alt+Backspace pressed — stopping session");
        _ = Task.Run(() => StopSessionAsync(closeGame: true, keepDisplay: false, reason: "pc_hotkey"));
    }

    private void OnBackdropCancelRequested(object? sender, EventArgs e)
    {
        // Once a game is Running, a late cancel from the backdrop is ignored. Desktop sessions and
        // launches still in progress are stopped.
        var session = CurrentSession;
        if (session != null && session.Phase == SessionPhase.Running && !session.IsDesktop)
        {
            _log.Log("backdrop", "Ignoring late backdrop cancel request while game '" + session.GameName + "' is already Running");
            return;
        }
        _log.Log("backdrop", "Backdrop escape hatch cancel (hold B) pressed — stopping session");
        _ = Task.Run(() => StopSessionAsync(closeGame: true, keepDisplay: false, reason: "backdrop_cancel"));
    }

    /// <summary>
    /// Steam Big Picture "Switch App" — brings the next visible app window to the foreground.
    /// Cycles through large visible windows (excluding the launcher itself and explorer) using a
    /// round-robin order relative to the current foreground window. If the only visible window
    /// is the foreground window, returns no-switch (so the overlay can surface "no other apps").
    /// Returns (switched, foregroundTitle, foregroundProcess).
    /// </summary>
    public (bool Switched, string? ForegroundTitle, string? ForegroundProcess) SwitchToNextVisibleWindow()
    {
        // Only windows at least the given size are candidates, minus the launcher's own process,
        // explorer, and any window whose title contains the launcher name.
        var windows = _windows.GetLargeVisibleWindows(200, 150)
            .Where(w => !string.Equals(w.ProcessName, "TvGameLauncher", StringComparison.OrdinalIgnoreCase)
                     && !string.Equals(w.ProcessName, "explorer", StringComparison.OrdinalIgnoreCase)
                     && !w.Title.Contains("TVGameLauncher", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (windows.Count == 0)
        {
            _log.Log("window", "SwitchToNextVisibleWindow: no candidate windows found.");
            return (false, null, null);
        }

        var fg = _windows.GetForegroundWindowInfo();
        // An unknown or missing foreground window gives index -1, so the first candidate is
        // chosen. Example: with 3 candidates and the foreground at index 2, (2 + 1) % 3 selects
        // index 0.
        int currentIdx = fg == null ? -1 : windows.FindIndex(w => w.Handle == fg.Handle);
        int nextIdx = currentIdx >= 0 ? (currentIdx + 1) % windows.Count : 0;
        var next = windows[nextIdx];

        // If the only candidate is the current foreground window, treat as no-switch so
        // the Steam overlay shows "no other apps to switch to" feedback.
        if (windows.Count == 1 && currentIdx == 0)
        {
            _log.Log("window", $"SwitchToNextVisibleWindow: only '{next.Title}' is open.");
            return (false, next.Title, next.ProcessName);
        }

        // Success reflects BringToForeground's result, and the chosen window's title and process
        // are returned either way.
        bool ok = _windows.BringToForeground(next.Handle);
        _log.Log("window", $"SwitchToNextVisibleWindow: brought '{next.Title}' ({next.ProcessName}, hwnd={next.Handle}) -> ok={ok}");
        return (ok, next.Title, next.ProcessName);
    }

    /// <summary>
    /// Detaches the overlay handlers and cancels both the launch and monitor tokens, which stops
    /// any running watchers that observe them.
    /// </summary>
    public void Dispose()
    {
        _overlays.StopHotkeyPressed -= OnStopHotkeyPressed;
        _overlays.BackdropCancelRequested -= OnBackdropCancelRequested;

        CancelInFlightLaunch();
        lock (_stateLock)
        {
            _monitorCts?.Cancel();
            _monitorCts?.Dispose();
            _monitorCts = null;
        }
    }
}
