/*
 * Registers the server's HTTP API on a WebApplication and holds the handlers too long to write
 * inline. The routes cover TV pairing, streaming-client auto-pairing, status polling, overlay
 * conflict hints, the cached game list, gamepad controls and TV power settings. Most handlers
 * first check that the service they need was supplied, since fields such as _pairing, _configStore
 * and _tvPower may be null, and answer 501 or 503 when it was not; they then parse any JSON body,
 * answering 400 on failure, before acting. Every response is built as an IResult and written with
 * ExecuteAsync, so each handler writes its whole response itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Versioning;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;
using TvGameLauncher.Core.Services;

namespace TvGameLauncher.Server;

public sealed partial class ConsoleHttpServer : IDisposable
{
    /// <summary>
    /// Maps each route to a handler; routes match on both path and method, so the GET and POST
    /// routes under /api/pair/requests do not collide.
    /// </summary>
    private void MapEndpoints(WebApplication app)
    {
        // Endpoints
        app.MapGet("/api/pair/status", ctx => HandlePairStatusAsync(ctx, ctx.Request.Query["id"].ToString()));

        // Lists pending pairing requests for the local console page, with timestamps as round-trip
        // ISO 8601 strings (format "o").
        app.MapGet("/api/pair/requests", async ctx =>
        {
            // A request failing IsLoopbackAndSameOrigin gets 403 before any pairing state is read.
            if (!IsLoopbackAndSameOrigin(ctx))
            {
                await Results.Json(new { error = "loopback_only" }, statusCode: StatusCodes.Status403Forbidden).ExecuteAsync(ctx);
                return;
            }
            // Without a pairing service this returns an empty list with 200 rather than an error,
            // unlike the mutating pairing routes, which answer 501.
            if (_pairing == null)
            {
                await Results.Ok(new { requests = Array.Empty<object>() }).ExecuteAsync(ctx);
                return;
            }

            var requests = _pairing.GetPendingRequests()
                .Select(r => new
                {
                    id = r.RequestId,
                    client_name = r.ClientName,
                    remote_ip = r.RemoteIp,
                    created_at = r.CreatedAtUtc.ToString("o"),
                    expires_at = r.ExpiresAtUtc.ToString("o")
                })
                .ToArray();
            await Results.Ok(new { requests }).ExecuteAsync(ctx);
        });

        // Approves one pending request by the {id} route segment; the same loopback and pairing
        // checks run first.
        app.MapPost("/api/pair/requests/{id}/approve", async ctx =>
        {
            if (!IsLoopbackAndSameOrigin(ctx))
            {
                await Results.Json(new { ok = false, error = "loopback_only" }, statusCode: StatusCodes.Status403Forbidden).ExecuteAsync(ctx);
                return;
            }
            if (_pairing == null)
            {
                await Results.Json(new { ok = false, error = "Pairing not configured" }, statusCode: StatusCodes.Status501NotImplemented).ExecuteAsync(ctx);
                return;
            }

            // The ?. lets a missing route value reach ApprovePairingRequest as null instead of
            // throwing here.
            var id = ctx.Request.RouteValues["id"]?.ToString();
            var approve = _pairing.ApprovePairingRequest(id);
            if (!approve.Success)
            {
                // Maps the pairing service's error codes to HTTP statuses: request_expired gives
                // 410, request_already_resolved gives 409, and any other code gives 404.
                var code = approve.Error switch
                {
                    "request_expired" => StatusCodes.Status410Gone,
                    "request_already_resolved" => StatusCodes.Status409Conflict,
                    _ => StatusCodes.Status404NotFound
                };
                await Results.Json(new { ok = false, error = approve.Error }, statusCode: code).ExecuteAsync(ctx);
                return;
            }

            // On success approve.Client is read with no null check, so a successful result must
            // always carry the client.
            _log.Log("pair", $"Approved TV pairing request '{approve.Client.Name}' (id={id})");
            await Results.Ok(new
            {
                ok = true,
                client_id = approve.Client.ClientId,
                client_name = approve.Client.Name
            }).ExecuteAsync(ctx);
        });

        app.MapPost("/api/pair/requests/{id}/reject", async ctx =>
        {
            if (!IsLoopbackAndSameOrigin(ctx))
            {
                await Results.Json(new { ok = false, error = "loopback_only" }, statusCode: StatusCodes.Status403Forbidden).ExecuteAsync(ctx);
                return;
            }
            if (_pairing == null)
            {
                await Results.Json(new { ok = false, error = "Pairing not configured" }, statusCode: StatusCodes.Status501NotImplemented).ExecuteAsync(ctx);
                return;
            }

            var id = ctx.Request.RouteValues["id"]?.ToString();
            // RejectPairingRequest only returns a bool, so every failure, whatever its cause, is
            // reported as request_not_found with 404.
            if (!_pairing.RejectPairingRequest(id))
            {
                await Results.Json(new { ok = false, error = "request_not_found" }, statusCode: StatusCodes.Status404NotFound).ExecuteAsync(ctx);
                return;
            }

            _log.Log("pair", "Rejected TV pairing request (id=" + id + ")");
            await Results.Ok(new { ok = true }).ExecuteAsync(ctx);
        });

        app.MapPost("/api/pair/start", async ctx =>
        {
            if (!IsLoopbackAndSameOrigin(ctx))
            {
                await Results.Json(new { ok = false, error = "loopback_only" }, statusCode: StatusCodes.Status403Forbidden).ExecuteAsync(ctx);
                return;
            }
            if (_pairing == null)
            {
                await Results.Json(new { ok = false, error = "Pairing not configured" }, statusCode: StatusCodes.Status501NotImplemented).ExecuteAsync(ctx);
                return;
            }
            // The new session's PIN is returned in the body for display, while only its expiry is
            // written to the log.
            var session = _pairing.StartPairing();
            _log.Log("pair", $"Started TV pairing session (expires {session.ExpiresAtUtc:o})");
            await Results.Ok(new
            {
                ok = true,
                pin = session.Pin,
                expires_at = session.ExpiresAtUtc.ToString("o")
            }).ExecuteAsync(ctx);
        });

        // Auto-pairing for the streaming client; this route has no loopback check, and access
        // depends on a pair token, the value handed out as pair_token by the approved branch of
        // HandlePairStatusAsync.
        app.MapPost("/api/pair/streaming", async ctx =>
        {
            if (_pairing == null)
            {
                await Results.Json(new { ok = false, error = "Pairing not configured" }, statusCode: StatusCodes.Status501NotImplemented).ExecuteAsync(ctx);
                return;
            }

            MoonlightAutoPairRequest? req;
            try
            {
                // Any deserialization failure becomes 400; RequestAborted lets the read stop when
                // the client disconnects.
                req = await ctx.Request.ReadFromJsonAsync<MoonlightAutoPairRequest>(ctx.RequestAborted);
            }
            catch
            {
                await Results.BadRequest(new { ok = false, error = "Invalid JSON payload" }).ExecuteAsync(ctx);
                return;
            }

            // A null body or missing fields collapse to empty strings, so an absent token fails
            // the reservation below instead of throwing.
            var pairToken = (req?.PairToken ?? string.Empty).Trim();
            var pin = (req?.Pin ?? string.Empty).Trim();
            var clientName = string.IsNullOrWhiteSpace(req?.ClientName) ? "LG webOS TV" : req!.ClientName!.Trim();

            // The PIN must be exactly four ASCII digits: "0420" passes, while "42" or "04a0" get
            // 400 before the token is touched.
            if (pin.Length != 4 || !pin.All(char.IsAsciiDigit))
            {
                await Results.BadRequest(new { ok = false, error = "invalid_pin_format" }).ExecuteAsync(ctx);
                return;
            }

            // From a successful reservation on, every path must end by either releasing the token
            // (failure) or consuming it (success); the log groups invalid, expired and busy tokens
            // because the bool cannot tell them apart.
            if (!_pairing.TryReserveStreamingPairToken(pairToken))
            {
                _log.Log("pair", "Rejected Moonlight auto-pair: invalid, expired, or busy pair_token");
                await Results.Json(new
                {
                    ok = false,
                    error = "invalid_pair_token"
                }, statusCode: StatusCodes.Status401Unauthorized).ExecuteAsync(ctx);
                return;
            }

            try
            {
                // Forwards the PIN and client name to the approver; a failed approval releases the
                // token and answers 502 with the approver's error, or apollo_approval_failed when
                // it gave none.
                var approval = await _pinApprover.ApprovePinAsync(pin, clientName, ctx.RequestAborted);
                if (!approval.Success)
                {
                    _pairing.ReleaseStreamingPairToken(pairToken);
                    await Results.Json(new
                    {
                        ok = false,
                        error = approval.Error ?? "apollo_approval_failed"
                    }, statusCode: StatusCodes.Status502BadGateway).ExecuteAsync(ctx);
                    return;
                }

                // Only a successful approval consumes the token.
                _pairing.ConsumeStreamingPairToken(pairToken);
                await Results.Ok(new { ok = true }).ExecuteAsync(ctx);
            }
            catch
            {
                // If the approval call throws, including on cancellation through RequestAborted,
                // the token is released before the exception is rethrown, so it is not left
                // reserved.
                _pairing.ReleaseStreamingPairToken(pairToken);
                throw;
            }
        });

        // client_id comes from the query string, not a body, and arrives as an empty string when
        // missing.
        app.MapPost("/api/pair/unpair", ctx => HandleUnpairAsync(ctx, ctx.Request.Query["client_id"].ToString()));

        // Status poll for clients; besides reporting state, it records when a client last polled
        // with client=tv.
        app.MapGet("/api/status", async ctx =>
        {
            if (string.Equals(ctx.Request.Query["client"], "tv", StringComparison.OrdinalIgnoreCase))
            {
                // Only a client=tv query, matched case-insensitively, updates
                // _lastTvClientSeenUtc, and it does so under _networkCheckLock, the lock guarding
                // that timestamp.
                lock (_networkCheckLock) { _lastTvClientSeenUtc = DateTime.UtcNow; }
            }

            // Each source is read once into a local, so every field that uses the tracker comes
            // from this one snapshot.
            var snapshot = _stateTracker.Snapshot;
            var staleSessionNotice = _stateTracker.GetActiveRecoveryNotice();
            var sidecar = _sidecarManager?.GetStatus();
            var activeLanguage = _settingsStore.GetLanguageSetting();
            // The stored setting is returned as language, while resolvedLanguage is what
            // ConsoleLocalization made of it and what status_text is localized with.
            var resolvedLanguage = ConsoleLocalization.ResolveLanguage(activeLanguage);
            var statusText = ConsoleLocalization.GetStatusText(snapshot.Status, resolvedLanguage);
            // Missing services fall back to defaults: with no sidecar, streaming_status is
            // "disabled" and the provider is "apollo"; with no config store, tv_perf_diagnostics
            // is false; with no recovery notice, stale_session_notice is null.
            await Results.Ok(new
            {
                pc_online = snapshot.PcOnline,
                status = snapshot.Status,
                status_text = statusText,
                resolved_language = resolvedLanguage,
                language = activeLanguage,
                target = snapshot.Target,
                game_name = snapshot.GameName,
                launch_id = snapshot.LaunchId,
                pid = snapshot.Pid,
                sync_status = snapshot.SyncStatus,
                streaming_status = sidecar?.Status ?? "disabled",
                tv_online = IsTvClientOnline(),
                tv_perf_diagnostics = _configStore?.Current.TvPerfDiagnostics ?? false,
                pending_network_check_id = GetActivePendingNetworkCheckId(),
                stale_session_notice = staleSessionNotice is null ? null : new
                {
                    id = staleSessionNotice.Id,
                    game_id = staleSessionNotice.GameId,
                    game_name = staleSessionNotice.GameName,
                    game_still_running = staleSessionNotice.GameStillRunning
                },
                streaming_sidecar = new
                {
                    enabled = sidecar?.Enabled ?? false,
                    provider = sidecar?.Provider ?? "apollo",
                    status = sidecar?.Status ?? "disabled",
                    session_host_uuid = sidecar?.HostUuid ?? ""
                },
                streaming_overlay_conflicts = BuildOverlayConflictsSnapshot(),
                updated_at = snapshot.UpdatedAt
            }).ExecuteAsync(ctx);
        });

        app.MapGet("/api/overlay-conflicts", async ctx =>
        {
            await Results.Ok(BuildOverlayConflictsSnapshot()).ExecuteAsync(ctx);
        });

        app.MapPost("/api/overlay-conflicts/big-picture-hint/dismiss", HandleBigPictureHintDismissAsync);

        app.MapPost("/api/overlay-conflicts/open-steam-controller-settings", HandleOpenSteamControllerSettingsAsync);

        // Serves games_cache.json from _baseDir as-is; when the file is missing it returns count
        // 0, updated_at 0 and an empty games array.
        app.MapGet("/api/games", async ctx =>
        {
            var cachePath = Path.Combine(_baseDir, "games_cache.json");
            if (!File.Exists(cachePath))
            {
                await Results.Ok(new
                {
                    count = 0,
                    updated_at = 0,
                    games = Array.Empty<object>()
                }).ExecuteAsync(ctx);
                return;
            }

            // The file is read synchronously and sent without parsing, so clients get exactly the
            // text last saved.
            var raw = File.ReadAllText(cachePath, Encoding.UTF8);
            await Results.Content(raw, "application/json; charset=utf-8").ExecuteAsync(ctx);
        });

        app.MapGet("/api/gamepad/controllers", HandleGamepadControllersAsync);

        app.MapPost("/api/gamepad/identity", async ctx =>
        {
            GamepadIdentityRequest? req;
            try
            {
                req = await ctx.Request.ReadFromJsonAsync<GamepadIdentityRequest>();
            }
            catch
            {
                await Results.BadRequest(new { error = "Invalid JSON body" }).ExecuteAsync(ctx);
                return;
            }
            if (req == null)
            {
                await Results.BadRequest(new { error = "Missing body" }).ExecuteAsync(ctx);
                return;
            }
            // With no gamepad hub the ?. skips the call, yet the route still answers ok with the
            // requested value.
            _gamepadHub?.SetIdentityEnabled(req.Enabled);
            await Results.Ok(new { ok = true, enabled = req.Enabled }).ExecuteAsync(ctx);
        });

        app.MapPost("/api/gamepad/ping", async ctx =>
        {
            // This route needs the hub, so without one it answers a bare 503.
            if (_gamepadHub == null)
            {
                await Results.StatusCode(StatusCodes.Status503ServiceUnavailable).ExecuteAsync(ctx);
                return;
            }
            GamepadPingRequest? req;
            try
            {
                req = await ctx.Request.ReadFromJsonAsync<GamepadPingRequest>();
            }
            catch
            {
                await Results.BadRequest(new { error = "Invalid JSON body" }).ExecuteAsync(ctx);
                return;
            }
            // A body without a non-blank id is rejected before the hub is asked.
            if (req == null || string.IsNullOrWhiteSpace(req.Id))
            {
                await Results.BadRequest(new { error = "Missing controller id" }).ExecuteAsync(ctx);
                return;
            }
            var ok = await _gamepadHub.PingControllerAsync(req.Id);
            // PingControllerAsync returning false is reported as 404 Controller not found.
            if (!ok)
            {
                await Results.NotFound(new { ok = false, error = "Controller not found" }).ExecuteAsync(ctx);
                return;
            }
            await Results.Ok(new { ok = true, id = req.Id }).ExecuteAsync(ctx);
        });

        app.MapGet("/api/tv-power", HandleTvPowerStatusAsync);

        // Partial update: every request field is optional, and only the fields present change the
        // stored shortcut.
        app.MapPost("/api/tv-power/settings", async ctx =>
        {
            if (_configStore == null)
            {
                await Results.Json(new { ok = false, error = "ConfigStore not configured" }, statusCode: StatusCodes.Status501NotImplemented).ExecuteAsync(ctx);
                return;
            }
            TvPowerSettingsRequest? req;
            try
            {
                req = await ctx.Request.ReadFromJsonAsync<TvPowerSettingsRequest>();
            }
            catch
            {
                await Results.BadRequest(new { ok = false, error = "Invalid JSON payload" }).ExecuteAsync(ctx);
                return;
            }
            if (req == null)
            {
                await Results.BadRequest(new { ok = false, error = "Empty payload" }).ExecuteAsync(ctx);
                return;
            }

            var config = _configStore.UpdateTvPowerShortcut(s =>
            {
                if (req.Enabled.HasValue) s.Enabled = req.Enabled.Value;
                if (req.TriggerOnConnect.HasValue) s.TriggerOnConnect = req.TriggerOnConnect.Value;
                if (req.TriggerOnGuideHold.HasValue) s.TriggerOnGuideHold = req.TriggerOnGuideHold.Value;
                // A blank mode keeps the stored one; otherwise the mode goes through
                // NormalizeShortcutMode, which the responses also apply when reading it back.
                if (!string.IsNullOrWhiteSpace(req.ShortcutMode))
                    s.ShortcutMode = NormalizeShortcutMode(req.ShortcutMode);
                // Out-of-range numbers are clamped, not rejected: a GuideHoldMs of 200 is stored
                // as 500 and 9000 as 5000, and CooldownSeconds is held to 3..120.
                if (req.GuideHoldMs.HasValue)
                    s.GuideHoldMs = Math.Clamp(req.GuideHoldMs.Value, 500, 5000);
                if (req.CooldownSeconds.HasValue)
                    s.CooldownSeconds = Math.Clamp(req.CooldownSeconds.Value, 3, 120);
                // A null string field leaves the stored value alone, while an empty string is
                // stored after trimming, so sending "" clears tv_ip or tv_name.
                if (req.TvIp != null) s.TvIp = req.TvIp.Trim();
                // A blank MAC clears the stored value; any other MAC is normalized by
                // WebOsSsapProtocol.NormalizeMac first.
                if (req.TvMac != null) s.TvMac = string.IsNullOrWhiteSpace(req.TvMac) ? "" : WebOsSsapProtocol.NormalizeMac(req.TvMac);
                if (req.TvName != null) s.TvName = req.TvName.Trim();
                // SsapPort may be 0 while WolPort must be at least 1; a request of 70000 for
                // either is stored as 65535.
                if (req.SsapPort.HasValue) s.SsapPort = Math.Clamp(req.SsapPort.Value, 0, 65535);
                if (req.WolPort.HasValue) s.WolPort = Math.Clamp(req.WolPort.Value, 1, 65535);
            });
            // The response echoes the returned config; paired only says whether a webOS client key
            // is stored, and the key itself is not sent.
            await Results.Ok(new
            {
                ok = true,
                enabled = config.Enabled,
                trigger_on_connect = config.TriggerOnConnect,
                trigger_on_guide_hold = config.TriggerOnGuideHold,
                shortcut_mode = NormalizeShortcutMode(config.ShortcutMode),
                guide_hold_ms = config.GuideHoldMs,
                cooldown_seconds = config.CooldownSeconds,
                tv_ip = config.TvIp,
                tv_mac = config.TvMac,
                tv_name = config.TvName,
                ssap_port = config.SsapPort,
                wol_port = config.WolPort,
                paired = !string.IsNullOrWhiteSpace(config.WebOsClientKey)
            }).ExecuteAsync(ctx);
        });

        app.MapPost("/api/tv-power/pair", async ctx =>
        {
            if (_tvPower == null)
            {
                await Results.Json(new { ok = false, error = "TvPower service not configured" }, statusCode: StatusCodes.Status501NotImplemented).ExecuteAsync(ctx);
                return;
            }
            TvPowerPairRequest? req = null;
            // The body is optional: it is parsed only when a length is declared or the content
            // type is JSON, so an empty POST pairs using fallbacks.
            if (ctx.Request.ContentLength is > 0 || ctx.Request.HasJsonContentType())
            {
                try
                {
                    req = await ctx.Request.ReadFromJsonAsync<TvPowerPairRequest>(ctx.RequestAborted);
                }
                catch
                {
                    await Results.BadRequest(new { ok = false, error = "Invalid JSON payload" }).ExecuteAsync(ctx);
                    return;
                }
            }

            var remoteIp = NormalizeRemoteIp(ctx);
            // The TV address is chosen in order: the request's tv_ip, then the configured shortcut
            // IP, then the caller's own address from NormalizeRemoteIp; a bodiless request from
            // the TV with no saved IP pairs with the TV's own address.
            var tvIp = !string.IsNullOrWhiteSpace(req?.TvIp)
                ? req!.TvIp!.Trim()
                : !string.IsNullOrWhiteSpace(_configStore?.Current.TvPowerShortcut.TvIp)
                    ? _configStore!.Current.TvPowerShortcut.TvIp
                    : remoteIp;

            var result = await _tvPower.PairTvAsync(tvIp, req?.TvMac, req?.TvName, ctx.RequestAborted);
            // The answer is always 200; success or failure is carried in ok, status and error.
            await Results.Ok(new
            {
                ok = result.Success,
                status = result.Status,
                error = result.Error,
                paired = result.Paired
            }).ExecuteAsync(ctx);
        });

        app.MapPost("/api/tv-power/test", async ctx =>
        {
            if (_tvPower == null)
            {
                await Results.Json(new { ok = false, error = "TvPower service not configured" }, statusCode: StatusCodes.Status501NotImplemented).ExecuteAsync(ctx);
                return;
            }
            // Runs the wake-and-launch flow with the reason "manual_test" and reports its result
            // the same way as the pair route.
            var result = await _tvPower.WakeAndLaunchPcGamesAsync("manual_test", ctx.RequestAborted);
            await Results.Ok(new
            {
                ok = result.Success,
                status = result.Status,
                error = result.Error,
                paired = result.Paired
            }).ExecuteAsync(ctx);
        });
    }

    /// <summary>
    /// Answers a TV's poll for its pairing request. Only the Approved branch returns credentials:
    /// the client id, the host name (the configured server name, or the machine name when there is
    /// no config store), the streaming host UUID, the app id (881448767 when there is no config
    /// store) and the pair token that /api/pair/streaming requires.
    /// </summary>
    private async Task HandlePairStatusAsync(HttpContext ctx, string? id)
    {
        if (_pairing == null)
        {
            await Results.Json(new
            {
                status = "not_configured"
            }, statusCode: StatusCodes.Status501NotImplemented).ExecuteAsync(ctx);
            return;
        }
        var poll = _pairing.PollPairingRequest(id);
        switch (poll.Status)
        {
            // A pending request reports its expiry, or an empty string when it has none.
            case PairingRequestStatus.Pending:
                await Results.Ok(new
                {
                    status = "pending",
                    expires_at = poll.ExpiresAtUtc?.ToString("o") ?? ""
                }).ExecuteAsync(ctx);
                break;
            case PairingRequestStatus.Approved:
            {
                var cfg = _configStore?.Current;
                await Results.Ok(new
                {
                    status = "approved",
                    client_id = poll.Client?.ClientId ?? "",
                    client_name = poll.Client?.Name ?? "",
                    host_name = cfg?.ServerName ?? Environment.MachineName,
                    host_uuid = ResolveStreamingHostUuid(),
                    app_id = cfg?.SunshineAppId ?? 881448767,
                    pair_token = poll.StreamingPairToken ?? ""
                }).ExecuteAsync(ctx);
                break;
            }
            case PairingRequestStatus.Rejected:
                await Results.Ok(new { status = "rejected" }).ExecuteAsync(ctx);
                break;
            case PairingRequestStatus.Expired:
                await Results.Ok(new { status = "expired" }).ExecuteAsync(ctx);
                break;
            // NotFound, and any status not listed above, falls through to 404.
            default:
                await Results.Json(new { status = "not_found" }, statusCode: StatusCodes.Status404NotFound).ExecuteAsync(ctx);
                break;
        }
    }

    /// <summary>
    /// Removes a paired client by id; when RemovePairedClient reports no match it answers 404,
    /// otherwise it returns how many paired clients remain.
    /// </summary>
    private async Task HandleUnpairAsync(HttpContext ctx, string clientId)
    {
        if (_configStore == null)
        {
            await Results.Json(new { ok = false, error = "Pairing not configured" }, statusCode: StatusCodes.Status501NotImplemented).ExecuteAsync(ctx);
            return;
        }
        if (!_configStore.RemovePairedClient(clientId))
        {
            await Results.Json(new { ok = false, error = "client_not_found" }, statusCode: StatusCodes.Status404NotFound).ExecuteAsync(ctx);
            return;
        }

        _log.Log("pair", $"Unpaired TV client '{clientId}'");
        await Results.Ok(new
        {
            ok = true,
            remaining = _configStore.Current.PairedClients.Count
        }).ExecuteAsync(ctx);
    }

    private async Task HandleBigPictureHintDismissAsync(HttpContext ctx)
    {
        if (_configStore == null)
        {
            await Results.Json(new { ok = false, error = "ConfigStore not configured" }, statusCode: StatusCodes.Status501NotImplemented).ExecuteAsync(ctx);
            return;
        }
        // Clears the pending flag and sets the dismissed flag in one update, then returns the
        // rebuilt overlay snapshot so the caller sees the change.
        _configStore.UpdateOverlayCoexistence(c =>
        {
            c.BigPictureHintPending = false;
            c.BigPictureHintDismissed = true;
        });
        await Results.Ok(new { ok = true, snapshot = BuildOverlayConflictsSnapshot() }).ExecuteAsync(ctx);
    }

    private async Task HandleOpenSteamControllerSettingsAsync(HttpContext ctx)
    {
        if (_processes == null)
        {
            await Results.Json(new { ok = false, error = "ProcessSystem not configured" }, statusCode: StatusCodes.Status501NotImplemented).ExecuteAsync(ctx);
            return;
        }

        try
        {
            _processes.StartUri("steam://settings/controller");
            await Results.Ok(new { ok = true }).ExecuteAsync(ctx);
        }
        catch (Exception ex)
        {
            _log.Log("server", "WARN: Failed to open steam://settings/controller: " + ex.Message);
            await Results.Json(new { ok = false, error = ex.Message }, statusCode: StatusCodes.Status500InternalServerError).ExecuteAsync(ctx);
        }
    }

    /// <summary>
    /// Lists controllers from the hub's current summary; without a hub it reports
    /// GamepadSummarySnapshot.Empty, zero subscribers and identity off.
    /// </summary>
    private async Task HandleGamepadControllersAsync(HttpContext ctx)
    {
        var summary = _gamepadHub?.CurrentSummary ?? GamepadSummarySnapshot.Empty;
        await Results.Ok(new
        {
            connected_count = summary.ConnectedCount,
            subscribers = _gamepadHub?.SubscriberCount ?? 0,
            identity_enabled = _gamepadHub?.IdentityEnabled ?? false,
            controllers = summary.Controllers.Select(c => new
            {
                id = c.Id,
                name = c.Name,
                kind = c.Kind,
                battery = c.BatteryPercent,
                isCharging = c.IsCharging,
                player = c.PlayerIndex,
                color = c.ColorHex,
                connection = c.ConnectionType
            })
        }).ExecuteAsync(ctx);
    }

    /// <summary>
    /// Reports the stored TV power shortcut, or a fresh TvPowerShortcutConfig's defaults when there
    /// is no config store; last_triggered_at and last_result are null without a TvPower service.
    /// </summary>
    private async Task HandleTvPowerStatusAsync(HttpContext ctx)
    {
        var shortcut = _configStore?.Current.TvPowerShortcut ?? new TvPowerShortcutConfig();
        var paired = !string.IsNullOrWhiteSpace(shortcut.WebOsClientKey);
        await Results.Ok(new
        {
            enabled = shortcut.Enabled,
            trigger_on_connect = shortcut.TriggerOnConnect,
            trigger_on_guide_hold = shortcut.TriggerOnGuideHold,
            shortcut_mode = NormalizeShortcutMode(shortcut.ShortcutMode),
            guide_hold_ms = shortcut.GuideHoldMs,
            cooldown_seconds = shortcut.CooldownSeconds,
            tv_ip = shortcut.TvIp,
            tv_mac = shortcut.TvMac,
            tv_name = shortcut.TvName,
            ssap_port = shortcut.SsapPort,
            wol_port = shortcut.WolPort,
            paired,
            last_triggered_at = _tvPower?.LastTriggeredAtUtc?.ToString("o"),
            last_result = _tvPower?.LastResult
        }).ExecuteAsync(ctx);
    }
}
