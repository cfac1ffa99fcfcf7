/*
 * Runs SessionCoordinator launch and stop flows over Pc, a single class that implements every
 * Windows-facing port with in-memory state. Pc records each side effect as a string in Calls and
 * each Home Assistant event in HaEvents, so tests assert on entries such as "vdd:True" or
 * "close:4242". The game window appears 300 ms after StartExecutable, so launches that watch for a
 * window see it missing first. Tests that must not wait use WindowTimeoutSec 0 or a zero
 * VddSettleDelay. Further tests cover fast resume, stale-session recovery, the Apollo close
 * breaker under a settable clock, and the pure OAuth-browser, process-filter and
 * window-presentation policies.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Domain;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Platforms;
using TvGameLauncher.Core.Policies;
using TvGameLauncher.Core.Services;
using Xunit;

namespace TvGameLauncher.Tests;

/// <summary>
/// Launching a game on the TV and ending the session (jobs 4, 6, 26) through SessionCoordinator as
/// Program builds it: the real watch, launch strategy, monitors and state tracker, with only the
/// Windows ports doubled by <see cref="Pc"/>.
/// </summary>
public sealed class LaunchSessionTests
{
    /// <summary>
    /// The pid and window handle Pc reports for the game process; assertions build expected call
    /// strings from them.
    /// </summary>
    const int GamePid = 4242;
    const long GameHwnd = 0x500;
    /// <summary>
    /// The only catalog entry; ResolveGame matches it by id or by name.
    /// </summary>
    static readonly GameEntry Game = new()
    {
        Id = "standin-1", Name = "Stand-in Game",
        LaunchExe = new LaunchExecutable { Path = @"C:\Games\StandIn\StandIn.exe" },
    };

    [Fact]
    public async Task Launching_a_game_walks_to_ready_and_stopping_restores_the_pc()
    {
        var pc = new Pc();
        var tracker = new ConsoleStateTracker(pc);
        var states = new ConcurrentQueue<string>();
        // Each state change is recorded as status:game:pid, in order, for comparison with the
        // expected walk.
        tracker.StateChanged += s => states.Enqueue($"{s.Status}:{s.GameName}:{s.Pid}");
        // The same Pc object fills all eight port parameters.
        using var coordinator = new SessionCoordinator(pc, pc, pc, pc, pc, pc, pc, pc, stateTracker: tracker);

        var launched = await coordinator.ExecuteAsync(CommandParser.Parse(["standin-1"]));

        Assert.Equal(new CommandResult(0, "Launched"), launched);
        // The pid is 0 while preparing because no process exists yet; it is 4242 from the window
        // wait onward.
        Assert.Equal(new[]
        {
            "preparing_game:Stand-in Game:0", "waiting_game_window:Stand-in Game:4242",
            "game_ready:Stand-in Game:4242", "ready:Stand-in Game:4242",
        }, states);
        // The launch id comes from the tracker's snapshot; both HA events must carry the same id.
        string launchId = tracker.Snapshot.LaunchId;
        Assert.Equal(new[] { $"game_starting:{launchId}", $"game_ready:{launchId}" }, pc.HaEvents);
        Assert.Contains("vdd:True", pc.Calls);
        Assert.Contains("banner:Stand-in Game", pc.Calls);
        Assert.Contains("backdrop:SessionBackground", pc.Calls);
        Assert.Contains($"focus:{GameHwnd}", pc.Calls);
        Assert.Contains("played:standin-1", pc.Calls);

        var stopped = await coordinator.ExecuteAsync(CommandParser.Parse(["__stop__"]));

        Assert.Equal(new CommandResult(0, "Session stopped"), stopped);
        Assert.Contains($"close:{GamePid}", pc.Calls);
        Assert.Contains("vdd:False", pc.Calls);
        Assert.Contains("hide_backdrop", pc.Calls);
        // A stop through the __stop__ command reports moonlight_quit as its reason.
        Assert.Equal($"session_stopped:{launchId}:moonlight_quit", pc.HaEvents.Last());
        Assert.Equal("idle", tracker.Snapshot.Status);
        Assert.Null(coordinator.CurrentSession);
        // The last active-session snapshot saved is "none", so no session is left on disk after
        // the stop.
        Assert.Equal("snapshot:none", pc.Calls.Last(c => c.StartsWith("snapshot:")));
    }

    [Fact]
    public async Task Another_window_in_front_turns_the_banner_into_the_return_toast_and_holding_start_brings_the_game_back()
    {
        var pc = new Pc();
        var pad = new GamepadSnapshot(true, GamepadButtons.None);
        // The lambda reads the captured pad variable on every call, so reassigning pad later
        // changes what the coordinator sees.
        using var coordinator = new SessionCoordinator(pc, pc, pc, pc, pc, pc, pc, pc, readGamepad: () => pad);
        await coordinator.ExecuteAsync(CommandParser.Parse(["standin-1"]));
        // Clearing the launch calls makes the waits below match only calls made after the focus
        // loss.
        lock (pc.Calls) pc.Calls.Clear();

        // The foreground window now belongs to another process; BringToForeground clears this
        // flag.
        pc.OtherWindowInFront = true;
        await pc.WaitForCallAsync("banner:" + GameFocusMonitor.FocusLossToastMessage);
        pad = new GamepadSnapshot(true, GamepadButtons.Start);
        await pc.WaitForCallAsync($"focus:{GameHwnd}");
        // Once the game is refocused, the banner goes back to the game name.
        await pc.WaitForCallAsync("banner:Stand-in Game");
    }

    [Fact]
    public async Task The_desktop_tile_launched_over_http_streams_the_desktop()
    {
        using var host = new ServerTestHost();
        // The caller supplies its own launch_id; the reply echoes it, reports resumed false and
        // includes a non-empty pair token.
        var launch = JsonDocument.Parse(await (await host.Http.PostAsJsonAsync("/api/launch", new { game = "__desktop__", launch_id = "L-desk" })).Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(("L-desk", false), (launch.GetProperty("launch_id").GetString(), launch.GetProperty("resumed").GetBoolean()));
        Assert.False(string.IsNullOrEmpty(launch.GetProperty("pair_token").GetString()));

        JsonElement status = default;
        // The loop runs the delay in its increment, so it polls /api/status up to 100 times, 30 ms
        // apart, about 3 s in all, until the status is ready.
        for (int i = 0; i < 100; i++, await Task.Delay(30))
        {
            status = JsonDocument.Parse(await host.Http.GetStringAsync("/api/status")).RootElement;
            if (status.GetProperty("status").GetString() == "ready") break;
        }
        Assert.Equal(("ready", "__desktop__", "L-desk"),
            (status.GetProperty("status").GetString(), status.GetProperty("target").GetString(), status.GetProperty("launch_id").GetString()));
    }

    [Fact]
    public async Task A_session_ends_with_the_reason_of_what_stopped_it()
    {
        var pc = new Pc();
        // Short settle and poll intervals let the session monitor notice an exit within tens of
        // milliseconds; VddSettleDelay is zero for the same reason.
        using var coordinator = new SessionCoordinator(pc, pc, pc, pc, pc, pc, pc, pc,
            sessionMonitor: new SessionMonitor(pc, pc, pc, pc) { InitialSettleDelay = TimeSpan.FromMilliseconds(50), PollInterval = TimeSpan.FromMilliseconds(20) })
        { VddSettleDelay = TimeSpan.Zero };
        // WindowTimeoutSec 0 skips the window watch, which gives the "no window watch" message
        // below.
        var launch = new LauncherCommand(CommandKind.LaunchGame, "standin-1", WindowTimeoutSec: 0);

        Assert.Equal("Launched (no window watch)", (await coordinator.ExecuteAsync(launch)).Message);
        pc.RaiseBackdropCancel();   // too late once the game runs: ignored
        pc.RaiseStopHotkey();
        // NextStopAsync waits for the next session_stopped event; the reason is its last segment.
        Assert.EndsWith(":pc_hotkey", await pc.NextStopAsync());
        Assert.Contains($"close:{GamePid}", pc.Calls);

        await coordinator.ExecuteAsync(launch);
        pc.Calls.Clear();
        pc.ExitGame();              // the game quits by itself: nothing left to close
        Assert.EndsWith(":game_exited", await pc.NextStopAsync());
        // The game had already exited, so nothing is closed.
        Assert.DoesNotContain(pc.Calls, c => c.StartsWith("close:"));

        Assert.Equal(new CommandResult(0, "Session stopped"), await coordinator.StopSessionAsync(true, false, "api_stop"));
        Assert.EndsWith(":api_stop", await pc.NextStopAsync());
        // Three sessions have stopped so far: by hotkey, by game exit and by API.
        Assert.Equal(3, pc.HaEvents.Count(e => e.StartsWith("session_stopped")));

        // Holding B on the backdrop cancels a launch that is still waiting for its window.
        pc.WindowNeverShows = true;
        // The launch is started without awaiting. WindowNeverShows keeps it waiting for a window,
        // and the loop waits until the session has the game's pid.
        var waiting = coordinator.ExecuteAsync(CommandParser.Parse(["standin-1"]));
        while (coordinator.CurrentSession?.Pid != GamePid) await Task.Delay(20);
        pc.RaiseBackdropCancel();
        Assert.EndsWith(":backdrop_cancel", await pc.NextStopAsync());
        // The awaited launch finishes as cancelled rather than failed.
        Assert.Equal(new CommandResult(0, "Launch cancelled"), await waiting);

        // A name the catalog does not know gives exit code 2.
        Assert.Equal(new CommandResult(2, "Game not found: Nope"), await coordinator.ExecuteAsync(CommandParser.Parse(["Nope"])));
    }

    [Fact]
    public async Task The_apollo_close_breaker_opens_on_failures_and_a_cancelled_probe_leaves_the_probe_to_the_next_stop()
    {
        var clock = new StepClock();
        var apollo = new FlakyApollo { Fail = true };
        var closer = new ResilientStreamingSessionCloser(apollo, new ResilienceRegistry(clock, new NullLog()));
        // Two failing calls each throw HttpRequestException and open the breaker.
        for (var i = 0; i < 2; i++)
            await Assert.ThrowsAsync<HttpRequestException>(() => closer.CloseActiveSessionAsync());
        apollo.Fail = false;
        // While the breaker is open the call returns false without reaching the closer; Calls
        // stays at 2.
        Assert.False(await closer.CloseActiveSessionAsync());
        Assert.Equal(2, apollo.Calls);

        // Moving the settable clock forward by the open duration ends the open period.
        clock.UtcNow += ResiliencePolicyOptions.DefaultApollo.OpenDuration;
        // A call with a token that is already cancelled throws without reaching the closer, and
        // the call after it still gets through: Calls goes from 2 to 3 only once that call
        // succeeds.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => closer.CloseActiveSessionAsync(new CancellationToken(true)));
        Assert.True(await closer.CloseActiveSessionAsync());
        Assert.Equal(3, apollo.Calls);
    }

    /// <summary>
    /// Time moves only when a test sets UtcNow; DelayAsync still waits in real time.
    /// </summary>
    sealed class StepClock : IClock
    {
        public DateTime UtcNow { get; set; } = new(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        public Task DelayAsync(TimeSpan delay, CancellationToken ct = default) => Task.Delay(delay, ct);
    }

    sealed class FlakyApollo : IStreamingSessionCloser
    {
        public bool Fail;
        public int Calls;
        public Task<bool> CloseActiveSessionAsync(CancellationToken ct = default)
        {
            Calls++;
            // The throw expression throws from the method itself before any task is returned, and
            // Calls is counted first.
            return Fail ? throw new HttpRequestException("apollo down") : Task.FromResult(true);
        }
        public Task WarmUpAsync(CancellationToken ct = default) => Task.CompletedTask;
    }

    [Fact]
    public async Task The_same_game_is_resumed_not_started_again()
    {
        var pc = new Pc();
        // The resume test never waits for a window, so the VDD settle delay is zero.
        using var coordinator = new SessionCoordinator(pc, pc, pc, pc, pc, pc, pc, pc) { VddSettleDelay = TimeSpan.Zero };
        var launch = new LauncherCommand(CommandKind.LaunchGame, "standin-1", WindowTimeoutSec: 0);
        await coordinator.ExecuteAsync(launch);

        // Fast resume succeeds only for the game id of the running session.
        Assert.True(coordinator.TryFastResume("standin-1"));
        Assert.False(coordinator.TryFastResume("other-game"));
        Assert.Equal(new CommandResult(0, "Resumed running game"), await coordinator.ExecuteAsync(launch));
        // Only one start call was made: the second launch resumed the running process.
        Assert.Single(pc.Calls, c => c.StartsWith("start:"));
        Assert.Equal(GamePid, coordinator.CurrentSession?.Pid);

        pc.ExitGame();
        // Once the process has exited, the same id no longer resumes.
        Assert.False(coordinator.TryFastResume("standin-1"));
    }

    [Fact]
    public async Task A_stale_session_is_recovered_without_killing_a_game_that_still_runs()
    {
        var pc = new Pc();
        // The game process is running before recovery, so recovery must find it still alive.
        pc.StartExecutable(Game.LaunchExe!.Path!);
        pc.Stale = new StaleSessionSnapshot("s-1", "standin-1", "Stand-in Game", GamePid, "StandIn");
        var tracker = new ConsoleStateTracker(pc);
        // NoStream reports no active streaming session to close.
        var recovery = new StaleSessionRecoveryService(pc, pc, pc, pc, new NoStream(), pc, tracker, pc, pc);

        var notice = await recovery.RecoverIfNeededAsync();

        Assert.True(notice is { GameId: "standin-1", GameStillRunning: true });
        Assert.Same(notice, tracker.GetActiveRecoveryNotice());
        Assert.Equal("session_stopped::daemon_restarted", Assert.Single(pc.HaEvents)); // no launch id: it is not recorded
        Assert.Contains("vdd:False", pc.Calls);
        Assert.Contains("taskbar:shown", pc.Calls);
        Assert.Contains("snapshot:none", pc.Calls);
        // Recovery restores the display and taskbar and clears the snapshot, but does not close
        // the running game.
        Assert.DoesNotContain(pc.Calls, c => c.StartsWith("close:"));
        // The stale snapshot is consumed by the first load, so a second recovery finds nothing and
        // returns null.
        Assert.Null(await recovery.RecoverIfNeededAsync());
    }

    [Fact]
    public void A_browser_login_page_is_an_oauth_candidate_and_never_the_game_window()
    {
        var none = new HashSet<long>();
        // A browser process name in mixed case with an .EXE suffix, whose title is a sign-in page,
        // counts as a candidate.
        Assert.True(OAuthBrowserPolicy.IsOAuthCandidate("Chrome.EXE", "Sign in to Steam", 1, none, null));
        // The same title in a process that is not a browser does not count.
        Assert.False(OAuthBrowserPolicy.IsOAuthCandidate("StandIn", "Sign in to Steam", 1, none, null));
        Assert.False(OAuthBrowserPolicy.IsOAuthCandidate("firefox", "Blogging tips", 1, none, null));
        // Handle 1 is in the excluded set, so even a login title does not count.
        Assert.False(OAuthBrowserPolicy.IsOAuthCandidate("firefox", "Log in", 1, new HashSet<long> { 1 }, null));
        // A window already open at launch counts only once its title changes to a login page.
        var baseline = new Dictionary<long, string> { [1] = "Log in" };
        Assert.False(OAuthBrowserPolicy.IsOAuthCandidate("firefox", "Log in", 1, none, baseline));
        // The title now differs from the one recorded for handle 1 at launch and is accepted as a
        // login page.
        Assert.True(OAuthBrowserPolicy.IsOAuthCandidate("firefox", "Zaloguj się", 1, none, baseline));

        // Edge counts as a browser, so its windows are ignored when looking for the game window.
        Assert.True(ProcessFilterPolicy.IsIgnoredGameWindowProcess("msedge.exe"));
        // Edge is not in the skip-close-or-track list, unlike the anti-cheat process checked next.
        Assert.False(ProcessFilterPolicy.IsSkipCloseOrTrackProcess("msedge"));
        Assert.True(ProcessFilterPolicy.IsSkipCloseOrTrackProcess("easyanticheat_eos"));
        // A blank name is not ignored.
        Assert.False(ProcessFilterPolicy.IsIgnoredGameWindowProcess(" "));
    }

    [Fact]
    public void The_presentation_policy_picks_the_splash_the_launcher_the_game_and_a_wrong_monitor()
    {
        var t0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var history = new WindowWatchHistory { WaitStartUtc = t0 };
        // Builds an evaluation context from the given windows, launcher windows and platform id,
        // where null means no platform and sets the flag that follows, and returns only the
        // primary decision.
        WindowDecision Decide(DateTime now, Window[] large, Window[]? launchers = null, string? platform = null, string launched = "StandIn") =>
            WindowPresentationPolicy.Evaluate(new WindowEvaluationContext(now, large, launchers ?? [], [], [], new HashSet<long>(),
                new Dictionary<long, string>(), history, launched, PlatformRegistry.Default.Platforms.FirstOrDefault(p => p.Id == platform)!,
                PlatformRegistry.Default, platform == null, 1689, 950, WindowWatchTimingPolicy.Default)).Primary;

        // An anti-cheat splash is presented only once it has stayed for the settle delay.
        var splash = W(1, "EasyAntiCheat", 800, 450);
        // At the moment the wait starts, the splash has not stayed long enough, so the decision is
        // None.
        Assert.Equal(WindowDecisionKind.None, Decide(t0, [splash]).Kind);
        var splashDecision = Decide(t0.AddSeconds(6), [splash]);
        // Six seconds later the splash is presented as the loading splash, targeting handle 1.
        Assert.Equal((WindowDecisionKind.PresentLoadingSplash, 1L), (splashDecision.Kind, splashDecision.TargetWindow!.Handle));

        // A store launcher waits for its delay, then is presented under the platform's label.
        history = new WindowWatchHistory { WaitStartUtc = t0 };
        var epic = W(2, "EpicGamesLauncher", 1280, 720, caption: true);
        // With platform "epic" and no launched process name, the launcher window gives None at 5
        // s.
        Assert.Equal(WindowDecisionKind.None, Decide(t0.AddSeconds(5), [epic], [epic], "epic", "").Kind);
        var launcher = Decide(t0.AddSeconds(16), [epic], [epic], "epic", "");
        // At 16 s it is presented under the platform's label.
        Assert.Equal((WindowDecisionKind.PresentExternalLauncher, "Epic Games"), (launcher.Kind, launcher.Label));

        // A fullscreen game on the TV is presented as it is; on another monitor it is moved.
        history = new WindowWatchHistory { WaitStartUtc = t0 };
        var game = Decide(t0, [W(3, "StandIn", 1920, 1080)]);
        // A 1920×1080 game window on the primary monitor is presented as it is, without a move.
        Assert.Equal((WindowDecisionKind.PresentFullscreenGame, false), (game.Kind, game.NeedsMoveToPrimary));
        // The same size on another monitor is still a fullscreen game but needs moving to the
        // primary.
        Assert.True(Decide(t0, [W(4, "StandIn", 1920, 1080, primary: false)]).NeedsMoveToPrimary);
        var small = Decide(t0, [W(5, "StandIn", 1280, 720, primary: false)]);
        // A smaller window on another monitor gives the wrong-monitor decision instead.
        Assert.Equal((WindowDecisionKind.MoveWrongMonitorFullscreenGame, true), (small.Kind, small.NeedsMoveToPrimary));
    }

    /// <summary>
    /// The pid is 100 plus the handle, the process name also serves as the title, and every window
    /// is fullscreen on some monitor.
    /// </summary>
    static Window W(long handle, string process, int width, int height, bool caption = false, bool primary = true) =>
        new(handle, 100 + (int)handle, process, process, width, height, false, HasCaption: caption, IsFixedSizeDialog: false,
            IsOnPrimaryMonitor: primary, IsFullscreenOnAnyMonitor: true);

    sealed class NoStream : IStreamingSessionCloser
    {
        public Task<bool> CloseActiveSessionAsync(CancellationToken ct = default) => Task.FromResult(false);
        public Task WarmUpAsync(CancellationToken ct = default) => Task.CompletedTask;
    }

    /// <summary>
    /// A PC with one display that switches, a catalog with one game, and the game's process and
    /// window: the window shows up 300 ms after the process starts.
    /// </summary>
    sealed class Pc : IWindowSystem, IProcessSystem, IDisplaySystem, IOverlaySystem, IHaNotifier, ICatalogRepository, IClock, ILauncherLogger
    {
        /// <summary>
        /// Each HA event is recorded as event:launchId, with the reason appended for
        /// session_stopped.
        /// </summary>
        public readonly ConcurrentQueue<string> HaEvents = new();
        /// <summary>
        /// The log of side effects, one string per call; writers lock it.
        /// </summary>
        public readonly List<string> Calls = new();
        /// <summary>
        /// Set by a test and handed out once by TryLoadStaleSessionSnapshot.
        /// </summary>
        public StaleSessionSnapshot? Stale;
        /// <summary>
        /// When set, the game process runs but its window never appears.
        /// </summary>
        public bool WindowNeverShows;
        public volatile bool OtherWindowInFront;
        /// <summary>
        /// Released once per session_stopped event, so NextStopAsync returns once for each stop.
        /// </summary>
        readonly SemaphoreSlim _stops = new(0);
        bool _running;
        /// <summary>
        /// The time at which the game window appears: 300 ms after the last start.
        /// </summary>
        DateTime _windowAt;

        void Call(string c) { lock (Calls) Calls.Add(c); }
        public void ExitGame() => _running = false;
        public void RaiseStopHotkey() => StopHotkeyPressed?.Invoke(this, EventArgs.Empty);
        public void RaiseBackdropCancel() => BackdropCancelRequested?.Invoke(this, EventArgs.Empty);
        public async Task WaitForCallAsync(string call)
        {
            // Polls up to 100 times, 50 ms apart, for about 5 s, then fails the test with the
            // missing call.
            for (int i = 0; i < 100; i++, await Task.Delay(50))
                lock (Calls) if (Calls.Contains(call)) return;
            Assert.Fail("no " + call);
        }
        public async Task<string> NextStopAsync()
        {
            // Fails if no stop event comes within 10 s; otherwise returns the newest HA event,
            // which is that stop.
            Assert.True(await _stops.WaitAsync(TimeSpan.FromSeconds(10)), "no session_stopped");
            return HaEvents.Last();
        }

        /// <summary>
        /// The window counts as shown only while the process runs, WindowNeverShows is off and 300
        /// ms have passed since the start.
        /// </summary>
        bool WindowShown => _running && !WindowNeverShows && DateTime.UtcNow >= _windowAt;
        VisibleWindowInfo GameWindow => new(GameHwnd, GamePid, "StandIn", "Stand-in Game", 1920, 1080, false,
            HasCaption: false, IsFixedSizeDialog: false, IsOnPrimaryMonitor: true, IsFullscreenOnAnyMonitor: true);
        /// <summary>
        /// Until the window shows, the process reports an empty title and a zero window handle.
        /// </summary>
        ProcessSummary GameProcess => new(GamePid, "StandIn", WindowShown ? "Stand-in Game" : "", WindowShown ? GameHwnd : 0, Game.LaunchExe!.Path!);

        // IClock, ILauncherLogger
        public DateTime UtcNow => DateTime.UtcNow;
        public Task DelayAsync(TimeSpan delay, CancellationToken ct = default) => Task.Delay(delay, ct);
        public void Log(string component, string message) { }

        // IHaNotifier
        public Task SendEventAsync(IDictionary<string, object?> payload, string? launchId = null, CancellationToken ct = default)
        {
            // Only session_stopped events carry a reason, and only they release the semaphore.
            bool stop = Equals(payload["event"], "session_stopped");
            HaEvents.Enqueue($"{payload["event"]}:{launchId}" + (stop ? $":{payload["reason"]}" : ""));
            if (stop) _stops.Release();
            return Task.CompletedTask;
        }

        // ICatalogRepository
        public GameEntry? ResolveGame(string query) => query == Game.Id || query == Game.Name ? Game : null;
        public int GetCachedGameCount() => 1;
        public Resolution GetTargetVddResolution() => Resolution.Default;
        public string ReadCurrentLaunchId() => "";
        public void SaveActiveSessionSnapshot(ActiveSession? session) => Call("snapshot:" + (session?.GameId ?? "none"));
        /// <summary>
        /// Hands out the stale snapshot at most once: it is cleared as it is read.
        /// </summary>
        public bool TryLoadStaleSessionSnapshot(out StaleSessionSnapshot? snapshot) { snapshot = Stale; Stale = null; return snapshot != null; }
        public void RecordGameLaunched(string gameId, DateTime playedAtUtc) => Call("played:" + gameId);

        // IDisplaySystem
        public string SwitchPrimary(bool toVdd, uint targetWidth = 2560, uint targetHeight = 1440, bool dryRun = false)
        {
            Call($"vdd:{toVdd}");
            // Reports a successful switch to whichever display was asked for.
            return toVdd ? "OK_SWITCHED:VDD" : "OK_SWITCHED:Main";
        }

        // IProcessSystem
        public ProcessSummary? GetProcessById(int pid) => _running && pid == GamePid ? GameProcess : null;
        public IReadOnlyList<ProcessSummary> GetProcessesByName(string processName) =>
            _running && processName.Equals("StandIn", StringComparison.OrdinalIgnoreCase) ? [GameProcess] : [];
        public IReadOnlyList<ProcessSummary> GetAllProcesses() => _running ? [GameProcess] : [];
        public bool IsProcessAlive(int pid) => _running && pid == GamePid;
        public ProcessSummary? StartExecutable(string filePath, string? arguments = null, string? workingDirectory = null)
        {
            Call("start:" + filePath);
            _running = true;
            _windowAt = DateTime.UtcNow.AddMilliseconds(300);
            // Starting marks the process as running and schedules the window; the returned summary
            // has no window yet.
            return GameProcess;
        }
        public void StartUri(string uri) => Call("uri:" + uri);
        public string? FindSteamExecutable() => null;
        public Task<bool> CloseGracefullyOrKillAsync(int pid, string processName, int gracefulWaitMs = 1500, CancellationToken ct = default)
        {
            // A process counts as running if it is found by pid or by name; only then is a close
            // recorded and the game stopped.
            bool wasRunning = IsProcessAlive(pid) || GetProcessesByName(processName).Count > 0;
            if (wasRunning) { Call($"close:{GamePid}"); _running = false; }
            return Task.FromResult(wasRunning);
        }
        public Task<int> RunSyncScriptAsync(CancellationToken ct = default) => Task.FromResult(0);
        public bool IsXboxGameBarGuideEnabled() => false;

        // IOverlaySystem
        public event EventHandler? StopHotkeyPressed;
        public event EventHandler? BackdropCancelRequested;
        /// <summary>
        /// Empty add and remove accessors mean handlers are never stored and the event never fires.
        /// </summary>
        public event EventHandler? RevealOAuthBrowserRequested { add { } remove { } }
        public long ShowLauncherBackdrop(string gameId, string gameName, string? backdropUrl, string label, BackdropMode mode)
        {
            Call("backdrop:" + mode);
            // Returns a fixed non-zero backdrop handle.
            return 0x900;
        }
        public void HideLauncherBackdrop() => Call("hide_backdrop");
        public void TransitionBackdropToPassive() => Call("backdrop:passive");
        public void ShowTvBanner(string text) => Call("banner:" + text);
        public void HideTvBanner() => Call("hide_banner");
        public void ShowStreamOverlayGuard(bool bigPicturePending, Action? onOpenSteamSettings, Action? onSwitchShortcut, Action? onDismissHint) { }
        public void HideStreamOverlayGuard() { }
        public void SetOAuthBrowserPrompt(string? browserName) { }

        // IWindowSystem
        public void EnableDpiAwareness() { }
        public ScreenBounds GetPrimaryScreenBounds() => new(0, 0, 1920, 1080);
        public IReadOnlyList<VisibleWindowInfo> GetLargeVisibleWindows(int minWidth, int minHeight) => WindowShown ? [GameWindow] : [];
        public IReadOnlyList<VisibleWindowInfo> GetLauncherWindows(IReadOnlyCollection<string> targetProcessNames) =>
            WindowShown && targetProcessNames.Contains("StandIn", StringComparer.OrdinalIgnoreCase) ? [GameWindow] : [];
        public VisibleWindowInfo? GetForegroundWindowInfo() =>
            OtherWindowInFront ? GameWindow with { Handle = 0x700, Pid = 77, ProcessName = "chrome", Title = "News" } : WindowShown ? GameWindow : null;
        public bool IsWindowAtLeast(long handle, int minWidth, int minHeight) => handle == GameHwnd && WindowShown;
        public bool HasWindowCaption(long handle) => false;
        public bool IsCaptureProtected(long handle) => false;
        public bool IsWindowOnPrimaryMonitor(long handle) => true;
        public bool IsFullscreenOnAnyMonitor(long handle) => handle == GameHwnd;
        public bool IsFixedSizeDialog(long handle) => false;
        public void SendAltEnter(long handle) => Call($"alt_enter:{handle}");
        public bool MakeBorderlessFullscreen(long handle) => true;
        public bool CenterWindowOnPrimaryMonitor(long handle) => true;
        public bool CenterWindowOnPrimaryMonitor(long handle, double widthFraction, double heightFraction) => true;
        public bool CenterWindowOnPhysicalMonitor(long handle) => true;
        public bool MoveWindowOffPrimaryMonitor(long handle) => true;
        /// <summary>
        /// Focusing the game also clears OtherWindowInFront, which ends the focus-loss condition.
        /// </summary>
        public bool BringToForeground(long handle) { Call($"focus:{handle}"); OtherWindowInFront = false; return true; }
        public IReadOnlyList<string> MinimizeOtherWindowsOnPrimaryMonitor(long excludeHandle, int excludePid, IReadOnlySet<long>? onlyHandles = null, bool demoteToolWindows = false) => [];
        public bool PlaceBackdropBehind(long backdropHandle, long targetHandle) => true;
        public void HidePrimaryTaskbar() => Call("taskbar:hidden");
        public void ShowPrimaryTaskbar() => Call("taskbar:shown");
    }
}
