/*
 * Serves the console's HTTP endpoints for TV pairing, streaming pair tokens, TV event and error
 * reports, and diagnostics upload, and also runs background launches. Each handler reads its body
 * in one of three ways (typed JSON binding, a bounded raw read, or a JsonDocument parse), hands
 * the data to a shared service (_pairing, the trace recorder, _diagnosticsUploadService,
 * _coordinator and _stateTracker), logs through _log, and maps the outcome to an IResult with a
 * status code. The pairing handlers answer 501 before reading any body when _pairing is null.
 */
using Microsoft.AspNetCore.Http;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;
using TvGameLauncher.Core.Services;

namespace TvGameLauncher.Server;

public sealed partial class ConsoleHttpServer : IDisposable
{
    private async Task<IResult> HandleStreamingPairTokenAsync(HttpContext ctx)
    {
        if (_pairing == null) return Results.Json(new { ok = false, error = "Pairing not configured" }, statusCode: 501);
        StreamingPairTokenRequest? body;
        // Any exception from binding becomes a 400. A body of the JSON literal null gets through
        // as a null body, and the pairing service then receives a null client id.
        try { body = await ctx.Request.ReadFromJsonAsync<StreamingPairTokenRequest>(); }
        catch { return Results.BadRequest(new { ok = false, error = "Invalid JSON payload" }); }
        // Only a client the pairing service accepts as already paired gets a token; every other
        // case is a 401.
        if (!_pairing.TryIssueStreamingPairTokenForPairedClient(body?.ClientId, out string pairToken))
            return Results.Json(new { ok = false, error = "client_not_paired" }, statusCode: 401);
        var cfg = _configStore?.Current;
        // The literal app id is used when no config value is available, the same fallback as in
        // HandlePairCompleteAsync.
        return Results.Ok(new { canonical = true, token = pairToken, host_uuid = ResolveStreamingHostUuid(), app_id = cfg?.SunshineAppId ?? 881448767 });
    }

    private async Task<IResult> HandleTvEventsAsync(HttpContext ctx)
    {
        // Hard guard against runaway request bodies from the TV client.
        const int MaxBytes = 32 * 1024;
        // This rejects a declared oversize length early. A body with no Content-Length, such as a
        // chunked one, is still bounded by the read below.
        if (ctx.Request.ContentLength is > MaxBytes)
            return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
        string rawJson;
        using (var reader = new StreamReader(ctx.Request.Body, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            // The buffer is one character larger than the limit, so reading MaxBytes + 1
            // characters shows the body went over. The count is of decoded UTF-8 characters, not
            // raw bytes.
            var buffer = new char[MaxBytes + 1];
            // ReadBlockAsync fills the buffer or stops at end of stream, so read <= MaxBytes means
            // the whole body was taken. It is cancelled if the client disconnects.
            var read = await reader.ReadBlockAsync(buffer.AsMemory(), ctx.RequestAborted);
            if (read > MaxBytes) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            rawJson = new string(buffer, 0, read);
        }

        if (string.IsNullOrWhiteSpace(rawJson))
            return Results.BadRequest(new { error = "Empty body" });

        TvEventsIngestRequest? body;
        try
        {
            // Only JsonException is turned into a 400; any other exception propagates.
            body = System.Text.Json.JsonSerializer.Deserialize<TvEventsIngestRequest>(rawJson, TvEventsJsonOptions);
        }
        catch (System.Text.Json.JsonException)
        {
            return Results.BadRequest(new { error = "Invalid JSON" });
        }

        // The JSON literal null deserializes to a null body.
        if (body == null)
            return Results.BadRequest(new { error = "Invalid payload" });

        // A user agent given in the body takes precedence over the request header.
        string ua = !string.IsNullOrWhiteSpace(body.UserAgent) ? body.UserAgent! : ctx.Request.Headers.UserAgent.ToString();
        // The count returned here is reported back as accepted. Events are passed on even when
        // null.
        int added = EnsureTraceRecorder().RecordTvEvents(ua, body.AppVersion, body.Events);

        // Mirror perf-category rows into the server console log so an operator
        // can see launch latencies, stream health, errors, etc. in real time
        // without having to pull the trace JSON off the console.
        if (body.Events != null)
        {
            foreach (TvClientEvent evt in body.Events)
            {
                // Only perf events are mirrored, matched case-insensitively, and null entries are
                // skipped.
                if (evt == null || !string.Equals(evt.Category, "perf", StringComparison.OrdinalIgnoreCase))
                    continue;
                // For example, Action " launch ", DurationMs 1200 and Detail "ok" produce the log
                // line "launch (1200ms) ok".
                string label = DiagnosticsSanitizer.SanitizeLogLine((evt.Action ?? "perf").Trim());
                string delta = evt.DurationMs.HasValue ? $" ({evt.DurationMs.Value}ms)" : "";
                string detail = string.IsNullOrWhiteSpace(evt.Detail) ? "" : " " + DiagnosticsSanitizer.SanitizeLogLine(evt.Detail.Trim());
                _log.Log("tv-perf", label + delta + detail);
            }
        }

        return Results.Ok(new { accepted = added });
    }

    /// <summary>
    /// TV sends {launch_id, game, error, errno} when a player-visible
    /// problem occurs. Logged to console terminal so the console owner
    /// sees it in real time without capturing the TV.
    /// </summary>
    private async Task<IResult> HandleClientErrorAsync(HttpContext ctx)
    {
        // These defaults stay in place for any field that is missing or has the wrong JSON type.
        string rawSource = "tv-client", rawLaunchId = "", rawGame = "", rawError = "";
        int rawErrno = 0;
        // Every parse failure is swallowed, so an empty or malformed report is still logged with
        // default values and answered with 200.
        try
        {
            using System.Text.Json.JsonDocument doc = await System.Text.Json.JsonDocument.ParseAsync(ctx.Request.Body);
            System.Text.Json.JsonElement root = doc.RootElement;
            if (root.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                if (root.TryGetProperty("source", out System.Text.Json.JsonElement s) && s.ValueKind == System.Text.Json.JsonValueKind.String)
                    rawSource = s.GetString()?.Trim() ?? "tv-client";
                if (root.TryGetProperty("launch_id", out System.Text.Json.JsonElement li) && li.ValueKind == System.Text.Json.JsonValueKind.String)
                    rawLaunchId = li.GetString()?.Trim() ?? "";
                if (root.TryGetProperty("game", out System.Text.Json.JsonElement g) && g.ValueKind == System.Text.Json.JsonValueKind.String)
                    rawGame = g.GetString()?.Trim() ?? "";
                if (root.TryGetProperty("error", out System.Text.Json.JsonElement er) && er.ValueKind == System.Text.Json.JsonValueKind.String)
                    rawError = er.GetString()?.Trim() ?? "";
                // errno is kept only when it is a number that fits Int32, so 3.5 or 5000000000
                // leaves it at 0.
                if (root.TryGetProperty("errno", out System.Text.Json.JsonElement ne) && ne.ValueKind == System.Text.Json.JsonValueKind.Number && ne.TryGetInt32(out int ni))
                    rawErrno = ni;
            }
        }
        catch { }

        // The message is capped at 500 characters before it is logged or recorded.
        if (rawError.Length > 500) rawError = rawError[..500];
        _log.Log("tv-client", $"Client streaming error (source={rawSource}, errno={rawErrno}, launch_id={rawLaunchId}, game='{rawGame}'): {rawError}");
        // The report is recorded as one error event with no app version and the action source +
        // "_error", for example "tv-client_error". Trim removes the trailing space when the error
        // text is empty.
        EnsureTraceRecorder().RecordTvEvents(
            ctx.Request.Headers.UserAgent.ToString(),
            null,
            new[]
            {
                new TvClientEvent(
                    DateTime.UtcNow.ToString("o"),
                    "error",
                    rawSource + "_error",
                    $"launch_id={rawLaunchId} game={rawGame} {rawError}".Trim(),
                    rawErrno
                )
            });
        return Results.Ok(new { ok = true });
    }

    private async Task<IResult> HandleDiagnosticsUploadAsync(HttpContext ctx)
    {
        // The export is rebuilt on every call, and the upload is cancelled if the caller
        // disconnects.
        string json = BuildDiagnosticsExportJson();
        DiagnosticsUploadResult res = await _diagnosticsUploadService.UploadAsync(json, ctx.RequestAborted);
        if (res.Ok)
        {
            _log.Log("diagnostics", $"POST /api/diagnostics/upload -> {res.Code} ({json.Length} chars)");
            return Results.Ok(new { ok = true, code = res.Code, uploadedAt = res.UploadedAtUtc });
        }
        _log.Log("diagnostics", $"WARN: POST /api/diagnostics/upload failed ({res.Error})");
        // An upstream status of 400 or above is passed through; any lower value, such as 0 or 200,
        // becomes 502.
        int statusCode = res.StatusCode >= 400 ? res.StatusCode : 502;
        return Results.Json(new { ok = false, error = res.Error ?? "upload_failed" }, statusCode: statusCode);
    }

    private async Task<IResult> HandlePairCreateRequestAsync(HttpContext ctx)
    {
        if (_pairing == null) return Results.Json(new { ok = false, error = "Pairing not configured" }, statusCode: 501);
        PairRequestCreatePayload? req = null;
        long? contentLength = ctx.Request.ContentLength;
        // The body is optional. It is read only when there is a positive length, a JSON content
        // type or a Transfer-Encoding header, so an empty POST creates a request with a null
        // client name.
        if ((contentLength.HasValue && contentLength.Value > 0) || ctx.Request.HasJsonContentType() || ctx.Request.Headers.ContainsKey("Transfer-Encoding"))
        {
            try { req = await ctx.Request.ReadFromJsonAsync<PairRequestCreatePayload>(); }
            catch { return Results.BadRequest(new { ok = false, error = "Invalid JSON payload" }); }
        }

        string remoteIp = NormalizeRemoteIp(ctx);
        PairingRequestCreationResult created = _pairing.CreatePairingRequest(req?.ClientName, remoteIp);
        // Every rejection maps to 429, with too_many_pending_requests as the default error when
        // the service supplies none.
        if (!created.Success || created.Request == null)
        {
            _log.Log("pair", $"Pairing request rejected ({created.Error}) from {remoteIp}");
            return Results.Json(new { ok = false, error = created.Error ?? "too_many_pending_requests" }, statusCode: 429);
        }
        // The TV endpoint is captured only after the request is accepted; a tv IP from the body
        // wins over the connection's remote IP.
        CaptureTvEndpointIfPresent(req?.TvIp ?? remoteIp, req?.TvMac, req?.ClientName);
        PairingRequestSummary summary = created.Request;
        _log.Log("pair", $"Incoming TV pairing request '{summary.ClientName}' from {summary.RemoteIp} (id={summary.RequestId}, expires={summary.ExpiresAtUtc:o})");
        // expiresInSeconds rounds the lifetime up, so 299.2 seconds is reported as 300.
        return Results.Ok(new
        {
            ok = true,
            requestId = summary.RequestId,
            clientName = summary.ClientName,
            expiresAtUtc = summary.ExpiresAtUtc.ToString("o"),
            expiresInSeconds = (int)Math.Ceiling((summary.ExpiresAtUtc - summary.CreatedAtUtc).TotalSeconds)
        });
    }

    private async Task<IResult> HandlePairCompleteAsync(HttpContext ctx)
    {
        if (_pairing == null) return Results.Json(new { ok = false, error = "Pairing not configured" }, statusCode: 501);
        PairCompleteRequest? req;
        try { req = await ctx.Request.ReadFromJsonAsync<PairCompleteRequest>(); }
        catch { return Results.BadRequest(new { ok = false, error = "Invalid JSON payload" }); }
        // A null request passes a null PIN and a null name through to the service.
        PairingCompletionResult result = _pairing.CompletePairing(req?.Pin, req?.ClientName);
        if (!result.Success)
        {
            _log.Log("pair", $"Pairing rejected ({result.Error})");
            return Results.Json(new { ok = false, error = result.Error }, statusCode: 401);
        }
        ConsoleConfig? cfg = _configStore?.Current;
        string streamingHostUuid = ResolveStreamingHostUuid();
        // This relies on Client being set whenever Success is true.
        _log.Log("pair", $"Paired new TV client '{result.Client!.Name}'");
        // consoleName falls back to the machine name, and streamingPairToken is an empty string
        // when none was issued.
        return Results.Ok(new
        {
            ok = true,
            clientId = result.Client.ClientId,
            clientName = result.Client.Name,
            consoleName = cfg?.ServerName ?? System.Environment.MachineName,
            hostUuid = streamingHostUuid,
            appId = cfg?.SunshineAppId ?? 881448767,
            streamingPairToken = result.StreamingPairToken ?? ""
        });
    }

    /// <summary>
    /// No exception leaves this method. A nonzero exit code or a thrown exception resets the launch
    /// identified by launchId to idle, while success leaves the tracked state as it is.
    /// </summary>
    private async Task RunBackgroundLaunchAsync(LauncherCommand cmd, string launchId, string capturedTargetId)
    {
        try
        {
            CommandResult result = await _coordinator!.ExecuteAsync(cmd);
            if (result.ExitCode != 0)
            {
                _log.Log("http", $"WARN: Background launch exited with code {result.ExitCode}: {result.Message}");
                _stateTracker!.ResetToIdle(launchId);
            }
        }
        catch (Exception ex)
        {
            // capturedTargetId is used only to name the target in this log line.
            _log.Log("http", $"ERROR: Background launch failed for '{capturedTargetId}': {ex.Message}");
            _stateTracker!.ResetToIdle(launchId);
        }
    }
}
