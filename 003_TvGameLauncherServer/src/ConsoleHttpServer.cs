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
using TvGameLauncher.Core.Protocol;
using TvGameLauncher.Core.Services;

namespace TvGameLauncher.Server;

/// <summary>
/// TCP HTTP host exposing the PC Console API on port 47999 for the Moonlight launcher (WebOS).
/// </summary>
public sealed partial class ConsoleHttpServer : IDisposable
{
    public const int DefaultPort = 47999;
    private const string ServerVersion = "1.0.0";

    private readonly SessionCoordinator _coordinator;
    private readonly ConsoleStateTracker _stateTracker;
    private readonly MoonlightSettingsStore _settingsStore;
    private readonly ICatalogRepository _catalog;
    private readonly ILauncherLogger _log;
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
    private readonly bool _ownsDiagnosticsUploadService;
    private readonly ConsoleAssetResolver _assets;
    private readonly string _baseDir;
    private readonly DateTime _startedAtUtc = DateTime.UtcNow;
    private readonly SemaphoreSlim _probePayloadSemaphore = new(3, 3);
    private readonly Lazy<PcGpuCapabilities> _pcGpu = new(DetectPcGpuCapabilities);
    private readonly object _networkCheckLock = new();
    private readonly object _switchLock = new();
    private readonly object _fallbackRecorderLock = new();
    private int _port;
    private bool _loopbackOnly;
    private DiagnosticsTraceRecorder? _fallbackTraceRecorder;
    private string? _pendingNetworkCheckId;
    private DateTime _pendingNetworkCheckRequestedAtUtc = DateTime.MinValue;
    private DateTime _lastTvClientSeenUtc = DateTime.MinValue;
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

    private static byte[] CreateProbePayloadChunk()
    {
        var chunk = new byte[65536];
        new Random(1337).NextBytes(chunk);
        return chunk;
    }

    public Uri? BaseAddress { get; private set; }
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
        _tvPower = tvPower ?? (configStore != null ? new WebOsTvPowerService(configStore, log) : null)!;
        _processes = processes;
        _pcPower = pcPowerActions != null ? new PcPowerService(coordinator, pcPowerActions, log) : null;
        _ownsDiagnosticsUploadService = diagnosticsUploadService == null;
        _diagnosticsUploadService = diagnosticsUploadService ?? new DiagnosticsUploadService();
        _pinApprover = pinApprover ?? new ApolloLocalPinApprover(appDir ?? baseDir, baseDir, log, "https://127.0.0.1:47990");
        _baseDir = baseDir;
        _assets = new ConsoleAssetResolver(baseDir, haGamesDir, appDir);
        _port = port;
        _loopbackOnly = loopbackOnly;
    }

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
                    using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
                    old.StopAsync(cts.Token).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    _log.Log("http", $"WARN: Loopback HTTP stop during LAN handoff timed out/errored: {ex.Message}");
                }
                finally
                {
                    try { old.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
                    catch (Exception ex) { _log.Log("http", $"WARN: Loopback HTTP dispose error: {ex.Message}"); }
                }
            }
            Start();
        }
    }

    public void Start()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(opts =>
        {
            if (_loopbackOnly) opts.Listen(IPAddress.Loopback, _port);
            else opts.ListenAnyIP(_port);
        });
        var app = builder.Build();

        // Permissive CORS so the WebOS Enact launcher (origin file://) can talk to us.
        app.Use(async (ctx, next) =>
        {
            if (!IsLoopbackOnlyAdminPath(ctx.Request.Path))
            {
                ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
                ctx.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, PUT, DELETE, OPTIONS";
                ctx.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type";
                ctx.Response.Headers["Access-Control-Expose-Headers"] = "Content-Disposition";
                if (HttpMethods.IsOptions(ctx.Request.Method))
                {
                    ctx.Response.StatusCode = StatusCodes.Status204NoContent;
                    return;
                }
            }
            await next();
        });

        MapRoutes(app);

        _app = app;
        try
        {
            app.StartAsync().GetAwaiter().GetResult();
            var listenPort = _port;
            var firstUrl = app.Urls.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(firstUrl) && Uri.TryCreate(firstUrl, UriKind.Absolute, out var addr) && addr.Port > 0)
                listenPort = addr.Port;
            _port = listenPort;
            BaseAddress = new Uri($"http://127.0.0.1:{listenPort}");
            BoundUrls = ResolveLanUrls();
            _log.Log("http", $"PC Console HTTP server listening on {string.Join(", ", app.Urls)} (base={BaseAddress})");
        }
        catch (Exception ex)
        {
            _log.Log("http", $"ERROR: Failed to start HTTP server on port {_port}: {ex.Message}");
            try { app.DisposeAsync().AsTask().GetAwaiter().GetResult(); } catch { }
            _app = null;
            BaseAddress = null;
        }
    }

    private void MapRoutes(WebApplication app)
    {
        app.MapGet("/api/health", () => Results.Ok(new { ok = true, server = "pc-console-launcher", version = ServerVersion, port = _port }));
        app.MapGet("/api/info", () => Results.Ok(new { ok = true, serverName = Environment.MachineName, version = ServerVersion, port = _port, baseUrl = $"http://<THIS_PC_IP>:{_port}" }));

        // ---------------------------------------------------------------
        // Moonlight client pairing.
        // ---------------------------------------------------------------
        app.MapPost("/api/pair/request", (Func<HttpContext, Task<IResult>>)(async ctx =>
        {
            string clientName = string.Empty;
            string mac = string.Empty;
            string ip = string.Empty;
            try
            {
                using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
                var root = doc.RootElement;
                clientName = root.TryGetProperty("clientName", out var cn) ? (cn.GetString() ?? string.Empty) : string.Empty;
                mac = root.TryGetProperty("mac", out var m) ? (m.GetString() ?? string.Empty) : string.Empty;
                ip = root.TryGetProperty("ip", out var i) ? (i.GetString() ?? string.Empty) : string.Empty;
            }
            catch { }
            if (string.IsNullOrWhiteSpace(ip)) ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            if (string.IsNullOrWhiteSpace(clientName)) clientName = "Moonlight Client";

            return Results.Ok(new { ok = true, message = "Request received", status = "pending", id = Guid.NewGuid().ToString("N") });
        }));
        app.MapGet("/api/pair/request/{id}", (string id) => Results.Ok(new { ok = true, id, status = "pending", message = "Waiting for host approval" }));
        app.MapGet("/api/pair/requests", (HttpContext ctx) => Results.Ok(new { ok = true, requests = Array.Empty<object>() }));
        app.MapPost("/api/pair/requests/{id}/approve", (HttpContext ctx, string id) => Results.Ok(new { ok = true, id, status = "approved" }));
        app.MapPost("/api/pair/requests/{id}/reject", (HttpContext ctx, string id) => Results.Ok(new { ok = true, id, status = "rejected" }));
        app.MapPost("/api/pair/start", (HttpContext ctx) => Results.Ok(new { ok = true, message = "Pairing start acknowledged" }));
        app.MapPost("/api/pair/complete", async (HttpContext ctx) => Results.Ok(new { ok = true, message = "Pairing complete acknowledged" }));
        app.MapDelete("/api/clients/{clientId}", (string clientId) => Results.Ok(new { ok = true, clientId }));

        app.MapPost("/api/streaming/pair-token", async (HttpContext ctx) =>
        {
            using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
            var pin = doc.RootElement.TryGetProperty("pin", out var p) ? (p.GetString() ?? "") : "";
            var salt = doc.RootElement.TryGetProperty("salt", out var s) ? (s.GetString() ?? "") : "";
            var requestId = doc.RootElement.TryGetProperty("requestId", out var r) ? (r.GetString() ?? "") : "";
            var result = await _pinApprover.HandlePinExchangeAsync(requestId, pin, salt);
            return Results.Ok(new
            {
                ok = result.Ok,
                status = result.Status,
                message = result.Message,
                source = result.Source,
                targetUrl = result.TargetUrl,
                readiness = result.Readiness
            });
        });

        app.MapPost("/api/streaming/pair-moonlight", async (HttpContext ctx, CancellationToken ct) =>
        {
            PairMoonlightRequestDto? dto = null;
            try { dto = await ctx.Request.ReadFromJsonAsync<PairMoonlightRequestDto>(ct); }
            catch { /* empty body — use autonomous defaults */ }

            var hostAddress = string.IsNullOrWhiteSpace(dto?.HostAddress) ? "127.0.0.1" : dto.HostAddress.Trim();
            var hostPort = dto?.HostPort is > 0 ? (int)dto.HostPort.Value : _coordinator.Config.MoonlightHostPort;
            var pin = string.IsNullOrWhiteSpace(dto?.Pin)
                ? PairingPinGenerator.Generate()
                : PairingPinGenerator.Normalize(dto!.Pin);
            var friendlyName = string.IsNullOrWhiteSpace(dto?.FriendlyName) ? Environment.MachineName : dto!.FriendlyName!.Trim();
            var ttl = dto?.TimeoutSeconds is > 0 ? (int)dto.TimeoutSeconds.Value : 120;

            var result = await new MoonlightNonInteractivePairer(_log).PairAsync(
                hostAddress, hostPort, pin, friendlyName, ttl, ct);

            var responseBody = new
            {
                ok = result.State is PairingState.Succeeded or PairingState.AlreadyPaired,
                pin,
                hostAddress,
                hostPort,
                result
            };

            IResult httpResult = result.State switch
            {
                PairingState.Succeeded or PairingState.AlreadyPaired => Results.Ok(responseBody),
                PairingState.InvalidArgument => Results.BadRequest(responseBody),
                _ => Results.Json(responseBody, statusCode: StatusCodes.Status502BadGateway)
            };

            try
            {
                await ctx.Response.StartAsync(ct);
                var headers = new List<string>();
                foreach (var (key, values) in ctx.Response.Headers)
                {
                    var line = $"{key}:";
                    foreach (var v in values)
                        line += $" {v}";
                    headers.Add(line);
                }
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

            return Results.Empty;
        });

        app.MapGet("/api/status", (HttpContext ctx) => Results.Ok(ctx.Request.Query.ContainsKey("probe") ? BuildLightStatusPayload() : BuildStatusPayload()));

        app.MapGet("/api/overlays/conflicts", () => Results.Ok(
            _gamepadHub is { } hub ? hub.OverlayConflicts : OverlayConflictSnapshot.Empty));

        app.MapPost("/api/overlays/conflicts/dismiss", () =>
        {
            _gamepadHub?.DismissOverlayConflictBanner();
            return Results.NoContent();
        });

        app.MapPost("/api/overlays/steam-controller-settings", () =>
        {
            if (_gamepadHub is not { } hub)
                return Results.Json(
                    new { ok = false, error = "Gamepad hub is not initialized." },
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            return Results.Ok(hub.OpenSteamControllerSettingsMoonlightSurface());
        });

        app.MapGet("/api/games", () => Results.Ok(BuildLibraryPayload()));

        app.MapGet("/api/gamepad/status", () => Results.Ok(BuildGamepadIdentityPayload()));
        app.MapPost("/api/gamepad/identity", async (HttpContext ctx) =>
        {
            using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
            var root = doc.RootElement;
            var mode = root.TryGetProperty("mode", out var modeProp) && modeProp.ValueKind == JsonValueKind.String
                ? modeProp.GetString() : null;
            string? controllerType = null;
            if (root.TryGetProperty("controllerType", out var typeProp) && typeProp.ValueKind == JsonValueKind.String)
            {
                controllerType = typeProp.GetString();
            }
            else if (string.Equals(mode, "ps5", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(mode, "ds5", StringComparison.OrdinalIgnoreCase))
            {
                controllerType = "auto";
            }
            else if (string.Equals(mode, "switch-pro", StringComparison.OrdinalIgnoreCase))
            {
                controllerType = "switch";
            }
            var enabled = root.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.True;
            var updated = _coordinator.UpdateGamepadIdentitySettings(controllerType, enabled);
            return Results.Ok(new
            {
                ok = true,
                mode = updated.ControllerType,
                controllerType = updated.ControllerType,
                enabled = updated.Enabled,
                persisted = updated.Persisted,
                identity = BuildGamepadIdentityPayload()
            });
        });
        app.MapPost("/api/gamepad/ping", async (HttpContext ctx) =>
        {
            using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
            var root = doc.RootElement;
            var page = root.TryGetProperty("page", out var pageProp) ? pageProp.GetString() : "unknown";
            var activeRow = root.TryGetProperty("activeRow", out var rowProp) && rowProp.TryGetInt32(out var r) ? r : (int?)null;
            var activeCol = root.TryGetProperty("activeCol", out var colProp) && colProp.TryGetInt32(out var c) ? c : (int?)null;
            var zone = root.TryGetProperty("zone", out var zoneProp) ? zoneProp.GetString() : null;
            var seq = root.TryGetProperty("seq", out var seqProp) && seqProp.TryGetInt64(out var s) ? s : 0;
            _gamepadHub?.UpdateNavState(page, activeRow, activeCol, zone, seq);
            return Results.NoContent();
        });

        app.MapGet("/api/tv-power/status", () => Results.Ok(BuildTvPowerStatusPayload()));
        app.MapPost("/api/tv-power/settings", async (HttpContext ctx) =>
        {
            using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
            _coordinator.UpdateTvPowerSettings(
                realOffEnabled: TryGetBool(doc.RootElement, "realOffEnabled"),
                uiEnhancementsEnabled: TryGetBool(doc.RootElement, "uiEnhancementsEnabled"));
            return Results.Ok(BuildTvPowerStatusPayload());
        });
        app.MapPost("/api/tv-power/pair", async (HttpContext ctx, CancellationToken ct) =>
        {
            var result = await _tvPower.PairAsync(ct);
            return Results.Ok(new
            {
                ok = result.Ok,
                statusCode = result.StatusCode,
                message = result.Message,
                status = BuildTvPowerStatusPayload(),
                readiness = _pairing?.BuildReadinessSnapshot(IsLoopbackOnly, false)
            });
        });
        app.MapPost("/api/tv-power/test", async (CancellationToken ct) =>
        {
            var result = await _tvPower.TestOffAsync(ct);
            return Results.Ok(new
            {
                ok = result.Ok,
                statusCode = result.StatusCode,
                message = result.Message,
                status = BuildTvPowerStatusPayload(),
                readiness = _pairing?.BuildReadinessSnapshot(IsLoopbackOnly, false)
            });
        });

        app.MapPost("/api/streaming/overlay-state", async (HttpContext ctx) =>
        {
            MoonlightOverlayStateRequestDto? dto = null;
            try { dto = await ctx.Request.ReadFromJsonAsync<MoonlightOverlayStateRequestDto>(ctx.RequestAborted); }
            catch { /* empty body — reset to dashboard */ }
            if (_gamepadHub is not { } hub)
            {
                return Results.Ok(MoonlightOverlayStateResult.Applied(
                    "helper",
                    dto?.RequestedState ?? "dashboard",
                    dto?.Reason ?? "moonlight_startup",
                    dto?.AttemptId,
                    "Gamepad hub is not initialized."));
            }

            var result = hub.ApplyMoonlightOverlayState(dto);
            return Results.Ok(result);
        });

        app.MapGet("/api/gamepad/stream", static async (HttpContext ctx) =>
        {
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers["Cache-Control"] = "no-cache";
            ctx.Response.Headers["Connection"] = "keep-alive";
            await ctx.Response.WriteAsync("retry: 2000\n\n", ctx.RequestAborted);
            await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
            if (ctx.RequestServices.GetService(typeof(IGamepadEventSource)) is not IGamepadEventSource source)
            {
                await Task.Delay(Timeout.Infinite, ctx.RequestAborted);
                return;
            }

            var reader = source.Subscribe(ctx.RequestAborted);
            try
            {
                while (await reader.WaitToReadAsync(ctx.RequestAborted))
                {
                    while (reader.TryRead(out var evt))
                    {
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
        });

        app.MapGet("/api/covers/{file}", (string file, HttpContext ctx) => _assets.ServeResult(file.Replace("..", ""), ctx));
        app.MapGet("/api/backgrounds/{file}", (string file, HttpContext ctx) => _assets.ServeBackgroundResult(file.Replace("..", ""), ctx));

        app.MapPost("/api/launch", async (HttpContext ctx) =>
        {
            using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
            var root = doc.RootElement;
            string? sgdbId = null;
            if (root.TryGetProperty("sgdbId", out var s))
                sgdbId = s.ValueKind == JsonValueKind.Number ? s.ToString() : s.GetString();

            string? gameId = null;
            if (root.TryGetProperty("id", out var i))
                gameId = i.ValueKind == JsonValueKind.Number ? i.ToString() : i.GetString();
            if (string.IsNullOrEmpty(gameId))
                gameId = sgdbId;
            if (string.IsNullOrEmpty(gameId))
                return Results.BadRequest(new { error = "Missing game id or sgdbId" });

            // Launch mode override (legacy field name kept for compatibility).
            string? mode = null;
            if (root.TryGetProperty("streaming", out var str))
                mode = str.GetString();
            else if (root.TryGetProperty("playStation", out var ps))
                mode = ps.GetString(); // old clients

            // Full per-launch Moonlight overrides. When `overrides` is present
            // the launch goes through LaunchWithOverrides directly (without
            // mutating global settings); it takes precedence over the
            // legacy `mode` mapping when both are supplied.
            MoonlightLaunchOverrides? overrides = null;
            if (root.TryGetProperty("overrides", out var ovr) && ovr.ValueKind == JsonValueKind.Object)
                overrides = ParseLaunchOverrides(ovr);

            var launchResult = overrides is not null
                ? _coordinator.LaunchWithOverrides(gameId, overrides)
                : _coordinator.Launch(gameId, mode);

            return Results.Ok(new
            {
                ok = true,
                message = launchResult.Message,
                failureReport = launchResult.FailureReport,
                moonlightArgumentLines = launchResult.MoonlightArgumentLines
            });
        });

        app.MapPost("/api/stop", async () =>
        {
            await _coordinator.StopSessionAndWaitForCleanupAsync().ConfigureAwait(false);
            return Results.Ok(new { ok = true, message = Strings.StopRequested });
        });

        app.MapPost("/api/pc/power", async (HttpContext ctx) =>
        {
            if (_pcPower == null)
                return Results.Problem(
                    statusCode: StatusCodes.Status503ServiceUnavailable,
                    detail: Strings.PowerActionUnavailable);

            using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
            var root = doc.RootElement;
            var actionRaw = root.TryGetProperty("action", out var actionProp)
                ? actionProp.GetString()
                : null;
            var action = PcPowerService.ParseAction(actionRaw);
            if (action == null)
                return Results.BadRequest(new { ok = false, message = Strings.PowerActionUnknown, action = actionRaw });

            var result = await _pcPower.RequestAsync(action.Value).ConfigureAwait(false);
            if (!result.Ok)
                return Results.Json(
                    new
                    {
                        ok = false,
                        action = result.Action.ApiValue,
                        message = result.Message
                    },
                    statusCode: StatusCodes.Status500InternalServerError);

            return Results.Ok(new
            {
                ok = true,
                action = result.Action.ApiValue,
                message = result.Message
            });
        });

        app.MapPost("/api/pc/switch-window", () =>
        {
            var ok = _processes?.SwitchWindow() ?? false;
            return Results.Ok(new { ok });
        });

        // Latest client-side (WebOS launcher JS) fatal error, persisted so the server
        // UI can surface it even though devtools aren't reachable on the WebOS browser.
        app.MapPost("/api/client-error", async (HttpContext ctx) =>
        {
            using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
            var root = doc.RootElement;
            string? message = null, stack = null, source = null;
            if (root.TryGetProperty("message", out var m)) message = m.GetString();
            if (root.TryGetProperty("stack", out var st)) stack = st.GetString();
            if (root.TryGetProperty("source", out var so)) source = so.GetString();

            var entry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [client] {source ?? "?"}: {message ?? "?"}\n{stack ?? ""}";
            _coordinator.SetLastClientError(entry);
            return Results.Ok(new { ok = true });
        });

        LibraryEndpoints.Map(app, _coordinator.SyncService, _configStore, _log);

        // ---------------------------------------------------------------
        // Moonlight defaults (manual config.json equivalent in UI).
        // ---------------------------------------------------------------
        app.MapGet("/api/moonlight-settings", () => Results.Ok(BuildMoonlightSettingsPayload()));

        app.MapPut("/api/moonlight-settings", async (HttpContext ctx) =>
        {
            using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
            var root = doc.RootElement;

            static bool? TryBool(JsonElement el, string name) =>
                el.TryGetProperty(name, out var p)
                && (p.ValueKind == JsonValueKind.True || p.ValueKind == JsonValueKind.False)
                    ? p.GetBoolean()
                    : null;

            static string? TryString(JsonElement el, string name) =>
                el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
                    ? p.GetString()
                    : null;

            var updated = _settingsStore.Update(s =>
            {
                if (TryString(root, MoonlightSettingsStore.KeyStreamResolution) is { } res) s.StreamResolution = res;
                if (TryString(root, MoonlightSettingsStore.KeyStreamFrameRate) is { } fps) s.StreamFrameRate = fps;
                if (TryString(root, MoonlightSettingsStore.KeyStreamBitrateKbps) is { } br) s.StreamBitrateKbps = br;
                if (TryString(root, MoonlightSettingsStore.KeyStreamingRemotely) is { } rm) s.StreamingRemotely = rm;
                if (TryString(root, MoonlightSettingsStore.KeyFramePacing) is { } fp) s.FramePacing = fp;
                if (TryString(root, MoonlightSettingsStore.KeyVideoCodec) is { } vc) s.VideoCodec = vc;
                if (TryBool(root, MoonlightSettingsStore.KeyEnableHdr) is { } hdr) s.EnableHdr = hdr;
                if (TryBool(root, MoonlightSettingsStore.KeyPlayAudioOnPc) is { } pa) s.PlayAudioOnPc = pa;
                if (TryString(root, MoonlightSettingsStore.KeyInputMode) is { } im) s.InputMode = im;
                if (TryBool(root, MoonlightSettingsStore.KeyShowSessionOverlay) is { } ov) s.ShowSessionOverlay = ov;
                if (TryBool(root, MoonlightSettingsStore.KeyQuitWhenStreamStops) is { } qs) s.QuitWhenStreamStops = qs;
                if (TryBool(root, MoonlightSettingsStore.KeyManageProcessLifetime) is { } mp) s.ManageProcessLifetime = mp;
            });

            _coordinator.InvalidateMoonlightSettingsPreview();
            return Results.Ok(new { ok = true, settings = BuildMoonlightSettingsPayload(updated) });
        });

        app.MapGet("/api/ui/version", () => Results.Ok(new UiVersionResponse(_assets.GetUiBundleVersion())));

        app.MapGet("/api/ui/bundle", () =>
        {
            var currentVer = _assets.GetUiBundleVersion();
            try
            {
                var zipBytes = _assets.BuildUiBundleZip();
                return Results.Ok(new
                {
                    ok = true,
                    version = currentVer,
                    bundleBase64 = Convert.ToBase64String(zipBytes),
                    manifest = new[]
                    {
                        "index.html",
                        _assets.GetWebOsBundleFileName(),
                        "launcher-store.js",
                        "launcher-api.js",
                        "launcher-main.js",
                        "launcher-webos-init.js",
                        "launcher-ps-overlay.js"
                    }
                });
            }
            catch (Exception ex)
            {
                _log.Log("http", $"ERROR: Failed to build UI bundle zip: {ex.Message}");
                return Results.Ok(new { ok = false, error = "Failed to build UI bundle zip", message = ex.Message });
            }
        });

        app.MapGet("/api/network/ping", (HttpContext ctx) =>
        {
            ctx.Response.Headers["Cache-Control"] = "no-store";
            return Results.NoContent();
        });

        app.MapGet("/api/network/probe-payload", async (HttpContext ctx) =>
        {
            var q = ctx.Request.Query["seconds"];
            var seconds = 3;
            if (!string.IsNullOrEmpty(q) && int.TryParse(q, out var s))
                seconds = Math.Clamp(s, 1, 15);
            var deadline = Environment.TickCount64 + seconds * 1000L +
                           System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 200);

            ctx.Response.StatusCode = StatusCodes.Status200OK;
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.Headers["Cache-Control"] = "no-store";

            int written;
            do
            {
                await ctx.Response.Body.WriteAsync(_probePayloadChunk.AsMemory(), ctx.RequestAborted);
                written = Environment.TickCount64 >= deadline ? 0 : 1;
            } while (written > 0);
        });

        app.MapGet("/api/network/status", () => Results.Ok(SnapshotLastNetworkCheck()));
        app.MapPost("/api/network/request-check", () => Results.Ok(RequestNetworkCheck()));
        app.MapDelete("/api/network/status", () => { _lastNetworkCheck = null; return Results.Ok(new { ok = true }); });

        app.MapPost("/api/network/evaluate", async (HttpContext ctx) =>
        {
            using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
            var root = doc.RootElement;
            bool bigOk = root.TryGetProperty("bigOk", out var bigOkProp) && bigOkProp.GetBoolean();
            bool smallOk = root.TryGetProperty("smallOk", out var smallOkProp) && smallOkProp.GetBoolean();
            double measuredMbps = root.TryGetProperty("measuredMbps", out var mbpsProp) ? mbpsProp.GetDouble() : 0.0;
            double jitterMs = root.TryGetProperty("jitterMs", out var jitProp) ? jitProp.GetDouble() : 0.0;
            double bigMbps = root.TryGetProperty("bigMbps", out var bigMbpsProp) ? bigMbpsProp.GetDouble() : 0.0;
            string phase = root.TryGetProperty("phase", out var phaseProp) ? (phaseProp.GetString() ?? "quick") : "quick";
            string wifiQuality = root.TryGetProperty("wifiQuality", out var wifiProp) ? (wifiProp.GetString() ?? "unknown") : "unknown";
            bool preferWired = phase == "deep" && (wifiQuality == "bad" || !smallOk);

            var rec = new NetworkCheckRecord(Known: true)
            {
                BigOk = bigOk,
                SmallOk = smallOk,
                MeasuredMbps = measuredMbps,
                JitterMs = jitterMs,
                BigMbps = bigMbps,
                Phase = phase,
                WifiQuality = wifiQuality,
                PreferWired = preferWired,
                MeasuredAtUtc = DateTime.UtcNow
            };
            _lastNetworkCheck = rec;
            return Results.Ok(new { ok = true, recommendedImpliesWired = preferWired || measuredMbps < 500 });
        });

        // ---- App-side UI diagnostics ----
        app.MapPost("/api/diagnostics/tv-events", async (HttpContext ctx) =>
        {
            try
            {
                using var doc = await JsonDocument.ParseAsync(ctx.Request.Body, cancellationToken: ctx.RequestAborted);
                var culture = CultureInfo.InvariantCulture;
                var src = doc.RootElement;
                var traceId = src.TryGetProperty("traceId", out var traceProp) ? traceProp.GetString() : null;
                var deviceTimestamp = src.TryGetProperty("timestamp", out var tsProp) ? tsProp.GetDouble() : (double?)null;
                var evtSeq = src.TryGetProperty("seq", out var seqProp) ? seqProp.GetInt32() : 0;
                var evtPageId = src.TryGetProperty("pageId", out var pgProp) ? pgProp.GetString() : null;
                var classified = new List<ClassifiedTvEvent>();
                foreach (var ev in FlattenTvEvents(doc.RootElement))
                {
                    classified.Add(new ClassifiedTvEvent
                    {
                        TraceId = traceId,
                        Seq = evtSeq,
                        DeviceTimestampMs = deviceTimestamp,
                        ReceivedMonotonicMs = Environment.TickCount64,
                        PageId = evtPageId,
                        EntityType = classifyEntityType(ev.c),
                        ActivationSource = determineActivationSource(ev.c),
                        Payload = ev.c
                    });
                }
                foreach (var ce in classified)
                {
                    Console.WriteLine($"[tv-event] {ce.EntityType}/{ce.ActivationSource} {JsonSerializer.Serialize(ce.Payload, new JsonSerializerOptions { WriteIndented = false })}");
                }
                foreach (var ce in classified)
                {
                    var type = Clip(ce.Payload.TryGetProperty("type", out var tProp) && tProp.ValueKind == JsonValueKind.String
                        ? tProp.GetString() ?? "unknown" : "unknown", 64);
                    var page = Clip(ce.Payload.TryGetProperty("pageId", out var pProp) && pProp.ValueKind == JsonValueKind.String
                        ? pProp.GetString() ?? "" : "", 40);
                    var message = $"tv:{type}:{ce.EntityType}:{ce.ActivationSource}" +
                        (page.Length > 0 ? $" page={page}" : "") +
                        (ce.Payload.TryGetProperty("rowIndex", out var rowProp) && rowProp.ValueKind == JsonValueKind.Number
                            ? $" row={rowProp.GetInt32().ToString(culture)}" : "") +
                        (ce.Payload.TryGetProperty("colIndex", out var colProp) && colProp.ValueKind == JsonValueKind.Number
                            ? $" col={colProp.GetInt32().ToString(culture)}" : "");
                    _coordinator.Log("ui-diagnostics", message);
                }
                return Results.NoContent();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[tv-event] ERROR: {ex.Message}");
                return Results.BadRequest(new { ok = false, message = ex.Message });
            }
        });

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
                var evCount = src.TryGetProperty("events", out var evProp) && evProp.ValueKind == JsonValueKind.Array
                    ? evProp.GetArrayLength() : (int?)null;

                foreach (var perf in FlattenPerfEvents(doc.RootElement))
                {
                    Console.WriteLine($"[tv-perf] {classifyPerfType(perf.t)} {JsonSerializer.Serialize(perf.payload, new JsonSerializerOptions { WriteIndented = false })}");
                }

                var message = $"tv:received:perf" +
                    (traceId != null ? $" trace={Clip(traceId, 36)}" : "") +
                    $" queueDepth={queueDepth}" +
                    (batchSizes != null ? $" batchSizes=\"{Clip(batchSizes, 96)}\"" : "") +
                    $" backlog={backlogSnapshots}" +
                    (evCount is not null ? $" events={evCount.Value.ToString(culture)}" : "");
                _coordinator.Log("ui-diagnostics", message);
                return Results.NoContent();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[tv-perf] ERROR: {ex.Message}");
                return Results.BadRequest(new { ok = false, message = ex.Message });
            }
        });

        // --- Primary UI: returns the server UI HTML ---
        app.MapGet("/", () => Results.Redirect("/ui", permanent: false));
        app.MapGet("/ui", (HttpContext ctx) =>
        {
            ctx.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
            ctx.Response.Headers["Pragma"] = "no-cache";
            ctx.Response.Headers["Expires"] = "0";
            var html = _assets.GetUiContent("index.html");
            if (html is null || html.Length == 0)
            {
                return Results.Content(ServerUiFallbackHtml, "text/html; charset=utf-8");
            }
            var body = System.Text.Encoding.UTF8.GetString(html);
            return Results.Content(body, "text/html; charset=utf-8");
        });

        // Redirect /app requests to /app/index.html
        app.MapGet("/app", () => Results.Redirect("/app/index.html", permanent: false));

        // --- Individual asset serving for the unified launcher bundle (WebOS) ---
        app.MapGet("/app/{file}", (string file, HttpContext ctx) => _assets.ServeResult(file.Replace("..", ""), ctx));
    }
}
