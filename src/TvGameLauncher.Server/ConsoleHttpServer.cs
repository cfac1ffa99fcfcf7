/*
 * Hosts an HTTP API on Kestrel for the TV launcher. The constructor stores the injected services
 * and builds defaults for some optional ones. Start builds a slim WebApplication that listens on
 * loopback or on every interface, adds a CORS middleware, registers routes through MapRoutes and
 * MapEndpoints, then records the port and URLs actually bound. SwitchToLanMode stops and disposes
 * a loopback-only host under a lock, then calls Start again to rebind on all interfaces. Start,
 * SwitchToLanMode and the route handlers all share _port, _loopbackOnly, _app, BaseAddress and
 * BoundUrls.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;
using TvGameLauncher.Core.Services;

namespace TvGameLauncher.Server;

/// <summary>
/// TCP HTTP host exposing the PC Console API on port 47999 for the Moonlight launcher (WebOS).
/// </summary>
public sealed partial class ConsoleHttpServer : IDisposable
{
    /// <summary>
    /// Starting port only: Start overwrites _port with the port Kestrel reports for its first bound
    /// URL.
    /// </summary>
    public const int DefaultPort = 47999;
    /// <summary>
    /// Returned as the version field by both /api/health and /api/info.
    /// </summary>
    private const string ServerVersion = "1.0.0";

    private readonly SessionCoordinator _coordinator;
    private readonly ConsoleStateTracker _stateTracker;
    private readonly MoonlightSettingsStore _settingsStore;
    private readonly ICatalogRepository _catalog;
    private readonly ILauncherLogger _log;
    /// <summary>
    /// The nullable dependencies are optional, so code using them must allow for null, as the
    /// gamepad stream route does with _gamepadHub.
    /// </summary>
    private readonly ConsoleConfigStore? _configStore;
    private readonly PairingManager? _pairing;
    private readonly DiagnosticsTraceRecorder? _traceRecorder;
    private readonly IStreamingSidecarManager? _sidecarManager;
    private readonly Func<SystemSetupStatus>? _probeSystemSetup;
    private readonly Func<bool, bool, bool, Task<(bool Launched, bool Cancelled, string Message)>>? _runElevatedSystemSetup;
    private readonly Action? _onFirewallConfigured;
    private readonly IStreamingPinApprover _pinApprover;
    private readonly IBackdropImageProcessor? _backdropProcessor;
    private readonly GamepadNavigationHub? _gamepadHub;
    private readonly IWebOsTvPowerService _tvPower;
    private readonly IProcessSystem? _processes;
    private readonly PcPowerService? _pcPower;
    private readonly IDiagnosticsUploadService _diagnosticsUploadService;
    /// <summary>
    /// True when the constructor created the upload service itself rather than receiving one, which
    /// records that this class owns that instance.
    /// </summary>
    private readonly bool _ownsDiagnosticsUploadService;
    private readonly ConsoleAssetResolver _assets;
    private readonly string _baseDir;
    private readonly DateTime _startedAtUtc = DateTime.UtcNow;
    /// <summary>
    /// Initial and maximum count are both 1, so at most one caller holds it at a time.
    /// </summary>
    private readonly SemaphoreSlim _probePayloadSemaphore = new(1, 1);
    /// <summary>
    /// Lazy defers DetectPcGpuCapabilities until Value is first read and, in its default
    /// thread-safe mode, runs it once.
    /// </summary>
    private readonly Lazy<PcGpuCapabilities> _pcGpu = new(DetectPcGpuCapabilities);
    private readonly object _networkCheckLock = new();
    /// <summary>
    /// Serializes SwitchToLanMode so two handoffs cannot stop and restart the host at the same
    /// time.
    /// </summary>
    private readonly object _switchLock = new();
    private readonly object _fallbackRecorderLock = new();
    private int _port;
    private bool _loopbackOnly;
    private DiagnosticsTraceRecorder? _fallbackTraceRecorder;
    private string? _pendingNetworkCheckId;
    /// <summary>
    /// DateTime.MinValue means no network check request has been recorded yet.
    /// </summary>
    private DateTime _pendingNetworkCheckRequestedAtUtc = DateTime.MinValue;
    /// <summary>
    /// DateTime.MinValue means no TV client contact has been recorded yet.
    /// </summary>
    private DateTime _lastTvClientSeenUtc = DateTime.MinValue;
    /// <summary>
    /// Volatile so a thread reading the reference without a lock sees the latest record another
    /// thread stored.
    /// </summary>
    private volatile NetworkCheckRecord? _lastNetworkCheck;
    private int _systemSetupInFlight;
    private WebApplication? _app;

    // Standalone fallback HTML used only when server-ui/index.html has not
    // been built (no source available).
    private const string ServerUiFallbackHtml = """
<!DOCTYPE html>
<html lang="en">
<head>
  <meta charset="UTF-8" />
  <title>PC Console Server — Diagnostics</title>
</head>
<body style="background:#0b0f17;color:#e6edf7;font-family:system-ui,sans-serif;padding:32px;">
  <h1>PC Console Server</h1>
  <p>Server diagnostic UI bundle (<code>server-ui/index.html</code>) is not built yet. Run <code>tv-launcher build-ui</code>.</p>
</body>
</html>
""";

    /// <summary>
    /// Builds a 64 KiB buffer of pseudo-random bytes. The fixed seed makes each call on a given
    /// runtime yield identical content, and random-looking bytes barely shrink if compressed in
    /// transit.
    /// </summary>
    private static byte[] CreateProbePayloadChunk()
    {
        var chunk = new byte[65536];
        new Random(1337).NextBytes(chunk);
        return chunk;
    }

    /// <summary>
    /// Null until Start succeeds, and reset to null when a start attempt fails.
    /// </summary>
    public Uri? BaseAddress { get; private set; }
    /// <summary>
    /// Empty until Start has bound the host and ResolveLanUrls has run.
    /// </summary>
    public IReadOnlyList<string> BoundUrls { get; private set; } = Array.Empty<string>();
    public bool IsLoopbackOnly => _loopbackOnly;

    public ConsoleHttpServer(
        SessionCoordinator coordinator,
        ConsoleStateTracker stateTracker,
        MoonlightSettingsStore settingsStore,
        ICatalogRepository catalog,
        ILauncherLogger log,
        string baseDir,
        string haGamesDir = "Z:\\www\\games",
        int port = DefaultPort,
        bool loopbackOnly = false,
        ConsoleConfigStore? configStore = null,
        PairingManager? pairing = null,
        DiagnosticsTraceRecorder? traceRecorder = null,
        string? appDir = null,
        IStreamingSidecarManager? sidecarManager = null,
        IStreamingPinApprover? pinApprover = null,
        Func<SystemSetupStatus>? probeSystemSetup = null,
        Func<bool, bool, bool, Task<(bool Launched, bool Cancelled, string Message)>>? runElevatedSystemSetup = null,
        Action? onFirewallConfigured = null,
        IBackdropImageProcessor? backdropProcessor = null,
        GamepadNavigationHub? gamepadHub = null,
        IWebOsTvPowerService? tvPower = null,
        IProcessSystem? processes = null,
        IPcPowerActionService? pcPowerActions = null,
        IDiagnosticsUploadService? diagnosticsUploadService = null)
    {
        _coordinator = coordinator;
        _stateTracker = stateTracker;
        _settingsStore = settingsStore;
        _catalog = catalog;
        _log = log;
        _configStore = configStore;
        _pairing = pairing;
        _traceRecorder = traceRecorder;
        _sidecarManager = sidecarManager;
        _probeSystemSetup = probeSystemSetup;
        _runElevatedSystemSetup = runElevatedSystemSetup;
        _onFirewallConfigured = onFirewallConfigured;
        _backdropProcessor = backdropProcessor;
        _gamepadHub = gamepadHub;
        // An injected service wins. Otherwise one is built from the config store when there is
        // one.
        _tvPower = tvPower ?? (configStore != null ? new WebOsTvPowerService(configStore, log) : null)!;
        _processes = processes;
        // Power actions are wrapped with the session coordinator. Without an action service,
        // _pcPower stays null.
        _pcPower = pcPowerActions != null ? new PcPowerService(coordinator, pcPowerActions, log) : null;
        // Ownership is decided from the raw argument, before the fallback instance is substituted
        // on the next line.
        _ownsDiagnosticsUploadService = diagnosticsUploadService == null;
        _diagnosticsUploadService = diagnosticsUploadService ?? new DiagnosticsUploadService();
        // Without an injected approver, a local one is built from appDir (or baseDir when appDir
        // is null) and baseDir, aimed at a fixed loopback HTTPS endpoint.
        _pinApprover = pinApprover ?? new ApolloLocalPinApprover(appDir ?? baseDir, baseDir, log, "https://127.0.0.1:47990");
        _baseDir = baseDir;
        // haGamesDir and appDir go only to the asset resolver, which serves cover, background and
        // UI files.
        _assets = new ConsoleAssetResolver(baseDir, haGamesDir, appDir);
        _port = port;
        _loopbackOnly = loopbackOnly;
    }

    /// <summary>
    /// Moves a loopback-only host onto all interfaces. Under _switchLock it clears the flag and
    /// detaches _app, stops the old host within 500 ms, and disposes it even if stopping failed. It
    /// then calls Start, which now sees _loopbackOnly as false and listens on any IP. A host
    /// already in LAN mode returns at once, so repeated calls do nothing.
    /// </summary>
    public void SwitchToLanMode()
    {
        lock (_switchLock)
        {
            if (!_loopbackOnly) return;
            _loopbackOnly = false;
            var old = _app;
            _app = null;
            if (old != null)
            {
                try
                {
                    // Stop and dispose block the calling thread, so the token bounds how long the
                    // handoff can wait. Any exception from stopping is logged and the switch
                    // carries on.
                    using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
                    old.StopAsync(cts.Token).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    _log.Log("http", $"WARN: Loopback HTTP stop during LAN handoff timed out/errored: {ex.Message}");
                }
                finally
                {
                    // Runs in finally so the old host is released whether or not StopAsync
                    // completed.
                    try { old.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
                    catch (Exception ex) { _log.Log("http", $"WARN: Loopback HTTP dispose error: {ex.Message}"); }
                }
            }
            // Called while still holding the lock, so no other switch can observe the gap between
            // the old host and the new one.
            Start();
        }
    }

    /// <summary>
    /// Builds and starts a host synchronously on _port. On failure it logs, disposes the half-built
    /// app, and leaves _app and BaseAddress null without rethrowing, so callers learn of the
    /// failure only through BaseAddress.
    /// </summary>
    public void Start()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Framework logging is removed. Server events go through _log instead.
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(opts =>
        {
            // Loopback mode binds only 127.0.0.1. LAN mode binds every IPv4 and IPv6 address on
            // the same port.
            if (_loopbackOnly) opts.Listen(IPAddress.Loopback, _port);
            else opts.ListenAnyIP(_port);
        });
        var app = builder.Build();

        // Permissive CORS so the WebOS Enact launcher (origin file://) can talk to us.
        app.Use(async (ctx, next) =>
        {
            // Paths for which IsLoopbackOnlyAdminPath is true get no CORS headers. Their OPTIONS
            // preflights are not short-circuited here and fall through to the routes.
            if (!IsLoopbackOnlyAdminPath(ctx.Request.Path))
            {
                ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
                ctx.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, PUT, DELETE, OPTIONS";
                ctx.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type";
                ctx.Response.Headers["Access-Control-Expose-Headers"] = "Content-Disposition";
                // Preflight requests end here with 204 and the CORS headers, without reaching any
                // endpoint.
                if (HttpMethods.IsOptions(ctx.Request.Method))
                {
                    ctx.Response.StatusCode = StatusCodes.Status204NoContent;
                    return;
                }
            }
            await next();
        });

        // Both route sets must be added before StartAsync, because endpoints cannot be mapped once
        // the host is running.
        MapRoutes(app);
        MapEndpoints(app);

        _app = app;
        try
        {
            app.StartAsync().GetAwaiter().GetResult();
            var listenPort = _port;
            var firstUrl = app.Urls.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(firstUrl) && Uri.TryCreate(firstUrl, UriKind.Absolute, out var addr) && addr.Port > 0)
                listenPort = addr.Port;
            _port = listenPort;
            // BaseAddress always points at loopback, even in LAN mode, so local callers use it
            // regardless of which interfaces are bound.
            BaseAddress = new Uri($"http://127.0.0.1:{listenPort}");
            // Computed only after _port holds the bound port.
            BoundUrls = ResolveLanUrls();
            _log.Log("http", $"PC Console HTTP server listening on {string.Join(", ", app.Urls)} (base={BaseAddress})");
        }
        catch (Exception ex)
        {
            _log.Log("http", $"ERROR: Failed to start HTTP server on port {_port}: {ex.Message}");
            // Dispose errors are ignored so the original start failure is what gets logged.
            try { app.DisposeAsync().AsTask().GetAwaiter().GetResult(); } catch { }
            _app = null;
            BaseAddress = null;
        }
    }

    private void MapRoutes(WebApplication app)
    {
        app.MapGet("/api/health", () => Results.Ok(new { ok = true, server = "pc-console-launcher", version = ServerVersion, port = _port }));
        app.MapGet("/api/info", () => Results.Ok(new { ok = true, serverName = Environment.MachineName, version = ServerVersion, port = _port, baseUrl = BoundUrls.FirstOrDefault(u => !u.Contains("127.0.0.1")) ?? $"http://127.0.0.1:{_port}" }));

        // ---------------------------------------------------------------
        // Moonlight client pairing. The admin list/approve/reject/start routes and
        // /api/pair/status, /api/pair/streaming, /api/pair/unpair are in MapEndpoints.
        // ---------------------------------------------------------------
        // Handlers taking HttpContext and returning Task<IResult> are passed as Delegate: as a
        // RequestDelegate their result would be dropped and every answer an empty 200.
        app.MapPost("/api/pair/request", (Delegate)HandlePairCreateRequestAsync);
        // A missing route value passes null as the id.
        app.MapGet("/api/pair/request/{id}", ctx => HandlePairStatusAsync(ctx, ctx.Request.RouteValues["id"]?.ToString()));
        app.MapPost("/api/pair/complete", (Delegate)HandlePairCompleteAsync);
        // A missing clientId becomes an empty string rather than null.
        app.MapDelete("/api/clients/{clientId}", ctx => HandleUnpairAsync(ctx, ctx.Request.RouteValues["clientId"]?.ToString() ?? ""));
        app.MapPost("/api/streaming/pair-token", (Delegate)HandleStreamingPairTokenAsync);

        // Non-interactive pairing. Every input has a default, so an empty body still attempts to
        // pair with a local host. The handler writes its own response and returns Results.Empty,
        // so it can log the outgoing headers and recover when writing fails.
        app.MapPost("/api/streaming/pair-moonlight", async (HttpContext ctx, CancellationToken ct) =>
        {
            PairMoonlightRequestDto? dto = null;
            // Any read or parse failure leaves dto null, which selects every default below.
            try { dto = await ctx.Request.ReadFromJsonAsync<PairMoonlightRequestDto>(ct); }
            catch { /* empty body — use autonomous defaults */ }

            var hostAddress = string.IsNullOrWhiteSpace(dto?.HostAddress) ? "127.0.0.1" : dto.HostAddress.Trim();
            // Only a positive port is used. For example, hostPort 0 or a missing field falls to
            // the configured sidecar port, or 47989 when there is no config store.
            var hostPort = dto?.HostPort is > 0 ? dto.HostPort.Value : _configStore?.Current.StreamingSidecar.Port ?? 47989;
            // A supplied PIN is normalized. Otherwise a new one is generated and returned in the
            // response so the caller can show it.
            var pin = string.IsNullOrWhiteSpace(dto?.Pin)
                ? PairingPinGenerator.Generate()
                : PairingPinGenerator.Normalize(dto!.Pin);
            var friendlyName = string.IsNullOrWhiteSpace(dto?.FriendlyName) ? Environment.MachineName : dto!.FriendlyName!.Trim();
            // A missing, zero or negative TimeoutSeconds becomes 120.
            var ttl = dto?.TimeoutSeconds is > 0 ? dto.TimeoutSeconds.Value : 120;

            // The local Apollo takes the PIN through its API; a remote host needs it typed in.
            var isLocalHost = hostAddress == "localhost" || (IPAddress.TryParse(hostAddress, out var hostIp) && IPAddress.IsLoopback(hostIp));
            // The PIN approver is passed only for a local host. For a remote host it is null.
            var result = await new MoonlightNonInteractivePairer(_log, _baseDir, isLocalHost ? _pinApprover : null).PairAsync(
                hostAddress, hostPort, pin, friendlyName, ttl, ct);

            var responseBody = new
            {
                ok = result.State is PairingState.Succeeded or PairingState.AlreadyPaired,
                pin,
                hostAddress,
                hostPort,
                result
            };

            // Success and already-paired give 200, InvalidArgument gives 400, and any other state
            // gives 502. All three carry the same body.
            IResult httpResult = result.State switch
            {
                PairingState.Succeeded or PairingState.AlreadyPaired => Results.Ok(responseBody),
                PairingState.InvalidArgument => Results.BadRequest(responseBody),
                _ => Results.Json(responseBody, statusCode: StatusCodes.Status502BadGateway)
            };

            try
            {
                var headers = new List<string>();
                // Captures the headers present before the result executes, which include the CORS
                // headers set by the middleware.
                foreach (var (key, values) in ctx.Response.Headers)
                {
                    var line = $"{key}:";
                    foreach (var v in values)
                        line += $" {v}";
                    headers.Add(line);
                }
                // The logged JSON is a subset of the response body that leaves out the pin field.
                _log.Log("pair-moonlight",
                    $"Response status={ctx.Response.StatusCode} committed={ctx.Response.HasStarted} finalState={result.State} message={result.Message} headers={string.Join(";", headers)} json={JsonSerializer.Serialize(new { responseBody.ok, responseBody.hostAddress, responseBody.hostPort, responseBody.result }, new JsonSerializerOptions(JsonSerializerDefaults.Web))}");
                await httpResult.ExecuteAsync(ctx);
            }
            catch (Exception ex)
            {
                _log.Log("pair-moonlight",
                    $"ERROR responding: state={result.State} status={ctx.Response.StatusCode} committed={ctx.Response.HasStarted} jsonLen={JsonSerializer.Serialize(responseBody, new JsonSerializerOptions(JsonSerializerDefaults.Web)).Length} exceptionType={ex.GetType().FullName} msg={ex.Message} innerType={ex.InnerException?.GetType().FullName} innerMsg={ex.InnerException?.Message}");
                try
                {
                    // Setting the status after headers were already sent throws. That is caught
                    // below and only logged.
                    ctx.Response.StatusCode = StatusCodes.Status500InternalServerError;
                    await ctx.Response.WriteAsJsonAsync(new
                    {
                        ok = false,
                        pairingState = result.State.ToString(),
                        pairingStatusCode = result.StatusCode,
                        message = $"Pairing request completed, but writing the response failed: {ex.Message}"
                    }, CancellationToken.None);
                }
                catch (Exception ex2)
                {
                    _log.Log("pair-moonlight",
                        $"ERROR responding (fallback): exceptionType={ex2.GetType().FullName} msg={ex2.Message} innerType={ex2.InnerException?.GetType().FullName} innerMsg={ex2.InnerException?.Message}");
                }
            }

            // The response has already been written above, so this result writes nothing more.
            return Results.Empty;
        });

        app.MapGet("/api/overlays/conflicts", () => Results.Ok(BuildOverlayConflictsSnapshot()));
        app.MapPost("/api/overlays/conflicts/dismiss", HandleBigPictureHintDismissAsync);
        app.MapPost("/api/overlays/steam-controller-settings", HandleOpenSteamControllerSettingsAsync);

        app.MapGet("/api/gamepad/status", HandleGamepadControllersAsync);
        app.MapGet("/api/tv-power/status", HandleTvPowerStatusAsync);

        app.MapPost("/api/streaming/overlay-state", (Delegate)HandleStreamOverlayState);

        app.MapGet("/api/gamepad/stream", async (HttpContext ctx) =>
        {
            // Without a gamepad hub there is nothing to stream, so the request ends with 503 and
            // no body.
            if (_gamepadHub is not { } hub)
            {
                ctx.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                return;
            }
            // ?role=stream subscribes to the in-stream channel; anything else is the TV UI.
            var role = Enum.TryParse<GamepadStreamRole>(ctx.Request.Query["role"], ignoreCase: true, out var parsed)
                ? parsed
                : GamepadStreamRole.TvUi;
            // Subscribe hands back a channel reader and an id. The finally block unsubscribes on
            // every exit path, including client disconnects.
            var reader = hub.Subscribe(out var subscriptionId, role);
            try
            {
                ctx.Response.ContentType = "text/event-stream";
                ctx.Response.Headers["Cache-Control"] = "no-cache";
                ctx.Response.Headers["Connection"] = "keep-alive";
                // The SSE retry field tells the browser EventSource to wait 2000 ms before
                // reconnecting. Flushing sends headers and this line before the first event
                // arrives.
                await ctx.Response.WriteAsync("retry: 2000\n\n", ctx.RequestAborted);
                await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
                // Ends normally when the hub completes the channel, or through the cancellation
                // caught below when the client disconnects.
                while (await reader.WaitToReadAsync(ctx.RequestAborted))
                {
                    // Drains every event already buffered before waiting again, flushing after
                    // each so events are not held back.
                    while (reader.TryRead(out var evt))
                    {
                        // Serialized with default options, so property names keep their .NET
                        // casing.
                        var json = JsonSerializer.Serialize(evt);
                        await ctx.Response.WriteAsync($"event: controller\n", ctx.RequestAborted);
                        await ctx.Response.WriteAsync($"data: {json}\n\n", ctx.RequestAborted);
                        await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                hub.Unsubscribe(subscriptionId);
            }
        });

        app.MapGet("/api/covers/{file}", (string file, HttpContext ctx) => HandleCoverAsset(file, ctx));
        app.MapGet("/api/backgrounds/{file}", (string file, HttpContext ctx) => HandleBackgroundAsset(file, ctx));

        // Fast resume when the game is already running for this target; otherwise the launch runs
        // detached and the TV polls /api/status for its launch_id.
        app.MapPost("/api/launch", async (HttpContext ctx) =>
        {
            LaunchRequest? req;
            try { req = await ctx.Request.ReadFromJsonAsync<LaunchRequest>(ctx.RequestAborted); }
            catch { return Results.BadRequest(new { ok = false, error = "Invalid JSON payload" }); }
            // Bad JSON and a missing or blank game both return 400, with different error texts.
            if (string.IsNullOrWhiteSpace(req?.Game))
                return Results.BadRequest(new { ok = false, error = "missing_game" });

            var gameId = req.Game.Trim();
            // The token is issued before the launch decision, so both the resume and launch
            // responses carry it. It is null when there is no pairing manager.
            var pairToken = _pairing?.IssueStreamingPairTokenForLaunch(req.ClientId);
            // A fast resume reports the launch id already in the state tracker's snapshot instead
            // of creating a new one.
            if (_coordinator.TryFastResume(gameId))
            {
                _log.Log("http", $"POST /api/launch -> fast resume of '{gameId}'");
                return Results.Ok(new { ok = true, resumed = true, launch_id = _stateTracker.Snapshot.LaunchId, pair_token = pairToken });
            }

            // A client-supplied launch id is trimmed and reused, so the id the TV polls for
            // matches its own. Otherwise one is generated.
            var launchId = string.IsNullOrWhiteSpace(req.LaunchId) ? _stateTracker.GenerateLaunchId() : req.LaunchId.Trim();
            // The desktop tile launches "__desktop__", the id TryFastResume above already resumes.
            var kind = string.Equals(gameId, "__desktop__", StringComparison.OrdinalIgnoreCase) ? CommandKind.Desktop : CommandKind.LaunchGame;
            var cmd = new LauncherCommand(kind, gameId, LaunchId: launchId);
            _log.Log("http", $"POST /api/launch -> '{req.GameName ?? gameId}' ({gameId}, launch_id={launchId})");
            // Fire-and-forget: the response returns before the launch runs, and this line never
            // observes the task's exceptions.
            _ = Task.Run(() => RunBackgroundLaunchAsync(cmd, launchId, gameId));
            return Results.Ok(new { ok = true, resumed = false, launch_id = launchId, pair_token = pairToken });
        });

        app.MapPost("/api/stop", HandleStop);
        app.MapPost("/api/pc/power", (Delegate)HandlePcPower);
        app.MapPost("/api/pc/switch-window", HandleAltTab);
        app.MapPost("/api/client-error", (Delegate)HandleClientErrorAsync);

        // Registers further library routes on the same app, using the coordinator's sync service.
        LibraryEndpoints.Map(app, _coordinator.SyncService, _configStore, _log);

        app.MapGet("/api/moonlight-settings", HandleMoonlightSettingsGet);
        app.MapPut("/api/moonlight-settings", (Delegate)HandleMoonlightSettingsUpdate);

        app.MapGet("/api/ui/version", HandleUiBundleVersion);
        app.MapGet("/api/ui/bundle", HandleUiBundleManifest);

        app.MapGet("/api/network/ping", (HttpContext ctx) =>
        {
            // no-store keeps caches from answering pings, so every ping reaches the server.
            ctx.Response.Headers["Cache-Control"] = "no-store";
            return Results.NoContent();
        });

        app.MapGet("/api/network/probe-payload", HandleProbePayload);
        app.MapGet("/api/network/status", HandleNetworkInfo);
        app.MapPost("/api/network/request-check", HandleNetworkCheckRequest);
        app.MapDelete("/api/network/status", HandleNetworkCheckClear);
        app.MapPost("/api/network/evaluate", (Delegate)HandleNetworkEvaluate);

        app.MapGet("/api/logs", HandleLogs);
        app.MapGet("/api/system-setup/status", HandleSystemSetupStatus);
        app.MapPost("/api/system-setup/run", (Delegate)HandleSystemSetupRun);

        // ---- App-side UI diagnostics ----
        app.MapPost("/api/diagnostics/tv-events", (Delegate)HandleTvEventsAsync);
        app.MapPost("/api/diagnostics/tv-perf/settings", (Delegate)HandleTvPerfDiagnostics);
        app.MapGet("/api/diagnostics/export", HandleDiagnosticsExport);
        app.MapPost("/api/diagnostics/upload", (Delegate)HandleDiagnosticsUploadAsync);

        // Parses the perf batch and prints each event to the console with its category. It then
        // logs one summary line through _log and answers 204. Any parse or type failure answers
        // 400; for example, "queueDepth":"3" makes GetInt32 throw because the value is a string.
        app.MapPost("/api/diagnostics/tv-perf", async (HttpContext ctx) =>
        {
            try
            {
                using var doc = await JsonDocument.ParseAsync(ctx.Request.Body, cancellationToken: ctx.RequestAborted);
                var culture = CultureInfo.InvariantCulture;
                var src = doc.RootElement;
                var traceId = src.TryGetProperty("traceId", out var traceProp) ? traceProp.GetString() : null;
                var queueDepth = src.TryGetProperty("queueDepth", out var queueProp) ? queueProp.GetInt32() : 0;
                var batchSizes = src.TryGetProperty("batchSizes", out var bsProp) ? bsProp.GetString() : null;
                var backlogSnapshots = src.TryGetProperty("backlogSnapshots", out var backlogProp) ? backlogProp.GetInt32() : 0;
                // Null when "events" is missing or not an array, which leaves events= out of the
                // summary.
                var evCount = src.TryGetProperty("events", out var evProp) && evProp.ValueKind == JsonValueKind.Array
                    ? evProp.GetArrayLength() : (int?)null;

                foreach (var perf in FlattenPerfEvents(doc.RootElement))
                {
                    Console.WriteLine($"[tv-perf] {classifyPerfType(perf.t)} {JsonSerializer.Serialize(perf.payload, new JsonSerializerOptions { WriteIndented = false })}");
                }

                // Example: traceId "abc", queueDepth 2, backlogSnapshots 0 and no batchSizes or
                // events give "tv:received:perf trace=abc queueDepth=2 backlog=0". Long traces are
                // cut to 36 characters and batchSizes to 96.
                var message = $"tv:received:perf" +
                    (traceId != null ? $" trace={Clip(traceId, 36)}" : "") +
                    $" queueDepth={queueDepth}" +
                    (batchSizes != null ? $" batchSizes=\"{Clip(batchSizes, 96)}\"" : "") +
                    $" backlog={backlogSnapshots}" +
                    (evCount is not null ? $" events={evCount.Value.ToString(culture)}" : "");
                _log.Log("ui-diagnostics", message);
                return Results.NoContent();
            }
            catch (Exception ex)
            {
                // Failures are printed to the console only, not written to _log.
                Console.WriteLine($"[tv-perf] ERROR: {ex.Message}");
                return Results.BadRequest(new { ok = false, message = ex.Message });
            }
        });

        // --- Primary UI: returns the server UI HTML ---
        app.MapGet("/", () => Results.Redirect("/ui", permanent: false));
        // HandleServerUi serves the UI page. ServerUiFallbackHtml is the text for when the built
        // bundle is absent.
        app.MapGet("/ui", HandleServerUi);

        // Redirect /app requests to /app/index.html
        app.MapGet("/app", () => Results.Redirect("/app/index.html", permanent: false));

        // --- Individual asset serving for the unified launcher bundle (WebOS) ---
        app.MapGet("/app/{file}", (string file, HttpContext ctx) => HandleUiFile(file, ctx));
    }

    /// <summary>Each object in the ingest's "events" array, with its "type" (or "unknown").</summary>
    private static IEnumerable<(string t, JsonElement payload)> FlattenPerfEvents(JsonElement root)
    {
        // Yields nothing when "events" is missing or is not an array.
        if (!root.TryGetProperty("events", out var events) || events.ValueKind != JsonValueKind.Array)
            yield break;
        foreach (var ev in events.EnumerateArray())
        {
            // Entries that are not objects are skipped and never reach the console output.
            if (ev.ValueKind != JsonValueKind.Object)
                continue;
            // A type that is missing, not a string, or blank becomes "unknown", which
            // classifyPerfType then maps to "other".
            var t = ev.TryGetProperty("type", out var tp) && tp.ValueKind == JsonValueKind.String ? tp.GetString() ?? "" : "";
            yield return (string.IsNullOrWhiteSpace(t) ? "unknown" : t, ev);
        }
    }

    /// <summary>Groups a TV perf event type by its leading word, e.g. "nav_focus" → "input".</summary>
    private static string classifyPerfType(string t)
    {
        // Only the text before the first separator counts. For example, "Frame-drop" lowercases to
        // "frame" and maps to render, and "longtask" has no separator and matches as a whole.
        var head = t.ToLowerInvariant().Split('_', '-', '.', ':')[0];
        return head switch
        {
            "nav" or "focus" or "key" or "input" => "input",
            "frame" or "render" or "paint" or "longtask" => "render",
            "fetch" or "xhr" or "net" or "api" => "network",
            "launch" or "stream" or "session" => "session",
            "mem" or "heap" => "memory",
            _ => "other",
        };
    }

    /// <summary>
    /// Cuts to at most max characters. For example, Clip("abcdef", 4) gives "abcd", while strings
    /// of length max or less come back unchanged.
    /// </summary>
    private static string Clip(string s, int max) => s.Length <= max ? s : s[..max];
}
