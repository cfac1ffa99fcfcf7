using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Domain;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Platforms;
using TvGameLauncher.Core.Policies;

namespace TvGameLauncher.Core.Services;

/// <summary>
/// Headless coordinator that owns the "window watch" loop after a launch. It polls for the game's
/// main window (or a loading splash / external launcher / UAC prompt that has to be presented
/// over the backdrop), interleaving platform-specific launch-flow presentation via
/// <see cref="IGamePlatform"/> + <see cref="PlatformRegistry"/> and orchestrating the backdrop,
/// OAuth-browser, and wake-up windows through the OS abstractions. It has no UI dependency;
/// the host supplies the <see cref="IWindowSystem"/>, <see cref="IProcessSystem"/>, and
/// <see cref="IOverlaySystem"/> implementations.
/// </summary>
public sealed class WindowWatchCoordinator
{
    private readonly IWindowSystem _windows;
    private readonly IProcessSystem _processes;
    private readonly IOverlaySystem _overlays;
    private readonly IHaNotifier _ha;
    private readonly IClock _clock;
    private readonly ILauncherLogger _log;
    private readonly PlatformRegistry _platforms;

    /// <summary>Loop poll cadence. Tests may shrink this so a full window-watch runs in milliseconds.</summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromMilliseconds(350);
    /// <summary>Launcher-wake / spawning-hold timing thresholds.</summary>
    public WindowWatchTimingPolicy Timings { get; set; } = WindowWatchTimingPolicy.Default;
    /// <summary>How long the cancel reaper keeps watching for a late-opening game window.</summary>
    public TimeSpan CancelReaperTimeout { get; set; } = TimeSpan.FromSeconds(15);

    public WindowWatchCoordinator(
        IWindowSystem windows, IProcessSystem processes, IOverlaySystem overlays,
        IHaNotifier ha, IClock clock, ILauncherLogger log, PlatformRegistry? platforms = null)
    {
        _windows = windows;
        _processes = processes;
        _overlays = overlays;
        _ha = ha;
        _clock = clock;
        _log = log;
        _platforms = platforms ?? PlatformRegistry.Default;
    }

    private enum WatchPhase { Waiting, LoadingSplash, ExternalLauncher, UacPrompt, GameDetected }

    /// <summary>Mutable per-launch state shared between the watch loop and its helper methods.</summary>
    private sealed class WatchContext
    {
        /// <summary>Mutable "what is going on" history scratchpad shared with the
        /// pure <see cref="WindowPresentationPolicy"/> layer.</summary>
        public WindowWatchHistory History = new();
        /// <summary>Coarse phase the watch loop is in.</summary>
        public WatchPhase Phase;
        public DateTime DeadlineUtc;
        public int MinWinW;
        public int MinWinH;
        public bool NoNotify;
        /// <summary>OAuth/login-browser detection and opt-in-reveal flow. The
        /// decision of which browser windows to treat as OAuth lives in the pure
        /// <see cref="WindowPresentationPolicy"/> layer; this owns only the
        /// mutable cross-thread signalling state.</summary>
        public OAuthBrowserSession OAuth { get; } = new OAuthBrowserSession();
        public VisibleWindowInfo? Detected;
        public bool UacNotified;
        public bool SawLoadingSplash;
        public bool EarlyGameReadySent;
        public long BackdropHandle;
        public string LaunchId = "";
        /// <summary>
        /// This records whether the session had a PID at launch, which is needed later to recognize
        /// a handoff.
        /// </summary>
        public bool HadInitialPid;
    }

    /// <summary>
    /// Enables DPI awareness and captures the handles of all large visible windows, so
    /// windows that were already open before the launch are not mistaken for the game.
    /// </summary>
    public HashSet<long> CaptureBaselineWindows()
    {
        _windows.EnableDpiAwareness();
        // The baseline uses 640x480. Smaller pre-existing windows are not excluded by handle, so
        // the policy's own rules have to handle them.
        return _windows.GetLargeVisibleWindows(640, 480).Select(w => w.Handle).ToHashSet();
    }

    /// <summary>
    /// Promotes the resumed game's window to the primary TV display: finds the window by
    /// PID when no handle is given, minimizes other windows on the primary monitor, hides
    /// any desktop-taskbar strip overlapping the primary monitor, and brings the game
    /// forward. For a non-fullscreen "dialog"-sized window of a resumed game it also raises
    /// a fresh backdrop and re-centers it. Needed when resuming skips the normal watch loop,
    /// so no TV window or dialog-backdrop session would otherwise appear.
    /// </summary>
    /// <returns>True when a non-fullscreen window was detected and backdrop-presented.</returns>
    public bool FocusGameAndCleanPrimaryDisplay(long windowHandle, int targetPid, GameEntry? resumedGame = null)
    {
        var presentedNonFullscreen = false;
        try
        {
            // No handle known yet → take the largest visible window of the target process.
            if (windowHandle == 0 && targetPid > 0)
            {
                var byPid = _windows.GetLargeVisibleWindows(640, 480)
                    .Where(w => w.Pid == targetPid)
                    .OrderByDescending(w => (long)w.Width * w.Height)
                    .FirstOrDefault();
                if (byPid != null)
                    windowHandle = byPid.Handle;
            }

            var minimized = _windows.MinimizeOtherWindowsOnPrimaryMonitor(windowHandle, targetPid, onlyHandles: null, demoteToolWindows: true);
            if (minimized.Count > 0)
                _log.Log("window", "Minimized windows on primary (VDD) monitor: " + string.Join(", ", minimized));

            if (windowHandle != 0)
            {
                // HidePrimaryTaskbar closes a vanilla desktop taskbar that spans the primary VDD
                // monitor so its accent strip can't cover a resumed game's no-border window.
                _windows.HidePrimaryTaskbar();

                var foreground = _windows.BringToForeground(windowHandle);
                _log.Log("window", $"Brought game window (HWND={windowHandle}, PID={targetPid}) to foreground: {foreground}");

                // A resumed game's window may be a regular (non-fullscreen) "dialog"
                // window, but on a resume the normal watch loop that detects windows and
                // raises a backdrop never runs. So present the resumed dialog over a
                // fresh backdrop ourselves.
                if (resumedGame != null)
                {
                    var (minWidth, minHeight) = GetFullscreenThreshold();
                    // A window counts as non-fullscreen if it is under the 88% threshold or still
                    // has a caption bar.
                    var isNonFullscreen = !_windows.IsWindowAtLeast(windowHandle, minWidth, minHeight)
                        || _windows.HasWindowCaption(windowHandle);
                    if (isNonFullscreen)
                    {
                        var platform = _platforms.ResolveForGame(resumedGame);
                        var label = platform?.DisplayName ?? resumedGame.Name;
                        // Capture-protected (DRM/anti-tamper) windows reject the app-owned
                        // backdrop, so the window is moved to the physical PC monitor
                        // instead of being stacked over the backdrop on the TV.
                        var captureProtectedResume = _windows.IsCaptureProtected(windowHandle);
                        // A protected window uses the ExternalLauncher backdrop mode, and an
                        // ordinary one uses Loading.
                        var backdropMode = captureProtectedResume ? BackdropMode.ExternalLauncher : BackdropMode.Loading;
                        var resumeBackdrop = _overlays.ShowLauncherBackdrop(
                            resumedGame.Id, resumedGame.Name, resumedGame.ResolveBackdropUrl(), label, backdropMode);
                        if (captureProtectedResume)
                        {
                            _windows.CenterWindowOnPhysicalMonitor(windowHandle);
                            _windows.BringToForeground(windowHandle);
                            _log.Log("window", $"Capture-protected (DRM) window detected (HWND={windowHandle}, PID={targetPid}) — moved to physical PC monitor and notified TV on backdrop");
                        }
                        else
                        {
                            _windows.CenterWindowOnPrimaryMonitor(windowHandle);
                            // A zero backdrop handle means no backdrop window to stack, so only
                            // centering and focus are applied.
                            if (resumeBackdrop != 0)
                                _windows.PlaceBackdropBehind(resumeBackdrop, windowHandle);
                            _windows.BringToForeground(windowHandle);
                            _log.Log("window", $"Resumed non-fullscreen window (HWND={windowHandle}, PID={targetPid}) — centered on VDD over backdrop");
                        }
                        presentedNonFullscreen = true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _log.Log("window", "WARN: FocusGameAndCleanPrimaryDisplay failed: " + ex.Message);
        }

        // This returns false when no resumed game was given, the window was fullscreen, or an
        // exception was logged above.
        return presentedNonFullscreen;
    }

    /// <summary>
    /// Watches a window presented by <see cref="FocusGameAndCleanPrimaryDisplay"/> (i.e. a
    /// resumed launcher dialog) and switches the backdrop to the passive session background
    /// as soon as it becomes fullscreen — standing in for the window-watch loop that a
    /// resume skips. Exits once a <b>new</b> session takes over, the watch is cancelled,
    /// or the window transitions.
    /// </summary>
    public async Task WatchResumedDialogBackdropAsync(
        long windowHandle,
        Func<bool> isSessionSuperseded,
        CancellationToken ct)
    {
        // Without a window handle there is nothing to watch.
        if (windowHandle == 0) return;

        var (minWinW, minWinH) = GetFullscreenThreshold();
        while (!ct.IsCancellationRequested && !isSessionSuperseded())
        {
            try { await _clock.DelayAsync(PollInterval, ct); }
            catch (OperationCanceledException) { break; }

            // The superseded check is repeated after the delay, so a session that took over during
            // the wait does not get its backdrop switched.
            if (isSessionSuperseded())
                return;

            // Fullscreen → the game is up; the passive session backdrop should show.
            if (_windows.IsWindowAtLeast(windowHandle, minWinW, minWinH)
                && !_windows.HasWindowCaption(windowHandle))
            {
                _log.Log("window", $"Resumed dialog window (HWND={windowHandle}) transitioned to fullscreen — switching backdrop to passive session background");
                // This exits after one transition. Later size changes of the same window are not
                // tracked.
                _overlays.TransitionBackdropToPassive();
                return;
            }
        }
    }

    /// <summary>
    /// Watch for the game's main window, interleaving optional platform-specific
    /// presentation (launcher over backdrop, splash over backdrop, waking a
    /// minimized or tray launcher, detecting UAC). Calls onOverlayReady() when the
    /// backdrop overlay is ready to receive focus — the caller is responsible for
    /// dropping TOPMOST briefly to avoid HUD / DWM z-order cascade issues.
    /// </summary>
    public async Task<WindowWatchResult> WatchForGameWindowAsync(
        GameEntry game,
        ActiveSession session,
        IReadOnlySet<long> baselineHandles,
        string? launchedProcessName,
        int launchedPid,
        int windowTimeoutSec,
        bool noNotify,
        Func<bool> isSessionSuperseded,
        CancellationToken ct,
        Action? onOverlayReady = null,
        Func<bool>? isNewSessionStarted = null)
    {
        var (minWinW, minWinH) = GetFullscreenThreshold();
        _log.Log("window", $"Waiting for fullscreen game window (>= {minWinW}x{minWinH}) for '{game.Name}'...");

        var now0 = _clock.UtcNow;
        // The window-wait deadline starts at the requested timeout and only grows from there.
        var ctx = new WatchContext
        {
            History = new WindowWatchHistory { WaitStartUtc = now0 },
            DeadlineUtc = now0.AddSeconds(windowTimeoutSec),
            MinWinW = minWinW,
            MinWinH = minWinH,
            NoNotify = noNotify,
            LaunchId = session.LaunchId,
            HadInitialPid = session.Pid > 0,
        };

        // Snapshot browser windows that are already open so we don't mistake a
        // pre-existing browser login window for a new OAuth window.
        ctx.OAuth.CaptureBaseline(_windows.GetLauncherWindows(OAuthBrowserPolicy.BrowserProcesses));
        if (ctx.OAuth.BaselineCount > 0)
        {
            var baselineNames = string.Join(", ", ctx.OAuth.BaselineTitles.Select(kv => $"HWND={kv.Key}:'{kv.Value}'"));
            _log.Log("window", $"OAuth baseline captured ({ctx.OAuth.BaselineCount} window(s): {baselineNames})");
        }
        // A launch executable counts as a direct-executable launch unless its basename
        // is a known platform launcher that is not a secondary publisher launcher.
        var platformByExe = game.LaunchExe?.Path is { Length: > 0 } exePath
            ? _platforms.FindByProcessName(Path.GetFileNameWithoutExtension(exePath))
            : null;
        // This counts as a direct-executable launch when the launch exe path is non-empty and its
        // basename is either no known platform launcher or a secondary publisher launcher.
        var isDirectExecutableLaunch = game.LaunchExe?.Path is { Length: > 0 }
            && (platformByExe?.IsSecondaryPublisherLauncher ?? true);
        var gamePlatform = _platforms.ResolveForGame(game);
        var targetLauncherProcs = _platforms.GetTargetLauncherProcesses(gamePlatform);

        // The handler is kept in a variable so the same delegate instance is removed in the
        // finally block.
        EventHandler onRevealOAuth = (_, _) => ctx.OAuth.RequestReveal();
        _overlays.RevealOAuthBrowserRequested += onRevealOAuth;

        try
        {
            // The deadline is re-read each pass, because UAC, splash, dialog, launcher, OAuth and
            // spawning-hold handling can push it later.
            while (_clock.UtcNow < ctx.DeadlineUtc)
            {
                try { await _clock.DelayAsync(PollInterval, ct); }
                catch (OperationCanceledException) { break; }
                // The token is checked again after the delay, since a fake clock may return
                // without throwing on cancel.
                if (ct.IsCancellationRequested) break;
                if (isSessionSuperseded())
                {
                    _log.Log("window", $"Launch of '{game.Name}' superseded — exiting wait loop");
                    // A superseded launch returns without touching the backdrop or running the
                    // reaper; the newer session owns them.
                    return new WindowWatchResult(false, null, ctx.UacNotified, ctx.History.LauncherModeActive);
                }

                try
                {
                    await TryHandleUacAsync(game, session, ctx, onOverlayReady, ct);
                    if (ctx.OAuth.TryConsumeReveal(out var revealHandle))
                        RevealPendingOAuthBrowser(ctx, revealHandle);

                    // Only trust launchedProcessName when we're confident it IS the game
                    // process. If the platform update path manages the chain, or the process
                    // has exited, treat it as unreliable so we don't mistake a patcher
                    // (e.g. EAAppLauncher.exe) for a fullscreen game.
                    var effectiveProcessName = ResolveEffectiveProcessName(launchedProcessName, session, ctx);

                    var evalContext = BuildEvaluationContext(
                        game, baselineHandles, effectiveProcessName, gamePlatform, targetLauncherProcs,
                        isDirectExecutableLaunch, ctx);
                    var evaluation = WindowPresentationPolicy.Evaluate(evalContext);

                    // While a spawning game process holds the launch, keep widening the
                    // window-wait deadline.
                    if (Timings.IsSpawningHoldActive(evalContext.NowUtc, evalContext.HasSpawningProcess, ctx.History.FirstSpawningProcessSeenUtc))
                        ExtendDeadline(ctx, 10);

                    await ExecuteEvaluationAsync(
                        game, session, baselineHandles, gamePlatform, evaluation, ctx, onOverlayReady, ct);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { _log.Log("window", "WARN: Watch iteration error: " + ex.Message); }

                // Detection ends the loop at once; finalization happens after the finally block.
                if (ctx.Detected != null) break;
            }
        }
        finally
        {
            _overlays.RevealOAuthBrowserRequested -= onRevealOAuth;
            // The OAuth prompt is cleared only when this launch still owns the overlay. If a newer
            // session has started, clearing it here would wipe that session's prompt.
            if (!isSessionSuperseded() && !(isNewSessionStarted?.Invoke() ?? false))
                _overlays.SetOAuthBrowserPrompt(null);
        }

        // --- Cancellation ---
        if (ct.IsCancellationRequested)
        {
            // When a new session has already started it owns the backdrop.
            // Hiding here would flash the backdrop off.
            if (!(isNewSessionStarted?.Invoke() ?? false))
                _overlays.HideLauncherBackdrop();
            // The "new session started" check is passed as the reaper's superseded test, so a
            // newer launch stops the reaper. With no callback, the reaper runs until its own
            // timeout.
            await RunCancelReaperAsync(game, baselineHandles, launchedPid, launchedProcessName, ctx, isNewSessionStarted ?? (() => false));
            return new WindowWatchResult(true, null, ctx.UacNotified, ctx.History.LauncherModeActive);
        }

        if (ctx.Detected != null)
            return await FinalizeDetectedGameAsync(game, ctx, onOverlayReady, ct);

        // Timed out waiting for the game main window. Do NOT hide the backdrop or tear down the session.
        // External launchers (EA app, Ubisoft, etc.) may still be open and relaunch the game
        // outside playnite.exe process tree. Keeping the backdrop active prevents orphan game
        // windows during handoff.
        if (ctx.UacNotified)
        {
            _log.Log("window",
                $"Window wait ended after UAC prompt for '{game.Name}' — keeping backdrop & session alive.");
        }
        else if (ctx.History.LauncherModeActive || ctx.History.PresentedDialogs.Count > 0)
        {
            _log.Log("window",
                $"External launcher wait timed out for '{game.Name}' — keeping backdrop & session alive.");
        }
        else
        {
            ctx.BackdropHandle = _overlays.ShowLauncherBackdrop(
                game.Id,
                game.Name,
                game.ResolveBackdropUrl(),
                game.Name,
                BackdropMode.Loading);
            _log.Log("window",
                $"Timed out waiting for fullscreen window of '{game.Name}' — keeping interactive backdrop active and notifying game_ready fallback.");
            if (!noNotify && !ctx.EarlyGameReadySent)
            {
                // The timeout fallback notification is also sent with CancellationToken.None.
                await _ha.SendEventAsync(
                    new Dictionary<string, object> { ["event"] = "game_ready", ["game"] = game.Id, ["reason"] = "timeout" },
                    session.LaunchId,
                    CancellationToken.None);
            }
        }

        return new WindowWatchResult(false, null, ctx.UacNotified, ctx.History.LauncherModeActive);
    }

    // --- Watch-loop step helpers ----------------------------------------------------------

    /// <summary>Detects a UAC (consent.exe) prompt and presents the backdrop behind it,
    /// minimising everything else so the prompt is fully visible on the primary monitor.</summary>
    private async Task TryHandleUacAsync(
        GameEntry game, ActiveSession session, WatchContext ctx, Action? onOverlayReady, CancellationToken ct)
    {
        // UAC handling runs at most once per watch. After the first consent.exe sighting, later
        // ticks return here.
        if (ctx.UacNotified) return;
        var consent = _processes.GetProcessesByName("consent").FirstOrDefault();
        if (consent == null) return;

        ctx.Phase = WatchPhase.UacPrompt;
        ctx.UacNotified = true;
        ctx.History.UacActive = true;
        ctx.History.StartingNotified = true;
        // EarlyGameReadySent is set even when notifications are off, so no later path sends a
        // second game_ready after the uac_prompt one.
        ctx.EarlyGameReadySent = true;
        session.Phase = SessionPhase.UacPrompt;
        ctx.BackdropHandle = _overlays.ShowLauncherBackdrop(game.Id, game.Name, game.ResolveBackdropUrl(), game.Name, BackdropMode.Loading);

        // The consent prompt and its PID are excluded, and demoteToolWindows is false, so the UAC window
        // stays on top of the backdrop.
        _windows.MinimizeOtherWindowsOnPrimaryMonitor(consent.MainWindowHandle, consent.Pid, onlyHandles: null, demoteToolWindows: false);
        _log.Log("window", $"UAC prompt detected (consent.exe PID {consent.Pid}) for '{game.Name}' — keeping backdrop behind UAC and releasing loader early");

        onOverlayReady?.Invoke();

        if (!ctx.NoNotify)
        {
            await _ha.SendEventAsync(
                new Dictionary<string, object> { ["event"] = "game_ready", ["game"] = game.Id, ["reason"] = "uac_prompt", ["process"] = "consent" },
                ctx.LaunchId,
                ct);
        }

        // A UAC prompt guarantees at least 60 s from now to answer it. A later deadline is never
        // shortened.
        var uacDeadline = _clock.UtcNow.AddSeconds(60);
        if (uacDeadline > ctx.DeadlineUtc) ctx.DeadlineUtc = uacDeadline;
    }

    private (int MinWidth, int MinHeight) GetFullscreenThreshold()
    {
        var bounds = _windows.GetPrimaryScreenBounds();
        // The fullscreen threshold is 88% of the primary screen in each axis, so a window that
        // fills the TV with small borders still counts. For example, 1920x1080 gives 1689x950 and
        // 3840x2160 gives 3379x1900. A width under 800 falls back to a fixed 1920, and a height
        // under 600 falls back to 1000.
        var w = bounds.Width   >= 800 ? (int)(bounds.Width  * 0.88) : 1920;
        var h = bounds.Height  >= 600 ? (int)(bounds.Height * 0.88) : 1000;
        return (w, h);
    }

    /// <summary>
    /// Decides which process name to watch for an HWND belonging to the launched game.
    /// Returns null when the name would be unreliable — the platform launcher process
    /// (e.g. EAAppLauncher.exe) handing off — so dialogs are not promoted to fullscreen.
    /// </summary>
    private string? ResolveEffectiveProcessName(string? launchedProcessName, ActiveSession session, WatchContext ctx)
    {
        // Once a visible interactive dialog has been presented, stop watching a process
        // name, so a loader/relaunch process spawned after the user chooses Play does not
        // pull the presented dialog out of presentation mode.
        if (ctx.History.PresentedDialogs.Count > 0) return null;

        // Follow runner-switches (Proton bridge -> game exe) as soon as
        // the session learns the new name, so the watched window really
        // is the game process.
        if (!string.IsNullOrWhiteSpace(session.ProcessName) &&
            !string.Equals(session.ProcessName, launchedProcessName, StringComparison.OrdinalIgnoreCase))
        {
            return session.ProcessName;
        }

        // A launch name is trusted only while no launcher mode, UAC or ignored-process rule
        // applies.
        if (!string.IsNullOrWhiteSpace(launchedProcessName))
        {
            // A known handoff stub is never promotable (even the initial launch exe).
            // A real early game process still works when the guard clauses below pass.
            if (ctx.History.LauncherModeActive || ctx.UacNotified || ProcessFilterPolicy.IsIgnoredGameWindowProcess(launchedProcessName))
                return null;

            // The session had a PID at launch but has since lost both PID and process
            // name — the original process handed off, so its name is stale.
            var hasHandoffMarker = ctx.HadInitialPid && session.Pid == 0 && string.IsNullOrWhiteSpace(session.ProcessName);

            // The session's process has exited and nothing with the launched name is
            // running any more — do not let an old EXE watcher promote a stale window.
            var launchedProcGone = session.Pid > 0 && !_processes.IsProcessAlive(session.Pid)
                && _processes.GetProcessesByName(launchedProcessName).Count == 0;
            // A name stays usable only while its process, or another process with the same name,
            // is still present.
            if (hasHandoffMarker || launchedProcGone)
                return null;

            return launchedProcessName;
        }

        // With no launch name, the session's current name is used, or null when it has none.
        return !string.IsNullOrWhiteSpace(session.ProcessName) ? session.ProcessName : null;
    }

    private bool HasActiveSpawningProcess(GameEntry game)
    {
        var procs = _processes.GetAllProcesses();
        if (WindowClassifier.FindGameProcesses(procs, game.InstallDir, game.Name).Count > 0)
            return true;

        // A running anticheat helper also counts as a spawning game.
        return procs.Any(p => ProcessFilterPolicy.IsAntiCheatProcess(p.ProcessName));
    }

    /// <summary>Gathers the window/process snapshot the pure policy needs for one watch tick.</summary>
    private WindowEvaluationContext BuildEvaluationContext(
        GameEntry game,
        IReadOnlySet<long> baselineHandles,
        string? effectiveProcessName,
        IGamePlatform? gamePlatform,
        IReadOnlyCollection<string> targetLauncherProcs,
        bool isDirectExecutableLaunch,
        WatchContext ctx)
    {
        var now = _clock.UtcNow;
        // Every visible window >= 300x200 — the single source for game/popup/splash/OAuth detection.
        var allWindows = _windows.GetLargeVisibleWindows(300, 200)
            .Select(Window.From)
            .ToList();
        var launcherWindows = targetLauncherProcs.Count > 0
            ? _windows.GetLauncherWindows(targetLauncherProcs).Select(Window.From).ToList()
            : (IReadOnlyList<Window>)Array.Empty<Window>();
        var browserWindows = _windows.GetLauncherWindows(ProcessFilterPolicy.BrowserProcesses)
            .Select(Window.From)
            .ToList();
        var gameProcessWindows = !string.IsNullOrWhiteSpace(effectiveProcessName) && !ProcessFilterPolicy.IsIgnoredGameWindowProcess(effectiveProcessName)
            ? _windows.GetLauncherWindows(new[] { effectiveProcessName }).Select(Window.From).ToList()
            : (IReadOnlyList<Window>)Array.Empty<Window>();

        // Spawning processes are only considered while launcher mode is not active.
        var hasSpawningProcess = !ctx.History.LauncherModeActive && HasActiveSpawningProcess(game);

        return new WindowEvaluationContext(
            NowUtc: now,
            LargeWindows: allWindows,
            LauncherWindows: launcherWindows,
            BrowserWindows: browserWindows,
            MinimizedGameWindows: gameProcessWindows,
            BaselineHandles: baselineHandles,
            BaselineOAuthTitles: ctx.OAuth.BaselineTitles,
            History: ctx.History,
            LaunchedProcessName: effectiveProcessName,
            ActivePlatform: gamePlatform,
            Platforms: _platforms,
            IsDirectExecutableLaunch: isDirectExecutableLaunch,
            MinFullscreenWidth: ctx.MinWinW,
            MinFullscreenHeight: ctx.MinWinH,
            Timings: Timings,
            HasSpawningProcess: hasSpawningProcess,
            HasCaptionFallback: _windows.HasWindowCaption,
            IsOnPrimaryFallback: _windows.IsWindowOnPrimaryMonitor,
            IsFullscreenAnyFallback: _windows.IsFullscreenOnAnyMonitor,
            IsFixedSizeDialogFallback: _windows.IsFixedSizeDialog);
    }

    /// <summary>Applies one <see cref="WindowEvaluationResult"/> through the real presentation
    /// machinery — backdrop visibility, "game_ready"/"game_starting" notifications, move/
    /// restore-to-fullscreen, window centering over the backdrop, and claiming the game window.</summary>
    private async Task ExecuteEvaluationAsync(
        GameEntry game,
        ActiveSession session,
        IReadOnlySet<long> baselineHandles,
        IGamePlatform? gamePlatform,
        WindowEvaluationResult evaluation,
        WatchContext ctx,
        Action? onOverlayReady,
        CancellationToken ct)
    {
        // The policy returns ONE primary decision plus independent overlay effects.
        // We branch only on the typed decision.

        // A splash that closed on THIS tick → reset the phase to Waiting.
        // Independent of the primary decision.
        if (evaluation.SplashClosedThisTick && ctx.Phase == WatchPhase.LoadingSplash)
            ctx.Phase = WatchPhase.Waiting;

        // game_starting — fire once, on the first small/early candidate window
        // (typically a loading splash) regardless of the primary decision.
        var starting = evaluation.EarlyGameCandidate;
        // game_starting is marked as sent even when notifications are off, so it is decided only
        // once per launch.
        if (starting != null && !ctx.History.StartingNotified)
        {
            ctx.History.StartingNotified = true;
            _log.Log("window", $"Early game window/splash detected ({starting.ProcessName} {starting.Width}x{starting.Height} title='{starting.Title}') — notifying game_starting");
            if (!ctx.NoNotify)
            {
                await _ha.SendEventAsync(new Dictionary<string, object>
                {
                    ["event"] = "game_starting", ["game"] = game.Id, ["reason"] = "small_window", ["process"] = starting.ProcessName,
                }, ctx.LaunchId, ct);
            }
        }

        // Stall recovery: record the restore attempt timestamp and bring a minimized
        // game window forward. Runs outside the primary decision.
        var minimizedRestore = evaluation.MinimizedGameToRestore;
        if (minimizedRestore != null)
        {
            // The restore time per handle lets the policy space out repeated restore attempts for
            // the same window.
            ctx.History.MinimizedRestoreAttemptedUtc[minimizedRestore.Handle] = _clock.UtcNow;
            _log.Log("window", $"Minimized game window detected ({minimizedRestore.ProcessName} HWND={minimizedRestore.Handle}, PID={minimizedRestore.Pid}, title='{minimizedRestore.Title}') — restoring to foreground");
            _windows.BringToForeground(minimizedRestore.Handle);
        }

        // OAuth/login browser — runs independently of the primary decision so a
        // browser window can coexist with a loading splash/launcher.
        var newOAuth = evaluation.NewOAuthBrowser;
        if (newOAuth != null)
            PresentOrHideOAuthBrowser(game, ctx, newOAuth.ToVisibleWindowInfo(), onOverlayReady);

        // --- Primary decision ---
        switch (evaluation.Primary.Kind)
        {
            case WindowDecisionKind.PresentFullscreenGame:
                {
                    // A decision without a target window leaves Detected unset, and the loop
                    // continues.
                    if (evaluation.Primary.TargetWindow is { } fsWin)
                    {
                        if (evaluation.Primary.NeedsMoveToPrimary)
                        {
                            _log.Log("window", $"Fullscreen game detected on non-primary monitor ({fsWin.ProcessName} {fsWin.Width}x{fsWin.Height}) — moving to primary TV display");
                            _windows.MakeBorderlessFullscreen(fsWin.Handle);
                            // The short pause gives the moved window time to settle before it is
                            // recorded as the detected game.
                            await _clock.DelayAsync(TimeSpan.FromMilliseconds(150), ct);
                        }
                        ctx.Detected = fsWin.ToVisibleWindowInfo();
                    }
                    break;
                }
            case WindowDecisionKind.MoveWrongMonitorFullscreenGame:
                {
                    if (evaluation.Primary.TargetWindow is { } wrongWin)
                    {
                        _log.Log("window", $"Fullscreen game detected on non-primary monitor ({wrongWin.ProcessName} {wrongWin.Width}x{wrongWin.Height} title='{wrongWin.Title}') — moving directly to primary TV display");
                        _windows.MakeBorderlessFullscreen(wrongWin.Handle);
                        // The pause serves the same settling purpose as in the fullscreen case.
                        await _clock.DelayAsync(TimeSpan.FromMilliseconds(150), ct);
                        ctx.Detected = wrongWin.ToVisibleWindowInfo();
                    }
                    break;
                }
            case WindowDecisionKind.PresentInteractiveDialog:
                if (evaluation.Primary.TargetWindow is { } d)
                    await PresentInteractiveDialogAsync(game, d.ToVisibleWindowInfo(), ctx, onOverlayReady, ct);
                break;
            case WindowDecisionKind.PromoteWindowedGame:
                if (evaluation.Primary.TargetWindow is { } w)
                    await TryPromoteWindowedGameAsync(game, w.ToVisibleWindowInfo(), ctx, onOverlayReady, ct);
                break;
            case WindowDecisionKind.PresentLoadingSplash:
                if (evaluation.Primary.TargetWindow is { } splash)
                    await PresentLoadingSplashAsync(game, splash.ToVisibleWindowInfo(), ctx, onOverlayReady, ct);
                break;
            case WindowDecisionKind.PresentExternalLauncher:
                if (evaluation.Primary.TargetWindow is { } lw)
                    await PresentExternalLauncherAsync(game, session, lw.ToVisibleWindowInfo(), evaluation.Primary.Label!, ctx, onOverlayReady, ct);
                break;
            case WindowDecisionKind.WakeMinimizedLauncher:
                if (evaluation.Primary.TargetWindow is { } m)
                {
                    ctx.History.LauncherWakeAttempted = true;
                    // A wake attempt extends the wait by 15 s so the launcher has time to appear.
                    ExtendDeadline(ctx, seconds: 15);
                    _log.Log("window", $"Minimized {evaluation.Primary.Label} launcher detected ({m.ProcessName} HWND={m.Handle}) — restoring to foreground");
                    _windows.CenterWindowOnPrimaryMonitor(m.Handle);
                    _windows.BringToForeground(m.Handle);
                }
                break;
            case WindowDecisionKind.WakeTrayLauncher:
                // A tray wake needs the platform's wake URI. Without one, this decision does
                // nothing this tick.
                if (gamePlatform != null && !string.IsNullOrEmpty(gamePlatform.TrayWakeUri))
                {
                    ctx.History.LauncherWakeAttempted = true;
                    ExtendDeadline(ctx, seconds: 15);
                    _log.Log("window", $"No visible/minimized {evaluation.Primary.Label} launcher found after {Timings.HiddenLauncherWakeDelay.TotalSeconds:0}s — waking via {gamePlatform.TrayWakeUri}");
                    // Failures to start the wake URI are ignored, and the watch keeps polling.
                    try { _processes.StartUri(gamePlatform.TrayWakeUri); }
                    catch { }
                }
                break;
            // None / WakeTrayLauncher-without-scheme: nothing to do this tick.
        }
    }

    private void ExtendDeadline(WatchContext ctx, int seconds)
    {
        // ExtendDeadline only moves the deadline later and never shortens an already longer wait.
        var extended = _clock.UtcNow.AddSeconds(seconds);
        if (extended > ctx.DeadlineUtc) ctx.DeadlineUtc = extended;
    }

    // --- Effect application helpers --------------------------------------------------------

    /// <summary>Promotes a windowed game to fullscreen (Alt+Enter, then Borderless Fullscreen
    /// fallback), or presents it as an interactive dialog if it refuses to resize.</summary>
    private async Task TryPromoteWindowedGameAsync(
        GameEntry game, VisibleWindowInfo sw, WatchContext ctx, Action? onOverlayReady, CancellationToken ct)
    {
        // The handle is recorded before trying, so the policy does not ask to promote the same
        // window again on later ticks.
        ctx.History.PromotedHandles.Add(sw.Handle);
        _log.Log("window", $"Windowed game detected ({sw.ProcessName} {sw.Width}x{sw.Height} title='{sw.Title}') — attempting Alt+Enter fullscreen");
        _windows.SendAltEnter(sw.Handle);

        var enteredFs = false;
        // Fullscreen is polled 4 times at 400 ms, so Alt+Enter gets about 1.6 s to take effect
        // before the borderless fallback is applied.
        for (int chk = 0; chk < 4; chk++)
        {
            await _clock.DelayAsync(TimeSpan.FromMilliseconds(400), ct);
            // Only a window at least the threshold size with no caption counts as fullscreen.
            if (_windows.IsWindowAtLeast(sw.Handle, ctx.MinWinW, ctx.MinWinH) && !_windows.HasWindowCaption(sw.Handle))
            {
                enteredFs = true; break;
            }
        }

        if (enteredFs)
        {
            _log.Log("window", $"Alt+Enter succeeded — {sw.ProcessName} entered fullscreen");
            ctx.Detected = sw;
            return;
        }

        _log.Log("window", $"Alt+Enter did not resize {sw.ProcessName} — applying Borderless Fullscreen fallback");
        var blOk = _windows.MakeBorderlessFullscreen(sw.Handle);
        _log.Log("window", $"Borderless Fullscreen fallback applied to {sw.ProcessName}: {blOk}");
        await _clock.DelayAsync(TimeSpan.FromMilliseconds(350), ct);

        // After the borderless fallback, size alone is checked, and only when the fallback
        // reported success.
        if (blOk && _windows.IsWindowAtLeast(sw.Handle, ctx.MinWinW, ctx.MinWinH))
        {
            ctx.Detected = sw;
            return;
        }

        _log.Log("window", $"Window {sw.ProcessName} refused fullscreen resize — presenting centered over backdrop and continuing to watch for fullscreen game");
        // A window that refuses both methods stays windowed over the backdrop, and the loop keeps
        // watching for a real fullscreen window.
        await PresentInteractiveDialogAsync(game, sw, ctx, onOverlayReady, ct);
    }

    /// <summary>Brings one backdrop + one target foreground: shows the backdrop, minimizes all
    /// other visible windows on the primary monitor, then centers the target and places the
    /// backdrop directly behind it (or, for a capture-protected target, moves it to the
    /// physical monitor).</summary>
    private void PresentSingleWindowOverBackdrop(
        GameEntry game, VisibleWindowInfo target, string backdropLabel, BackdropMode backdropMode,
        WatchContext ctx, Action? onOverlayReady, int excludePid = 0, bool centerTarget = true, bool captureProtected = false)
    {
        ctx.BackdropHandle = _overlays.ShowLauncherBackdrop(
            game.Id, game.Name, game.ResolveBackdropUrl(), backdropLabel, backdropMode);

        // demoteToolWindows is false here; the backdrop is stacked explicitly below.
        _windows.MinimizeOtherWindowsOnPrimaryMonitor(target.Handle, excludePid, onlyHandles: null, demoteToolWindows: false);

        if (captureProtected)
        {
            // Capture-protected (DRM) windows reject the app-owned backdrop, so there is no
            // backdrop to stack behind them — just keep the target on the physical PC monitor.
            _windows.CenterWindowOnPhysicalMonitor(target.Handle);
        }
        else
        {
            // Ordering matters: center first (resize/move), then place directly behind the target.
            // Placing first then centering re-activates the target and pops it to the top.
            if (centerTarget) _windows.CenterWindowOnPrimaryMonitor(target.Handle);
            // A zero backdrop handle means the overlay gave no window, so stacking is skipped.
            if (ctx.BackdropHandle != 0)
                _windows.PlaceBackdropBehind(ctx.BackdropHandle, target.Handle);
        }

        _windows.BringToForeground(target.Handle);
        // The overlay is signalled ready only after the target is in front.
        onOverlayReady?.Invoke();
    }

    private async Task PresentInteractiveDialogAsync(
        GameEntry game, VisibleWindowInfo dialog, WatchContext ctx, Action? onOverlayReady, CancellationToken ct)
    {
        // HashSet.Add returns false for a handle already presented, so each dialog is shown over
        // the backdrop once per launch, not on every tick.
        if (!ctx.History.PresentedDialogs.Add(dialog.Handle)) return;

        // Presenting a dialog leaves launcher mode and allows a new wake attempt.
        ctx.History.LauncherModeActive = false;
        ctx.History.LauncherWakeAttempted = false;
        _log.Log("window", $"Interactive pre-game dialog/configurator detected ({dialog.ProcessName} {dialog.Width}x{dialog.Height} title='{dialog.Title}') — presenting over backdrop instead of promoting to borderless");
        PresentSingleWindowOverBackdrop(game, dialog, game.Name, BackdropMode.ExternalLauncher, ctx, onOverlayReady, centerTarget: true);

        if (!ctx.NoNotify && !ctx.EarlyGameReadySent)
        {
            ctx.EarlyGameReadySent = true;
            await _ha.SendEventAsync(new Dictionary<string, object>
            {
                ["event"] = "game_ready", ["game"] = game.Id, ["reason"] = "config_dialog", ["process"] = dialog.ProcessName,
            }, ctx.LaunchId, ct);
        }
        // A dialog gets up to 180 s for the user to choose before the wait times out.
        ExtendDeadline(ctx, seconds: 180);
    }

    private async Task PresentLoadingSplashAsync(
        GameEntry game, VisibleWindowInfo splash, WatchContext ctx, Action? onOverlayReady, CancellationToken ct)
    {
        // Entering splash mode clears launcher mode, and resets the last-close time so the splash
        // counts as open.
        ctx.Phase = WatchPhase.LoadingSplash;
        ctx.History.InLoadingSplash = true;
        ctx.History.LauncherModeActive = false;
        ctx.History.LauncherWakeAttempted = false;
        ctx.SawLoadingSplash = true;
        ctx.History.LastSplashClosedUtc = null;
        // The splash deadline is 60 s from the start of the wait, not from now. A splash seen at
        // 50 s guarantees only about 10 more seconds, and an already later deadline is kept.
        var splashDeadline = ctx.History.WaitStartUtc.AddSeconds(60);
        if (splashDeadline > ctx.DeadlineUtc) ctx.DeadlineUtc = splashDeadline;
        _log.Log("window", $"Loading splash detected ({splash.ProcessName} {splash.Width}x{splash.Height} title='{splash.Title}'{splash.FormatDiagnosticFlags()}) — presenting over loading backdrop");

        PresentSingleWindowOverBackdrop(
            game, splash, splash.ProcessName, BackdropMode.Loading, ctx, onOverlayReady,
            excludePid: 0,
            centerTarget: splash.Width < ctx.MinWinW || splash.Height < ctx.MinWinH);

        if (!ctx.NoNotify && !ctx.EarlyGameReadySent)
        {
            ctx.EarlyGameReadySent = true;
            await _ha.SendEventAsync(new Dictionary<string, object>
            {
                ["event"] = "game_ready", ["game"] = game.Id, ["reason"] = "loading_splash", ["process"] = splash.ProcessName,
            }, ctx.LaunchId, ct);
        }
    }

    private async Task PresentExternalLauncherAsync(
        GameEntry game, ActiveSession session, VisibleWindowInfo lw, string label,
        WatchContext ctx, Action? onOverlayReady, CancellationToken ct)
    {
        if (!ctx.History.LauncherModeActive)
        {
            ctx.Phase = WatchPhase.ExternalLauncher;
            ctx.History.LauncherModeActive = true;
            session.Phase = SessionPhase.ExternalLauncher;
            // A window that refuses app-set capture exclusion (e.g. DRM-protected launcher
            // windows) has to stay on the PC monitor. Prefer the policy's evidence; the
            // structural probe is the fallback when the policy has none.
            bool launcherProtected = lw.IsCaptureProtected ?? _windows.IsCaptureProtected(lw.Handle);
            var launcherBackdrop = launcherProtected ? BackdropMode.ExternalLauncher : BackdropMode.Loading;
            _log.Log("window", $"External launcher detected ({lw.ProcessName} {lw.Width}x{lw.Height} title='{lw.Title}', drm={launcherProtected}{lw.FormatDiagnosticFlags()}) — presenting '{label}' over backdrop");

            // Show the OAuth browser prompt when a browser is waiting to be revealed.
            if (ctx.OAuth.PendingHandle != 0 && !string.IsNullOrWhiteSpace(ctx.OAuth.PendingBrowserName))
                _overlays.SetOAuthBrowserPrompt(ctx.OAuth.PendingBrowserName);

            PresentSingleWindowOverBackdrop(
                game, lw, label, launcherBackdrop, ctx, onOverlayReady,
                excludePid: lw.Pid, centerTarget: !launcherProtected,
                captureProtected: launcherProtected);
            // The last centered size per launcher handle lets the policy tell whether a launcher
            // later grew and needs re-centering.
            ctx.History.CenteredLauncherSizes[lw.Handle] = new WindowSize(lw.Width, lw.Height);

            // A browser the user already revealed is re-centered over the backdrop again, unless
            // it is the launcher itself.
            if (ctx.OAuth.RevealedHandle != 0 && ctx.OAuth.RevealedHandle != lw.Handle)
                CenterRevealedOAuthBrowser(ctx, ctx.OAuth.RevealedHandle);

            if (!ctx.NoNotify && !ctx.EarlyGameReadySent)
            {
                ctx.EarlyGameReadySent = true;
                await _ha.SendEventAsync(new Dictionary<string, object>
                {
                    ["event"] = "game_ready", ["game"] = game.Id, ["reason"] = "external_launcher", ["process"] = lw.ProcessName, ["launcher"] = label,
                }, ctx.LaunchId, ct);
            }
            // The first launcher presentation grants up to 180 s for the user to act in it.
            ExtendDeadline(ctx, seconds: 180);
        }
        else
        {
            // Later ticks in launcher mode only re-center and restack; no event is sent and the
            // deadline is not extended.
            _log.Log("window", $"External launcher window update ({lw.ProcessName} {lw.Width}x{lw.Height} title='{lw.Title}') — re-centering on VDD");
            _windows.CenterWindowOnPrimaryMonitor(lw.Handle);
            if (ctx.BackdropHandle != 0)
                _windows.PlaceBackdropBehind(ctx.BackdropHandle, lw.Handle);
            _windows.BringToForeground(lw.Handle);
            ctx.History.CenteredLauncherSizes[lw.Handle] = new WindowSize(lw.Width, lw.Height);

            if (ctx.OAuth.RevealedHandle != 0 && ctx.OAuth.RevealedHandle != lw.Handle)
                CenterRevealedOAuthBrowser(ctx, ctx.OAuth.RevealedHandle);
        }
    }

    /// <summary>User explicitly opted in to revealing a (possibly captured) OAuth browser.</summary>
    private void RevealPendingOAuthBrowser(WatchContext ctx, long handle)
    {
        // The prompt is cleared first, since the user has acted on it.
        _overlays.SetOAuthBrowserPrompt(null);
        _log.Log("window", $"User opted in to reveal OAuth browser (HWND={handle}) — centering on VDD at 2/3 screen size over backdrop");
        CenterRevealedOAuthBrowser(ctx, handle);
        // Sentinel size forces the grow-only rule to re-center at the 2/3 target on the
        // next watch tick if the browser resizes.
        ctx.History.CenteredLauncherSizes[handle] = new WindowSize(0, 0);
    }

    /// <summary>Reveal an OAuth browser at 2/3 screen size, centred on the TV display,
    /// with the backdrop directly behind it.</summary>
    private void CenterRevealedOAuthBrowser(WatchContext ctx, long handle)
    {
        // The browser is sized to 2/3 of the TV in each axis.
        _windows.CenterWindowOnPrimaryMonitor(handle, 2.0 / 3.0, 2.0 / 3.0);
        if (ctx.BackdropHandle != 0)
            _windows.PlaceBackdropBehind(ctx.BackdropHandle, handle);
        _windows.BringToForeground(handle);
    }

    private void PresentOrHideOAuthBrowser(
        GameEntry game, WatchContext ctx, VisibleWindowInfo bw, Action? onOverlayReady)
    {
        ctx.History.HandledOAuthHandles.Add(bw.Handle);
        ctx.OAuth.MarkDetected(bw);

        // OAuth can appear before any backdrop exists. In that case a launcher-style backdrop is
        // raised and the overlay is signalled ready.
        if (ctx.BackdropHandle == 0)
        {
            var platform = _platforms.ResolveForGame(game);
            var label = platform?.DisplayName ?? game.Name;
            ctx.BackdropHandle = _overlays.ShowLauncherBackdrop(
                game.Id, game.Name, game.ResolveBackdropUrl(), label, BackdropMode.ExternalLauncher);
            onOverlayReady?.Invoke();
        }

        // Detecting OAuth extends the wait by the policy's OAuth extension so the user has time to
        // sign in.
        ExtendDeadline(ctx, seconds: (int)OAuthBrowserPolicy.OAuthWaitExtension.TotalSeconds);

        // Only a visible browser on the TV is moved. A minimized or off-TV browser stays where it
        // is.
        if (!bw.IsMinimized && _windows.IsWindowOnPrimaryMonitor(bw.Handle))
        {
            _log.Log("window", $"OAuth browser login detected on TV display ({bw.ProcessName} title='{bw.Title}') — moving off TV display for privacy and offering opt-in reveal");
            _windows.MoveWindowOffPrimaryMonitor(bw.Handle);
        }
        else
            _log.Log("window", $"OAuth browser login detected off TV display ({bw.ProcessName} title='{bw.Title}', minimized={bw.IsMinimized}) — keeping off TV for privacy and offering opt-in reveal");

        // Offer the user an opt-in reveal. This never reveals automatically — the browser
        // stays off the TV until the user asks for it.
        _overlays.SetOAuthBrowserPrompt(bw.ProcessName);
    }

    private async Task<WindowWatchResult> FinalizeDetectedGameAsync(
        GameEntry game, WatchContext ctx, Action? onOverlayReady, CancellationToken ct)
    {
        // This is only called after the loop broke with Detected set, so it is non-null here.
        var detected = ctx.Detected!;
        // The game window itself is detected: the caller's game_ready step runs here as well.
        onOverlayReady?.Invoke();

        // The starting notification is sent here only if no early candidate already triggered it.
        if (!ctx.History.StartingNotified && !ctx.NoNotify)
        {
            ctx.History.StartingNotified = true;
            // Direct early notification for fast games that bypass the early-candidate check
            await _ha.SendEventAsync(new Dictionary<string, object>
            {
                ["event"] = "game_starting", ["game"] = game.Id, ["reason"] = "fullscreen_detected", ["process"] = detected.ProcessName,
            }, ctx.LaunchId, ct);
        }

        // This waits for the first frame to settle. A cancel during this wait closes the
        // just-detected game, because the launch no longer wants it.
        try { await _clock.DelayAsync(Timings.FirstFrameSettleDelay, ct); }
        catch (OperationCanceledException)
        {
            _overlays.HideLauncherBackdrop();
            _log.Log("window", $"Launch cancelled right as window appeared — closing {detected.ProcessName} (PID {detected.Pid})");
            await _processes.CloseGracefullyOrKillAsync(detected.Pid, detected.ProcessName, 1200);
            return new WindowWatchResult(true, null, ctx.UacNotified, ctx.History.LauncherModeActive);
        }

        ctx.Phase = WatchPhase.GameDetected;
        _log.Log("window", $"Fullscreen game window detected: {detected.ProcessName} ({detected.Width}x{detected.Height}) title='{detected.Title}'{detected.FormatDiagnosticFlags()}");

        // The backdrop becomes the passive session background only after the settle delay, so a
        // cancelled launch never shows it.
        _overlays.TransitionBackdropToPassive();

        // The backdrop is kept directly behind the game so other windows cannot show between them.
        if (ctx.BackdropHandle != 0)
            _windows.PlaceBackdropBehind(ctx.BackdropHandle, detected.Handle);

        // Minimize the other windows on the primary monitor (e.g. launcher windows) so
        // they cannot stack above the game.
        var minimizeResult = _windows.MinimizeOtherWindowsOnPrimaryMonitor(detected.Handle, detected.Pid, onlyHandles: null, demoteToolWindows: true);
        if (minimizeResult.Count > 0)
        {
            _log.Log("window", "Minimized windows on primary (VDD) monitor: " + string.Join(", ", minimizeResult));
            // A short pause after minimizing lets those windows leave before the game is focused.
            // A cancel here closes the game as well.
            try { await _clock.DelayAsync(TimeSpan.FromMilliseconds(150), ct); }
            catch (OperationCanceledException)
            {
                _overlays.HideLauncherBackdrop();
                _log.Log("window", $"Launch cancelled during pre-focus settle — closing {detected.ProcessName} (PID {detected.Pid})");
                await _processes.CloseGracefullyOrKillAsync(detected.Pid, detected.ProcessName, 1200);
                return new WindowWatchResult(true, null, ctx.UacNotified, ctx.History.LauncherModeActive);
            }
        }

        // No resumed game is passed, so this only finds, cleans up and focuses the window and
        // never raises a dialog backdrop.
        FocusGameAndCleanPrimaryDisplay(detected.Handle, detected.Pid);

        // After a launcher-mediated launch (loading splash / external launcher) the game
        // window may still be settling, so focus it once more after a short delay.
        if (ctx.SawLoadingSplash || ctx.History.LauncherModeActive)
        {
            // A game started from a splash or external launcher gets a second focus after 800 ms,
            // since the launcher may take focus back meanwhile.
            try { await _clock.DelayAsync(TimeSpan.FromMilliseconds(800), ct); }
            catch (OperationCanceledException)
            {
                _overlays.HideLauncherBackdrop();
                _log.Log("window", $"Launch cancelled during post-launcher settle — closing {detected.ProcessName} (PID {detected.Pid})");
                await _processes.CloseGracefullyOrKillAsync(detected.Pid, detected.ProcessName, 1200);
                return new WindowWatchResult(true, null, ctx.UacNotified, ctx.History.LauncherModeActive);
            }
            FocusGameAndCleanPrimaryDisplay(detected.Handle, detected.Pid);
        }

        if (!ctx.EarlyGameReadySent && !ctx.NoNotify)
        {
            ctx.EarlyGameReadySent = true;
            // The final game_ready uses CancellationToken.None, so the notification is still sent
            // once the window is claimed.
            await _ha.SendEventAsync(new Dictionary<string, object>
            {
                ["event"] = "game_ready", ["game"] = game.Id, ["reason"] = "window_detected", ["process"] = detected.ProcessName,
            }, ctx.LaunchId, CancellationToken.None);
        }

        return new WindowWatchResult(false, detected, ctx.UacNotified, ctx.History.LauncherModeActive);
    }

    /// <summary>If we cancelled before the game window ever appeared, keeps watching briefly and
    /// closes any new game window that opens after cancellation (single launch lock protection).</summary>
    private async Task RunCancelReaperAsync(
        GameEntry game,
        IReadOnlySet<long> baselineHandles,
        int launchedPid,
        string? launchedProcessName,
        WatchContext ctx,
        Func<bool> isSessionSuperseded)
    {
        _log.Log("window", $"Executing cancel cleanup for '{game.Name}' (pid={launchedPid}, proc={launchedProcessName}, launcherMode={ctx.History.LauncherModeActive})");
        // In launcher mode the launched process is the external launcher the user may still need,
        // so cancel cleanup closes nothing and the reaper does not run.
        if (ctx.History.LauncherModeActive) return;

        var closed = await _processes.CloseGracefullyOrKillAsync(launchedPid, launchedProcessName, 1200);
        if (!closed)
        {
            // If the launched process could not be closed, a window already detected is tried
            // next.
            if (ctx.Detected is { Pid: > 0 })
                closed = await _processes.CloseGracefullyOrKillAsync(ctx.Detected.Pid, ctx.Detected.ProcessName, 1200);
        }

        // A zero or negative CancelReaperTimeout turns the late-window watch off. Once something
        // was closed, there is nothing left to catch.
        if (closed || CancelReaperTimeout <= TimeSpan.Zero) return;
        _log.Log("window", $"Game process not open yet — watching up to {CancelReaperTimeout.TotalSeconds:F0}s to auto-close late window");
        var catchDeadline = _clock.UtcNow + CancelReaperTimeout;
        while (_clock.UtcNow < catchDeadline)
        {
            // This uses CancellationToken.None because the reaper only runs after the watch token
            // was cancelled; passing that token would throw at once.
            await _clock.DelayAsync(PollInterval, CancellationToken.None);
            if (isSessionSuperseded())
            {
                _log.Log("window", $"New session started during cancel reaper — aborting reaper for '{game.Name}'");
                return;
            }

            // The launched process is only retried by name when a name is known. An empty name
            // would skip the PID close entirely.
            var killed = !string.IsNullOrWhiteSpace(launchedProcessName)
                && await _processes.CloseGracefullyOrKillAsync(launchedPid, launchedProcessName, 1200);
            if (killed) return;

            foreach (var w in _windows.GetLargeVisibleWindows(640, 480))
            {
                // A late window counts only if it was not open before the launch, does not belong
                // to an ignored or reaper-skipped process, and has a real PID. Only the first
                // match is closed before returning.
                if (!baselineHandles.Contains(w.Handle)
                    && !ProcessFilterPolicy.IsIgnoredGameWindowProcess(w.ProcessName)
                    && !ProcessFilterPolicy.CancelReaperExtraSkip.Contains(w.ProcessName)
                    && w.Pid > 0)
                {
                    _log.Log("window", $"Caught late-opening cancelled game window: {w.ProcessName} (PID {w.Pid}) — closing immediately");
                    await _processes.CloseGracefullyOrKillAsync(w.Pid, w.ProcessName, 1200);
                    return;
                }
            }
        }
    }
}
