/*
 * Builds the fixture shared by the server tests. ServerTestHost starts a real ConsoleHttpServer
 * over a fresh temporary folder and exposes its HttpClient, stores and fakes. ServerHostTests
 * gives each test class a host of its own, plus helpers for free ports and checked JSON answers.
 * Tests steer the server only through these fakes and through files written into DataDir, which
 * serves as both the data folder and the games folder. Disposal closes the client, stops the
 * server and then removes the folder.
 */
using System.Net;
using System.Text.Json;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Library;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Services;
using TvGameLauncher.Server;
using TvGameLauncher.Tests.SessionJobs;
using Xunit;

namespace TvGameLauncher.Tests;

/// <summary>
/// A real ConsoleHttpServer on 127.0.0.1 with a free port, built from the real Core classes over a
/// temporary data folder. Only the Windows-facing ports are stand-ins: a PC with the windows a test
/// puts in <see cref="Windows"/>, no running processes, no virtual display, no overlay, and the games
/// a test puts in <see cref="Catalog"/>.
/// </summary>
public sealed class ServerTestHost : IDisposable
{
    /// <summary>
    /// Each host gets a new, uniquely named folder, so test classes never share files.
    /// </summary>
    public string DataDir { get; } = Directory.CreateTempSubdirectory("tvgl-srv-").FullName;
    public ConsoleConfigStore ConfigStore { get; }
    public PairingManager Pairing { get; }
    public GamepadNavigationHub GamepadHub { get; } = new();
    public ConsoleHttpServer Server { get; }
    public HttpClient Http { get; }
    public DesktopWindows Windows { get; } = new();
    public TestCatalog Catalog { get; } = new();

    /// <summary>
    /// loopbackOnly, the PIN approver and the setup and firewall delegates pass straight to the
    /// server, so a test can supply its own setup probing, elevated setup and firewall callback.
    /// </summary>
    public ServerTestHost(bool loopbackOnly = true, IStreamingPinApprover? pinApprover = null, Func<SystemSetupStatus>? probeSystemSetup = null,
        Func<bool, bool, bool, Task<(bool Launched, bool Cancelled, string Message)>>? runElevatedSystemSetup = null, Action? onFirewallConfigured = null)
    {
        var clock = new UtcTestClock();
        var log = new NullLog();
        var tracker = new ConsoleStateTracker(clock);
        // The stores and the pairing manager share DataDir and one clock. ConfigStore and Pairing
        // are exposed so tests can inspect what the server wrote.
        ConfigStore = new ConsoleConfigStore(Path.Combine(DataDir, "config.json"), Array.Empty<string>());
        Pairing = new PairingManager(ConfigStore, clock);
        var coordinator = new SessionCoordinator(Windows, new NoProcesses(), Inert<IDisplaySystem>.Create(), Inert<IOverlaySystem>.Create(),
            Inert<IHaNotifier>.Create(), Catalog, clock, log, stateTracker: tracker);
        // Port 0 lets the OS assign a free port. The games folder is DataDir itself, so tests
        // place the cache, covers and app files there.
        Server = new ConsoleHttpServer(coordinator, tracker, new MoonlightSettingsStore(Path.Combine(DataDir, "moonlight_settings.json"), clock),
            Catalog, log, DataDir, haGamesDir: DataDir, port: 0, loopbackOnly: loopbackOnly, configStore: ConfigStore,
            pairing: Pairing, gamepadHub: GamepadHub, processes: new NoProcesses(), pinApprover: pinApprover,
            probeSystemSetup: probeSystemSetup, runElevatedSystemSetup: runElevatedSystemSetup, onFirewallConfigured: onFirewallConfigured);
        Server.Start();
        // BaseAddress carries the assigned port. If it is null, the host fails at once instead of
        // sending requests nowhere.
        Http = new HttpClient { BaseAddress = Server.BaseAddress ?? throw new InvalidOperationException("server did not start") };
    }

    public void Dispose()
    {
        // The client and server go first, so the server is stopped before DataDir is deleted.
        Http.Dispose();
        Server.Dispose();
        Directory.Delete(DataDir, recursive: true);
    }

    sealed class UtcTestClock : IClock
    {
        /// <summary>
        /// Uses real wall time and real delays, so anything the server waits on takes its actual
        /// length.
        /// </summary>
        public DateTime UtcNow => DateTime.UtcNow;
        public Task DelayAsync(TimeSpan delay, CancellationToken ct = default) => Task.Delay(delay, ct);
    }

    public sealed class TestCatalog : ICatalogRepository
    {
        public List<GameEntry> Games { get; } = [];
        /// <summary>
        /// Matches the id exactly and case-sensitively; any other query resolves to no game.
        /// </summary>
        public GameEntry? ResolveGame(string query) => Games.FirstOrDefault(g => g.Id == query);
        public int GetCachedGameCount() => Games.Count;
        public Resolution GetTargetVddResolution() => Resolution.Default;
        public string ReadCurrentLaunchId() => "";
        public void SaveActiveSessionSnapshot(ActiveSession? session) { }
        /// <summary>
        /// Never reports a stale session snapshot, and the save above discards whatever it is
        /// given.
        /// </summary>
        public bool TryLoadStaleSessionSnapshot(out StaleSessionSnapshot? snapshot) { snapshot = null; return false; }
        public void RecordGameLaunched(string gameId, DateTime playedAtUtc) { }
    }

    sealed class NoProcesses : IProcessSystem
    {
        /// <summary>
        /// No process exists: lookups come back empty, nothing is alive and nothing starts.
        /// </summary>
        public ProcessSummary? GetProcessById(int pid) => null;
        public IReadOnlyList<ProcessSummary> GetProcessesByName(string processName) => [];
        public IReadOnlyList<ProcessSummary> GetAllProcesses() => [];
        public bool IsProcessAlive(int pid) => false;
        public ProcessSummary? StartExecutable(string filePath, string? arguments = null, string? workingDirectory = null) => null;
        public void StartUri(string uri) { }
        public string? FindSteamExecutable() => null;
        public Task<bool> CloseGracefullyOrKillAsync(int pid, string processName, int gracefulWaitMs = 1500, CancellationToken ct = default) => Task.FromResult(false);
        public Task<int> RunSyncScriptAsync(CancellationToken ct = default) => Task.FromResult(1);
        public bool IsXboxGameBarGuideEnabled() => false;
    }

    /// <summary>The windows a test opens; the foreground is the one last brought forward.</summary>
    public sealed class DesktopWindows : IWindowSystem
    {
        /// <summary>
        /// Tests add windows here directly; this list is the whole desktop.
        /// </summary>
        public List<VisibleWindowInfo> Open { get; } = [];
        public long Foreground { get; set; }
        public void EnableDpiAwareness() { }
        public ScreenBounds GetPrimaryScreenBounds() => new(0, 0, 1920, 1080);
        /// <summary>
        /// Ignores the size limits and returns a copy of every open window.
        /// </summary>
        public IReadOnlyList<VisibleWindowInfo> GetLargeVisibleWindows(int minWidth, int minHeight) => Open.ToList();
        public IReadOnlyList<VisibleWindowInfo> GetLauncherWindows(IReadOnlyCollection<string> targetProcessNames) => [];
        /// <summary>
        /// Returns null until Foreground holds the handle of a window that is in Open.
        /// </summary>
        public VisibleWindowInfo? GetForegroundWindowInfo() => Open.FirstOrDefault(w => w.Handle == Foreground);
        /// <summary>
        /// The geometry and style checks here all answer false and the window actions do nothing,
        /// so only listing windows and changing the foreground are modelled.
        /// </summary>
        public bool IsWindowAtLeast(long handle, int minWidth, int minHeight) => false;
        public bool HasWindowCaption(long handle) => false;
        public bool IsCaptureProtected(long handle) => false;
        public bool IsWindowOnPrimaryMonitor(long handle) => false;
        public bool IsFullscreenOnAnyMonitor(long handle) => false;
        public bool IsFixedSizeDialog(long handle) => false;
        public void SendAltEnter(long handle) { }
        public bool MakeBorderlessFullscreen(long handle) => false;
        public bool CenterWindowOnPrimaryMonitor(long handle) => false;
        public bool CenterWindowOnPrimaryMonitor(long handle, double widthFraction, double heightFraction) => false;
        public bool CenterWindowOnPhysicalMonitor(long handle) => false;
        public bool MoveWindowOffPrimaryMonitor(long handle) => false;
        public bool BringToForeground(long handle)
        {
            // Always succeeds and records the handle, which is what the switch-window test reads
            // back.
            Foreground = handle;
            return true;
        }
        public IReadOnlyList<string> MinimizeOtherWindowsOnPrimaryMonitor(long excludeHandle, int excludePid, IReadOnlySet<long>? onlyHandles = null, bool demoteToolWindows = false) => [];
        public bool PlaceBackdropBehind(long backdropHandle, long targetHandle) => false;
        public void HidePrimaryTaskbar() { }
        public void ShowPrimaryTaskbar() { }
    }
}

/// <summary>A test class over its own <see cref="ServerTestHost"/>, with a reader for JSON answers.</summary>
public abstract class ServerHostTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own server and folder,
    /// released by Dispose.
    /// </summary>
    protected readonly ServerTestHost _host = new();
    protected HttpClient Http => _host.Http;

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Binds port 0 to learn a free port, then releases it when the listener is disposed on return.
    /// </summary>
    protected static int FreePort()
    {
        using var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>The answer's JSON after checking its status (the body is shown when it differs).</summary>
    internal static async Task<JsonElement> Json(HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        // The body is read before the check, so a wrong status shows the server's message in the
        // failure text.
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == expected, $"{(int)response.StatusCode} {body}");
        // Parsing throws if the body is not JSON, so callers also verify the answer's format.
        return JsonDocument.Parse(body).RootElement;
    }
}

sealed class NullLog : ILauncherLogger
{
    /// <summary>
    /// Discards every message.
    /// </summary>
    public void Log(string component, string message) { }
}
