/*
 * HTTP endpoint handlers that read and check each request, pass the work to injected services
 * (coordinator, config and settings stores, PC power, asset loader, setup delegates) and turn the
 * outcome into a JSON or binary result. The network-check handlers share the pending request id
 * and the last time the TV was seen, guarded by _networkCheckLock. A request sets a pending id
 * only while the TV was seen recently, an evaluation clears it, and a clear resets both. A
 * semaphore limits probe downloads, and an interlocked flag stops system setup from running twice
 * at once.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Logging;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;
using TvGameLauncher.Core.Services;

namespace TvGameLauncher.Server;

public sealed partial class ConsoleHttpServer : IDisposable
{
    /// <summary>
    /// Stores the overlay flag, then gives the coordinator three callbacks. Each callback clears
    /// BigPictureHintPending and sets BigPictureHintDismissed, so whichever one runs, the hint is
    /// not offered again. The first also opens the controller settings URI, and the second also
    /// switches the TV power shortcut mode.
    /// </summary>
    public async Task<IResult> HandleStreamOverlayState(HttpContext ctx)
    {
        OverlayStateRequest? r;
        // Any exception while deserializing, including a body that is not JSON, becomes a 400.
        try
        {
            r = await ctx.Request.ReadFromJsonAsync<OverlayStateRequest>();
        }
        catch
        {
            return Results.BadRequest(new { error = "Invalid JSON body" });
        }
        // A literal JSON null body deserializes to null and is rejected here.
        if (r is null) return Results.BadRequest(new { error = "Missing body" });
        _stateTracker.SetStreamOverlayOpen(r.Open);
        _log.Log("gamepad", $"Stream overlay state updated (open={r.Open})");
        // With no config store both flags are false, so no hint is offered. Pending=true with
        // dismissed=false gives offerHint=true; pending=true with dismissed=true gives false.
        var cfg = _configStore?.Current;
        var hintPending = cfg?.BigPictureHintPending ?? false;
        var hintDismissed = cfg?.BigPictureHintDismissed ?? false;
        var offerHint = hintPending && !hintDismissed;
        _coordinator.OnStreamOverlayStateChanged(
            r.Open,
            offerHint,
            () =>
            {
                _configStore?.UpdateOverlayCoexistence(c =>
                {
                    c.BigPictureHintPending = false;
                    c.BigPictureHintDismissed = true;
                });
                // The hint flags are written before the launch, so a failed launch is only logged
                // and the hint stays dismissed.
                try
                {
                    _processes?.StartUri("steam://settings/controller");
                }
                catch (Exception ex)
                {
                    _log.Log("server", "WARN: Failed to open steam://settings/controller: " + ex.Message);
                }
            },
            () =>
            {
                _configStore?.UpdateTvPowerShortcut(s => s.ShortcutMode = "start_select_hold");
                _configStore?.UpdateOverlayCoexistence(c =>
                {
                    c.BigPictureHintPending = false;
                    c.BigPictureHintDismissed = true;
                });
            },
            () =>
            {
                _configStore?.UpdateOverlayCoexistence(c =>
                {
                    c.BigPictureHintPending = false;
                    c.BigPictureHintDismissed = true;
                });
            });
        // The reply echoes the requested flag, not anything the coordinator decided.
        return Results.Ok(new { ok = true, open = r.Open });
    }

    public IResult HandleCoverAsset(string file, HttpContext ctx)
    {
        // The covers and backgrounds handlers differ only in the folder name; the file name is
        // passed on unchanged.
        return ServeAsset("covers", file, ctx);
    }

    public IResult HandleBackgroundAsset(string file, HttpContext ctx)
    {
        return ServeAsset("backgrounds", file, ctx);
    }

    // ─── PC UI: stop / alt-tab ───

    public async Task<IResult> HandleStop()
    {
        _log.Log("http", "POST /api/stop -> Stopping active session");
        // ok reflects a zero exit code, while state always reports "stopped" whatever the result.
        var result = await _coordinator.StopSessionAsync(true, false, "api_stop");
        return Results.Ok(new { ok = result.ExitCode == 0, state = "stopped", message = result.Message });
    }

    public async Task<IResult> HandlePcPower(HttpContext ctx)
    {
        // Checked before the body is read, so without a power service every call gets 503.
        if (_pcPower == null)
            return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
        // Stays null when the root is not an object or "action" is missing or not a string. A null
        // value then fails both comparisons below and yields invalid_action, not invalid_json.
        string? rawAction = null;
        try
        {
            var stream = ctx.Request.Body;
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ctx.RequestAborted);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("action", out var actionEl) &&
                actionEl.ValueKind == JsonValueKind.String)
            {
                rawAction = actionEl.GetString();
            }
        }
        catch
        {
            return Results.BadRequest(new { error = "invalid_json" });
        }
        // Matching ignores case, so "Sleep" or "RESTART" are accepted; the reply reports the
        // lowercase enum name.
        if (!string.Equals(rawAction, "sleep", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(rawAction, "restart", StringComparison.OrdinalIgnoreCase))
        {
            return Results.BadRequest(new { error = "invalid_action", allowed = new[] { "sleep", "restart" } });
        }
        var action = string.Equals(rawAction, "restart", StringComparison.OrdinalIgnoreCase)
            ? PcPowerAction.Restart
            : PcPowerAction.Sleep;
        _log.Log("http", $"POST /api/pc/power -> {action}");
        // Preparation is awaited inside the request and supplies cleanedSession, while execution
        // is deferred below.
        var result = await _pcPower.PrepareAsync(action, ctx.RequestAborted);
        // Execution starts 250 ms later and is not awaited, so the client gets ok=true before it
        // runs. A refusal or exception is only logged.
        _ = Task.Run(async () =>
        {
            await Task.Delay(250);
            try
            {
                if (!await _pcPower.ExecuteAsync(action))
                    _log.Log("power", $"PC {action} was not carried out (refused by the OS or already in flight).");
            }
            catch (Exception ex)
            {
                _log.Log("power", $"PC {action} execution failed: {ex.Message}");
            }
        });
        return Results.Ok(new
        {
            ok = true,
            action = action.ToString().ToLowerInvariant(),
            cleanedSession = result.CleanedSession,
        });
    }

    public IResult HandleAltTab()
    {
        // The coordinator's result appears as switched, while the top-level ok is always true.
        var (ok, title, process) = _coordinator.SwitchToNextVisibleWindow();
        return Results.Ok(new { ok = true, switched = ok, windowTitle = title, process });
    }

    public IResult HandleMoonlightSettingsGet()
    {
        return Results.Ok(_settingsStore.Read());
    }

    public async Task<IResult> HandleMoonlightSettingsUpdate(HttpContext ctx)
    {
        Dictionary<string, JsonElement>? updates;
        try
        {
            // Values stay raw JsonElements, so the store decides how to treat each key. The logged
            // count is the number of keys sent, not the number changed.
            updates = await ctx.Request.ReadFromJsonAsync<Dictionary<string, JsonElement>>();
        }
        catch
        {
            return Results.BadRequest(new { ok = false, error = "Invalid JSON payload" });
        }
        // A JSON null body yields null here.
        if (updates == null)
            return Results.BadRequest(new { ok = false, error = "Empty payload" });

        try
        {
            // The store's merged settings become the response. Any exception while updating turns
            // into a 500 with a generic message.
            var merged = _settingsStore.Update(updates);
            _log.Log("http", $"PUT /api/moonlight-settings -> Updated {updates.Count} key(s)");
            return Results.Ok(merged);
        }
        catch (Exception ex)
        {
            _log.Log("http", "ERROR: Failed to save moonlight_settings.json: " + ex.Message);
            return Results.Json(new { ok = false, error = "Failed to persist settings" }, statusCode: 500);
        }
    }

    public IResult HandleUiBundleVersion()
    {
        var bundle = _assets.LoadUiBundle();
        if (bundle == null)
            return Results.NotFound(new { error = "UI bundle directory not found" });
        // version is the first 12 characters of the hash, the same prefix the manifest reports.
        return Results.Ok(new { version = bundle.Hash.Substring(0, 12), hash = bundle.Hash });
    }

    public IResult HandleUiBundleManifest()
    {
        var bundle = _assets.LoadUiBundle();
        if (bundle == null)
            return Results.NotFound(new { error = "UI bundle directory not found" });
        return Results.Ok(new { version = bundle.Hash.Substring(0, 12), hash = bundle.Hash, files = bundle.Files });
    }

    public async Task HandleProbePayload(HttpContext ctx)
    {
        // A zero timeout means no waiting: with no free slot the caller gets 429 at once. The
        // early return sits outside the try, so Release runs only after a successful acquire.
        if (!await _probePayloadSemaphore.WaitAsync(0))
        {
            ctx.Response.StatusCode = 429;
            return;
        }
        try
        {
            // The default is 2 MiB. A positive "bytes" value is clamped to 64 KiB–8 MiB, so
            // bytes=10000 gives 65536 and bytes=20000000 gives 8388608. Zero, negative or
            // non-numeric values keep 2097152.
            var size = 2 * 1024 * 1024;
            if (int.TryParse((string?)ctx.Request.Query["bytes"], out var requested) && requested > 0)
                size = Math.Clamp(requested, 64 * 1024, 8 * 1024 * 1024);

            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/octet-stream";
            // The length is declared up front. The loop below lowers remaining by min(chunk
            // length, remaining), so exactly size bytes are written unless the client aborts.
            ctx.Response.ContentLength = size;
            ctx.Response.Headers["Cache-Control"] = "no-store";

            var remaining = size;
            while (remaining > 0 && !ctx.RequestAborted.IsCancellationRequested)
            {
                var toWrite = Math.Min(ProbePayloadChunk.Length, remaining);
                await ctx.Response.Body.WriteAsync(ProbePayloadChunk.AsMemory(0, toWrite), ctx.RequestAborted);
                remaining -= toWrite;
            }
            if (!ctx.RequestAborted.IsCancellationRequested)
                await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _probePayloadSemaphore.Release();
        }
    }

    public IResult HandleNetworkInfo()
    {
        var cfg = _configStore?.Current;
        // Prefers the recorder's last check and falls back to the local field when there is no
        // recorder or it returns null.
        var lastCheck = _traceRecorder?.LastNetworkCheck ?? _lastNetworkCheck;
        var (pcInterfaceType, pcLinkSpeedMbps) = DetectPrimaryPcLinkInfo();
        return Results.Ok(new
        {
            probePort = cfg?.NetworkProbePort ?? UdpNetworkProbeServer.DefaultProbePort,
            pcInterfaceType,
            pcLinkSpeedMbps,
            pcGpu = _pcGpu.Value,
            tvOnline = IsTvClientOnline(),
            pendingRequestId = GetActivePendingNetworkCheckId(),
            lastCheck,
        });
    }

    public IResult HandleNetworkCheckRequest()
    {
        string? requestId = null;
        bool tvOnline;
        lock (_networkCheckLock)
        {
            // The TV counts as online if it was seen within the last 15 seconds; default means
            // never seen. The id is the first 12 of the 32 hex digits a GUID gives with format
            // "N".
            tvOnline = _lastTvClientSeenUtc != default
                && (DateTime.UtcNow - _lastTvClientSeenUtc).TotalSeconds <= 15;
            if (tvOnline)
            {
                requestId = Guid.NewGuid().ToString("N").Substring(0, 12);
                // A new request replaces any earlier pending id.
                _pendingNetworkCheckId = requestId;
                _pendingNetworkCheckRequestedAtUtc = DateTime.UtcNow;
            }
        }
        _log.Log("netprobe", $"Remote network check requested from PC UI (request_id={requestId ?? "none"}, tv_online={tvOnline})");
        // When offline, no pending id is recorded, ok is false and requestId is an empty string.
        return Results.Ok(new { ok = tvOnline, requestId = requestId ?? "", tvOnline });
    }

    public IResult HandleNetworkCheckClear()
    {
        // Resetting the last-seen time makes the TV look offline, so a request right after a clear
        // returns ok=false until the TV is seen again.
        _lastNetworkCheck = null;
        _traceRecorder?.ClearNetworkCheck();
        lock (_networkCheckLock)
        {
            _pendingNetworkCheckId = null;
            _lastTvClientSeenUtc = default;
        }
        return Results.Ok(new { ok = true });
    }

    public async Task<IResult> HandleNetworkEvaluate(HttpContext ctx)
    {
        NetworkEvaluateRequest? r;
        try
        {
            r = await ctx.Request.ReadFromJsonAsync<NetworkEvaluateRequest>();
        }
        catch
        {
            return Results.BadRequest(new { ok = false, error = "Invalid JSON payload" });
        }
        if (r is null)
            return Results.BadRequest(new { ok = false, error = "Missing network metrics payload" });

        var (detectedInterfaceType, detectedLinkSpeedMbps) = DetectPrimaryPcLinkInfo();
        // A non-blank interface type from the client overrides detection. The link speed overrides
        // it only when positive, so null, 0 or negative values fall back to the detected value.
        var pcInterfaceType = !string.IsNullOrWhiteSpace(r.PcInterfaceType)
            ? NetworkAutoProfilePolicy.NormalizeInterfaceType(r.PcInterfaceType)
            : detectedInterfaceType;
        var pcLinkSpeedMbps = r.PcLinkSpeedMbps is > 0 ? r.PcLinkSpeedMbps : detectedLinkSpeedMbps;
        var tvInterfaceType = NetworkAutoProfilePolicy.NormalizeInterfaceType(r.TvInterfaceType);
        // Anything but "http" in any case, including null, is treated as udp.
        var transport = string.Equals(r.ProbeTransport, "http", StringComparison.OrdinalIgnoreCase) ? "http" : "udp";
        // Each metric is rounded to two decimals and floored at zero, and loss is also capped at
        // 100. A loss of 104.567 rounds to 104.57 and clamps to 100, and an RTT of -3.2 becomes 0.
        var metrics = new NetworkProbeMetrics(
            Math.Max(0d, Math.Round(r.BandwidthMbps, 2)),
            Math.Max(0d, Math.Round(r.RttMs, 2)),
            Math.Max(0d, Math.Round(r.JitterMs, 2)),
            Math.Clamp(Math.Round(r.PacketLossPct, 2), 0d, 100d),
            pcInterfaceType,
            transport,
            pcLinkSpeedMbps,
            tvInterfaceType);
        var recommendation = NetworkAutoProfilePolicy.Evaluate(metrics, r.Display);
        // The name is trimmed and cut to 64 characters; a 70-character name keeps its first 64,
        // and a blank one becomes null.
        var clientName = string.IsNullOrWhiteSpace(r.ClientName)
            ? null
            : r.ClientName.Trim().Substring(0, Math.Min(64, r.ClientName.Trim().Length));
        // The timestamp is UTC in round-trip "o" format.
        var record = new NetworkCheckRecord(DateTime.UtcNow.ToString("o"), metrics, recommendation, clientName);
        _lastNetworkCheck = record;
        _traceRecorder?.RecordNetworkCheck(record);
        lock (_networkCheckLock)
        {
            // The pending id is cleared whether or not this evaluation answers it.
            _pendingNetworkCheckId = null;
        }
        _log.Log("netprobe", $"Evaluated network: {metrics.BandwidthMbps:F1} Mbps, RTT={metrics.RttMs:F1}ms, Jitter={metrics.JitterMs:F1}ms, Loss={metrics.PacketLossPct:F1}%, PC={metrics.PcInterfaceType} -> {recommendation.QualityGrade} ({recommendation.Width}x{recommendation.Height}@{recommendation.Fps} {recommendation.BitrateKbps}kbps {recommendation.Codec})");
        return Results.Ok(record);
    }

    public IResult HandleLogs()
    {
        // Returns the last 80 log lines, each passed through the sanitizer first.
        return Results.Ok(new { lines = ReadLogTail(80).Select(DiagnosticsSanitizer.SanitizeLogLine).ToArray() });
    }

    public IResult HandleSystemSetupStatus(HttpContext ctx)
    {
        // Reading status needs only a loopback request, while running setup also needs the same
        // origin. Without a probe delegate a fixed "not needed" shape is returned.
        if (!IsLoopbackRequest(ctx))
            return Results.StatusCode(403);
        if (_probeSystemSetup == null)
            return Results.Ok(new { needed = false, canRun = false, stage = "none", missing = Array.Empty<string>() });
        return Results.Ok(SerializeSystemSetupStatus(_probeSystemSetup()));
    }

    public async Task<IResult> HandleSystemSetupRun(HttpContext ctx)
    {
        if (!IsLoopbackAndSameOrigin(ctx))
            return Results.StatusCode(403);
        if (_runElevatedSystemSetup == null || _probeSystemSetup == null)
            return Results.BadRequest(new { ok = false, error = "system_setup_unavailable" });

        var skipApollo = false;
        var forceApollo = false;
        var switchNetworkToPrivate = false;
        // The body is parsed only when a positive length or a chunked header is present, so an
        // empty POST runs with all three options false. Only JsonException maps to 400.
        if (ctx.Request.ContentLength is > 0 || ctx.Request.Headers.ContainsKey("Transfer-Encoding"))
        {
            try
            {
                var payload = await ctx.Request.ReadFromJsonAsync<SystemSetupRunPayload>(ctx.RequestAborted);
                if (payload != null)
                {
                    skipApollo = payload.SkipApollo;
                    forceApollo = payload.ForceApollo;
                    switchNetworkToPrivate = payload.SwitchNetworkToPrivate;
                }
            }
            catch (JsonException)
            {
                return Results.BadRequest(new { ok = false, error = "invalid_json" });
            }
        }

        // Atomically switches 0 to 1, so a second concurrent call gets 409. This happens after
        // body parsing, so a bad body never touches the flag, and the finally resets it even if
        // setup throws.
        if (Interlocked.CompareExchange(ref _systemSetupInFlight, 1, 0) != 0)
            return Results.Conflict(new { ok = false, error = "setup_in_progress" });

        try
        {
            var (ok, cancelled, error) = await _runElevatedSystemSetup(skipApollo, forceApollo, switchNetworkToPrivate);
            if (ok)
            {
                if (_sidecarManager != null)
                {
                    try
                    {
                        await _sidecarManager.EnsureStartedAsync(ctx.RequestAborted);
                    }
                    catch (Exception ex)
                    {
                        // A sidecar start failure is only logged; the response still reports the
                        // setup result.
                        _log.Log("setup", "WARN: Post-setup Apollo sidecar start failed: " + ex.Message);
                    }
                }
                // The firewall callback waits until this response has been sent, then 350 ms more,
                // and runs detached, so the LAN switch cannot cut the reply off; any exception it
                // throws is swallowed.
                if (_loopbackOnly && _onFirewallConfigured != null)
                {
                    ctx.Response.OnCompleted(() =>
                    {
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(350);
                            try
                            {
                                _onFirewallConfigured();
                            }
                            catch
                            {
                            }
                        });
                        return Task.CompletedTask;
                    });
                }
            }
            // Status is probed again after the run, so the reply shows the state after setup,
            // including when it failed or was cancelled.
            var status = _probeSystemSetup();
            return Results.Ok(new { ok, cancelled, error = error ?? "", status = SerializeSystemSetupStatus(status) });
        }
        finally
        {
            Interlocked.Exchange(ref _systemSetupInFlight, 0);
        }
    }

    public async Task<IResult> HandleTvPerfDiagnostics(HttpContext ctx)
    {
        if (!IsLoopbackRequest(ctx))
            return Results.StatusCode(403);
        if (_configStore == null)
            return Results.BadRequest(new { ok = false, error = "config_store_unavailable" });

        using var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8);
        // The body is read as text first. Empty or malformed text raises JsonException, which
        // becomes invalid_json.
        var body = await reader.ReadToEndAsync(ctx.RequestAborted);
        bool enabled;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Only literal true or false is accepted, so "true" as a string or 1 gets
            // missing_enabled_bool.
            if (!doc.RootElement.TryGetProperty("enabled", out var enabledEl)
                || (enabledEl.ValueKind != JsonValueKind.True && enabledEl.ValueKind != JsonValueKind.False))
            {
                return Results.BadRequest(new { ok = false, error = "missing_enabled_bool" });
            }
            enabled = enabledEl.GetBoolean();
        }
        catch (JsonException)
        {
            return Results.BadRequest(new { ok = false, error = "invalid_json" });
        }

        _configStore.SetTvPerfDiagnostics(enabled);
        _log.Log("tv-perf", "TV performance diagnostics " + (enabled ? "enabled" : "disabled"));
        return Results.Ok(new { ok = true, enabled });
    }

    public IResult HandleDiagnosticsExport(HttpContext ctx)
    {
        // The name carries the UTC time as yyyyMMdd-HHmmss, so exports made in different seconds
        // get distinct names.
        var fileName = $"pc-console-diagnostics-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json";
        var json = BuildDiagnosticsExportJson();
        // The log records the character count; the UTF-8 byte length sent can be larger for
        // non-ASCII text.
        _log.Log("http", $"GET /api/diagnostics/export -> {fileName} ({json.Length} chars)");
        ctx.Response.Headers["Cache-Control"] = "no-store";
        ctx.Response.Headers["Content-Disposition"] = "attachment; filename=\"" + fileName + "\"";
        return Results.File(Encoding.UTF8.GetBytes(json), "application/json; charset=utf-8", fileName);
    }

    public IResult HandleServerUi(HttpContext ctx)
    {
        // Both UI handlers forward the request unchanged to the shared serving helpers.
        return ServeServerUi(ctx);
    }

    public IResult HandleUiFile(string file, HttpContext ctx)
    {
        return ServeUiFile(file, ctx);
    }
}
