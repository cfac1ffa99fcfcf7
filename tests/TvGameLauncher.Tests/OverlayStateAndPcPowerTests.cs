/*
 * Builds a session stack from real services over test ports and checks two HTTP features:
 * overlay-state reports from the TV driving the stream overlay guard, and PC power actions that
 * first end a running game. SessionJobHost wires the coordinator, tracker, stores and HTTP server
 * over a temporary directory. GameProcesses simulates one game process whose lifetime the
 * coordinator can observe and end. RecordingOverlay and RecordingPowerActions capture calls for
 * the assertions, and Inert<T> fills every other port. Each test creates and disposes its own
 * host, so no state carries between tests.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Services;
using TvGameLauncher.Server;
using Xunit;

namespace TvGameLauncher.Tests.SessionJobs;

/// <summary>
/// The session stack as Program joins it (coordinator, state tracker, config and settings stores,
/// optional PcAudioMuteService, HTTP server with its PcPowerService) over test ports: one game
/// whose process the test process system starts and closes, a recording overlay system and, when
/// given, test speakers and a test power-action service.
/// </summary>
sealed class SessionJobHost : IDisposable
{
    /// <summary>
    /// Property initializers run before the constructor body, so Dir exists when the stores are
    /// given file paths in it.
    /// </summary>
    public TempDir Dir { get; } = new();
    public RecordingOverlay Overlay { get; } = new();
    public GameProcesses Processes { get; } = new();
    public ConsoleStateTracker Tracker { get; }
    public ConsoleConfigStore Config { get; }
    public MoonlightSettingsStore Settings { get; }
    public PcAudioMuteService? Audio { get; }
    public SessionCoordinator Coordinator { get; }
    public ConsoleHttpServer Server { get; }
    public HttpClient Http { get; }
    public ILauncherLogger Log { get; } = new NullLog();

    public SessionJobHost(IPcAudioEndpointSystem? speakers = null, IPcPowerActionService? power = null)
    {
        // One fixed clock is shared by the tracker, the settings store and the coordinator, so
        // their timestamps agree.
        var clock = new FixedClock();
        Tracker = new ConsoleStateTracker(clock);
        Config = new ConsoleConfigStore(Dir.File("config.json"), []);
        Settings = new MoonlightSettingsStore(Dir.File("moonlight_settings.json"), clock);
        // The mute service exists only when speakers are supplied; otherwise the coordinator
        // receives null for audioMute.
        Audio = speakers is null ? null : new PcAudioMuteService(speakers, Log, Settings);
        var catalog = new OneGameCatalog();
        // The coordinator and the server share the same Processes, catalog and tracker instances.
        // A game started through one is therefore visible to the other.
        Coordinator = new SessionCoordinator(Inert<IWindowSystem>.Create(), Processes, Inert<IDisplaySystem>.Create(), Overlay,
            Inert<IHaNotifier>.Create(), catalog, clock, Log, stateTracker: Tracker, audioMute: Audio);
        // Port 0 with loopbackOnly gives each host its own free local port. The optional power
        // service is passed straight through.
        Server = new ConsoleHttpServer(Coordinator, Tracker, Settings, catalog, Log, Dir.Path, haGamesDir: "", port: 0,
            loopbackOnly: true, configStore: Config, processes: Processes, pcPowerActions: power);
        Server.Start();
        // A null BaseAddress means Start did not bind, so construction fails instead of leaving a
        // client with no address.
        Http = new HttpClient { BaseAddress = Server.BaseAddress ?? throw new InvalidOperationException("server did not start") };
    }

    /// <summary>The TV's launch without the virtual-display switch: the session is Running once the process starts.</summary>
    public async Task LaunchGameAsync()
    {
        // SkipVddSwitch keeps the display port out of the launch. Exit code 0 and the Running
        // phase confirm that the fake process started.
        var result = await Coordinator.ExecuteAsync(new LauncherCommand(CommandKind.LaunchGame, "game", SkipVddSwitch: true));
        Assert.Equal(0, result.ExitCode);
        Assert.Equal(SessionPhase.Running, Coordinator.CurrentSession?.Phase);
    }

    /// <summary>
    /// The client and server go first so no request arrives mid-teardown. The temporary directory
    /// is removed last because the stores keep their files in it.
    /// </summary>
    public void Dispose()
    {
        Http.Dispose();
        Server.Dispose();
        Coordinator.Dispose();
        Audio?.Dispose();
        Dir.Dispose();
    }

    sealed class OneGameCatalog : ICatalogRepository
    {
        /// <summary>
        /// Only the query "game" resolves. Its backslash path is turned into the process name by
        /// GameProcesses.
        /// </summary>
        public GameEntry? ResolveGame(string query) => query == "game"
            ? new GameEntry { Id = "game", Name = "Game", LaunchExe = new LaunchExecutable { Path = @"C:\Games\game.exe" } }
            : null;
        public int GetCachedGameCount() => 1;
        public Resolution GetTargetVddResolution() => Resolution.Default;
        public string ReadCurrentLaunchId() => "";
        public void SaveActiveSessionSnapshot(ActiveSession? session) { }
        /// <summary>
        /// Always reports that there is no stale snapshot.
        /// </summary>
        public bool TryLoadStaleSessionSnapshot(out StaleSessionSnapshot? snapshot) { snapshot = null; return false; }
        public void RecordGameLaunched(string gameId, DateTime playedAtUtc) { }
    }
}

/// <summary>A port with nothing behind it: void does nothing, lists are empty, tasks complete, values are default.</summary>
public class Inert<T> : DispatchProxy where T : class
{
    /// <summary>
    /// DispatchProxy generates a runtime implementation of T that routes every member call to
    /// Invoke.
    /// </summary>
    public static T Create() => DispatchProxy.Create<T, Inert<T>>();

    /// <summary>
    /// A plain Task comes back completed, and IReadOnlyList&lt;X&gt; comes back as an empty X[],
    /// which implements that interface. Strings come back as a fixed non-empty marker and other
    /// value types as their default. Everything else, including void, comes back as null.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var type = method!.ReturnType;
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IReadOnlyList<>))
            return Array.CreateInstance(type.GetGenericArguments()[0], 0);
        if (type == typeof(string)) return "NOT_FOUND";
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}

sealed class RecordingOverlay : IOverlaySystem
{
    /// <summary>
    /// Each show call is recorded with the two arguments the tests inspect; the other two callbacks
    /// are dropped.
    /// </summary>
    public List<(bool BigPicturePending, Action? OnOpenSteamSettings)> GuardShown { get; } = new();
    public int GuardHidden { get; private set; }
    /// <summary>
    /// The event accessors are empty, so subscriptions are discarded and these events never fire.
    /// </summary>
    public event EventHandler? StopHotkeyPressed { add { } remove { } }
    public event EventHandler? BackdropCancelRequested { add { } remove { } }
    public event EventHandler? RevealOAuthBrowserRequested { add { } remove { } }
    public long ShowLauncherBackdrop(string gameId, string gameName, string? backdropUrl, string label, BackdropMode mode) => 0;
    public void HideLauncherBackdrop() { }
    public void TransitionBackdropToPassive() { }
    public void ShowTvBanner(string text) { }
    public void HideTvBanner() { }
    public void ShowStreamOverlayGuard(bool bigPicturePending, Action? onOpenSteamSettings, Action? onSwitchShortcut, Action? onDismissHint) =>
        GuardShown.Add((bigPicturePending, onOpenSteamSettings));
    public void HideStreamOverlayGuard() => GuardHidden++;
    public void SetOAuthBrowserPrompt(string? browserName) { }
}

/// <summary>Starts one game process (PID 4242), closes it on request, and records opened URIs.</summary>
sealed class GameProcesses : IProcessSystem
{
    /// <summary>
    /// A null _game means no game process exists. StartExecutable replaces it and a matching close
    /// clears it.
    /// </summary>
    private ProcessSummary? _game;
    public bool GameAlive => _game != null;
    public ConcurrentQueue<string> OpenedUris { get; } = new();
    public ProcessSummary? GetProcessById(int pid) => _game?.Pid == pid ? _game : null;
    public IReadOnlyList<ProcessSummary> GetProcessesByName(string processName) =>
        _game != null && string.Equals(_game.ProcessName, processName, StringComparison.OrdinalIgnoreCase) ? [_game] : [];
    public IReadOnlyList<ProcessSummary> GetAllProcesses() => _game != null ? [_game] : [];
    public bool IsProcessAlive(int pid) => _game?.Pid == pid;
    /// <summary>
    /// Backslashes are normalized first so the file name is extracted on non-Windows hosts as well.
    /// For example, C:\Games\game.exe gives the process name "game" with PID 4242.
    /// </summary>
    public ProcessSummary? StartExecutable(string filePath, string? arguments = null, string? workingDirectory = null) =>
        _game = new ProcessSummary(4242, Path.GetFileNameWithoutExtension(filePath.Replace('\\', '/')), "Game", 0, filePath);
    public void StartUri(string uri) => OpenedUris.Enqueue(uri);
    public string? FindSteamExecutable() => null;
    public Task<bool> CloseGracefullyOrKillAsync(int pid, string processName, int gracefulWaitMs = 1500, CancellationToken ct = default)
    {
        // Only a matching PID counts as closed; any other PID reports false and leaves the game
        // alive.
        bool closed = _game?.Pid == pid;
        if (closed) _game = null;
        return Task.FromResult(closed);
    }
    public Task<int> RunSyncScriptAsync(CancellationToken ct = default) => Task.FromResult(1);
    public bool IsXboxGameBarGuideEnabled() => false;
}

/// <summary>Records each power action with whether the game was still running at that moment.</summary>
sealed class RecordingPowerActions(SessionJobHost? host = null) : IPcPowerActionService
{
    /// <summary>
    /// The setter exists because the host needs this object at construction, so Host can only be
    /// assigned afterwards.
    /// </summary>
    public SessionJobHost? Host { get; set; } = host;
    public ConcurrentQueue<(PcPowerAction Action, bool SessionActive, bool GameAlive)> Calls { get; } = new();
    /// <summary>
    /// Continuations run asynchronously so the awaiting test does not resume inline inside
    /// ExecuteAsync.
    /// </summary>
    public TaskCompletionSource FirstCall { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Tests replace Run to block on a task or to throw; by default it succeeds at once.
    /// </summary>
    public Func<PcPowerAction, Task<bool>> Run { get; set; } = _ => Task.FromResult(true);

    public Task<bool> ExecuteAsync(PcPowerAction action, CancellationToken ct = default)
    {
        // Session and game state are captured at the moment of the call. This lets a test prove
        // the game was stopped before the action ran.
        Calls.Enqueue((action, Host?.Coordinator.CurrentSession != null, Host?.Processes.GameAlive ?? false));
        FirstCall.TrySetResult();
        return Run(action);
    }
}

public sealed class OverlayStateAndPcPowerTests
{
    private static Task<HttpResponseMessage> PostOverlayState(SessionJobHost host, bool open) =>
        host.Http.PostAsJsonAsync("/api/streaming/overlay-state", new { open });

    [Fact]
    public async Task Overlay_state_from_the_tv_shows_then_hides_the_guard_over_a_running_game()
    {
        using var host = new SessionJobHost();
        // Marking detection leaves the hint pending, so the guard is shown with bigPicturePending
        // true.
        host.Config.MarkBigPictureDetected();
        await host.LaunchGameAsync();

        var opened = await PostOverlayState(host, open: true);
        Assert.Equal(HttpStatusCode.OK, opened.StatusCode);
        Assert.True(host.Tracker.IsStreamOverlayOpen);
        // Exactly one show is expected for a single open report.
        var (pending, openSteamSettings) = Assert.Single(host.Overlay.GuardShown);
        Assert.True(pending);

        // The guard's "open Steam settings" choice opens Steam's controller page and retires the hint.
        openSteamSettings!();
        // The callback opened exactly this URI and updated the persisted hint flags.
        Assert.Equal(["steam://settings/controller"], host.Processes.OpenedUris);
        Assert.True(host.Config.Current.BigPictureHintDismissed);
        Assert.False(host.Config.Current.BigPictureHintPending);

        Assert.Equal(HttpStatusCode.OK, (await PostOverlayState(host, open: false)).StatusCode);
        Assert.False(host.Tracker.IsStreamOverlayOpen);
        // The close report hides the guard exactly once.
        Assert.Equal(1, host.Overlay.GuardHidden);
    }

    [Fact]
    public async Task Overlay_open_without_a_running_game_shows_no_guard()
    {
        using var host = new SessionJobHost();
        // Without a running game the tracker still records the open overlay, but no guard is
        // shown.
        Assert.Equal(HttpStatusCode.OK, (await PostOverlayState(host, open: true)).StatusCode);
        Assert.True(host.Tracker.IsStreamOverlayOpen);
        Assert.Empty(host.Overlay.GuardShown);
    }

    [Fact]
    public async Task Pc_restart_stops_the_running_game_first_then_runs_the_action_once()
    {
        // The power double is created first because the host needs it at construction; its Host
        // link is set right after.
        var power = new RecordingPowerActions();
        using var host = new SessionJobHost(power: power);
        power.Host = host;
        await host.LaunchGameAsync();

        // An unsupported action is rejected before any cleanup, so the session survives.
        var refused = await host.Http.PostAsJsonAsync("/api/pc/power", new { action = "hibernate" });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("invalid_action", JsonDocument.Parse(await refused.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString());
        Assert.NotNull(host.Coordinator.CurrentSession);

        // The response already reports the cleaned session. The power action itself runs after the
        // reply, which is why the test waits on FirstCall.
        var response = await host.Http.PostAsJsonAsync("/api/pc/power", new { action = "restart" });
        var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.True(body.GetProperty("cleanedSession").GetBoolean());
        Assert.Equal("restart", body.GetProperty("action").GetString());

        // After the first call arrives, a further 300 ms gives a duplicate call time to appear.
        await power.FirstCall.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await Task.Delay(300);
        // A single Restart, seen with no session and no game process, shows that cleanup finished
        // before the action ran.
        Assert.Equal([(PcPowerAction.Restart, false, false)], power.Calls);
        Assert.True(host.Tracker.IsSessionIdle);
    }

    [Fact]
    public async Task Only_one_power_action_runs_at_a_time_and_a_failed_one_frees_the_next()
    {
        using var host = new SessionJobHost();
        var release = new TaskCompletionSource<bool>();
        var power = new RecordingPowerActions { Run = _ => release.Task };
        // The service is built directly over the host's coordinator with its own power double,
        // bypassing HTTP.
        var service = new PcPowerService(host.Coordinator, power, host.Log);

        // With no game running, PrepareAsync has nothing to clean.
        var prepared = await service.PrepareAsync(PcPowerAction.Sleep);
        Assert.False(prepared.CleanedSession);

        // The first action blocks on release. A second request while it is in flight returns false
        // without reaching Run.
        var first = service.ExecuteAsync(PcPowerAction.Sleep);
        Assert.False(await service.ExecuteAsync(PcPowerAction.Restart));
        release.SetResult(true);
        Assert.True(await first);
        // Only the Sleep reached the power double; the refused Restart was never recorded.
        Assert.Equal([PcPowerAction.Sleep], power.Calls.Select(c => c.Action));

        // A throwing action propagates its exception and still frees the slot. The next Restart
        // then runs, making three recorded calls in total.
        power.Run = _ => throw new InvalidOperationException("power call failed");
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ExecuteAsync(PcPowerAction.Restart));
        power.Run = _ => Task.FromResult(true);
        Assert.True(await service.ExecuteAsync(PcPowerAction.Restart));
        Assert.Equal(3, power.Calls.Count);
    }
}
