/*
 * Wakes an LG webOS TV and launches an app on it over SSAP WebSocket messages, and also offers a
 * separate pairing step. Both public operations share one semaphore, so only one TV conversation
 * runs at a time. Pairing waits for that semaphore, while the wake trigger gives up at once if it
 * is busy. Each operation reads the settings from the config store and fills in a missing MAC
 * through the optional resolver. It then calls ConnectAndRegisterAsync, which tries two WebSocket
 * URLs and hands back an open, registered socket. Client keys returned by registration are written
 * back to the store for later connections.
 */
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Services;

/// <summary>
/// Pairs with an LG webOS TV over SSAP WebSockets and can wake + launch PC Games.
/// </summary>
public sealed class WebOsTvPowerService : IWebOsTvPowerService
{
    private readonly ConsoleConfigStore _configStore;
    private readonly ILauncherLogger _log;
    /// <summary>
    /// Optional callback that maps an IP to a MAC string. When it is null, EnsureTvMacResolved
    /// leaves the MAC as configured.
    /// </summary>
    private readonly Func<string, string?>? _resolveMacByIp;
    /// <summary>
    /// Holds a count of one, so the two public operations never overlap their config writes or
    /// socket sessions.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DateTime? LastTriggeredAtUtc { get; private set; }
    /// <summary>
    /// Holds either a short code such as "paired" or a raw error message. Each run overwrites it.
    /// </summary>
    public string? LastResult { get; private set; }

    public WebOsTvPowerService(
        ConsoleConfigStore configStore,
        ILauncherLogger log,
        Func<string, string?>? resolveMacByIp = null)
    {
        _configStore = configStore;
        _log = log;
        _resolveMacByIp = resolveMacByIp;
    }

    public async Task<TvPowerActionResult> PairTvAsync(
        string? tvIpOverride = null,
        string? tvMacOverride = null,
        string? tvNameOverride = null,
        CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Persist any field the caller asked us to update first, so even a
            // failed pair (e.g. user hasn't clicked "Allow" on the TV) leaves the
            // saved settings populated and the next WoL trigger has the right
            // IP/MAC.
            var cfg = _configStore.UpdateTvPowerShortcut(s =>
            {
                if (!string.IsNullOrWhiteSpace(tvIpOverride)) { s.TvIp = tvIpOverride.Trim(); }
                if (!string.IsNullOrWhiteSpace(tvMacOverride))
                {
                    var normalized = WebOsSsapProtocol.NormalizeMac(tvMacOverride);
                    if (!string.IsNullOrEmpty(normalized)) { s.TvMac = normalized; }
                }
                if (!string.IsNullOrWhiteSpace(tvNameOverride)) { s.TvName = tvNameOverride.Trim(); }
            });

            // Checked after saving, so an IP passed in tvIpOverride counts even when none was
            // stored before.
            if (string.IsNullOrWhiteSpace(cfg.TvIp))
            {
                LastResult = "tv_ip_missing";
                return new TvPowerActionResult(false, "tv_ip_missing", "TV IP address is not configured.", false);
            }

            cfg = EnsureTvMacResolved(cfg);

            using var pairCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 28-second registration wait applies to each URL tried, under this 30-second
            // limit linked to the caller's token. A timeout inside registration is caught there
            // and comes back as err, so it is reported as ssap_pair_failed rather than
            // pair_timeout.
            pairCts.CancelAfter(TimeSpan.FromSeconds(30));
            var (ws, newKey, err) = await ConnectAndRegisterAsync(
                cfg.TvIp,
                cfg.WebOsClientKey,
                cfg.SsapPort,
                TimeSpan.FromSeconds(28),
                pairCts.Token).ConfigureAwait(false);
            // A using on a null socket is allowed. A successful pairing only needs the key, so the
            // socket is closed right away.
            using (ws)
            {
                if (ws is null)
                {
                    LastResult = err ?? "ssap_pair_failed";
                    return new TvPowerActionResult(false, "ssap_pair_failed", err ?? "Could not pair with LG webOS TV.", false);
                }

                // ConnectAndRegisterAsync falls back to the existing key, so this may save the
                // same value again.
                if (!string.IsNullOrWhiteSpace(newKey))
                {
                    _configStore.UpdateTvPowerShortcut(s => s.WebOsClientKey = newKey);
                }

                LastResult = "paired";
                _log.Log("tv-power", $"Paired with LG webOS TV at {cfg.TvIp} (hasKey={!string.IsNullOrWhiteSpace(newKey ?? cfg.WebOsClientKey)})");
                return new TvPowerActionResult(true, "paired", null, true);
            }
        }
        catch (OperationCanceledException)
        {
            // Reached mainly when the wait on the gate is cancelled, because
            // ConnectAndRegisterAsync catches its own exceptions.
            LastResult = "pair_timeout";
            return new TvPowerActionResult(false, "pair_timeout", "Timed out waiting for TV confirmation.", false);
        }
        catch (Exception ex)
        {
            LastResult = ex.Message;
            return new TvPowerActionResult(false, "pair_error", ex.Message, false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<TvPowerActionResult> WakeAndLaunchPcGamesAsync(string triggerSource, CancellationToken ct = default)
    {
        // A zero timeout returns at once if another operation holds the gate, instead of queueing
        // a second wake.
        if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false))
        {
            return new TvPowerActionResult(false, "already_in_progress", null, false);
        }

        try
        {
            // Reads the current snapshot without writing it, unlike pairing, which saves the
            // overrides first.
            var cfg = _configStore.Current.TvPowerShortcut ?? new TvPowerShortcutConfig();
            if (string.IsNullOrWhiteSpace(cfg.TvIp))
            {
                LastResult = "tv_ip_missing";
                return new TvPowerActionResult(false, "tv_ip_missing", "TV IP address is not configured.", false);
            }

            cfg = EnsureTvMacResolved(cfg);

            LastTriggeredAtUtc = DateTime.UtcNow;
            _log.Log("tv-power", $"Trigger '{triggerSource}': waking TV {cfg.TvIp} (mac={cfg.TvMac}) and launching {WebOsSsapProtocol.PcGamesAppId}");

            // The first magic packet goes out before the loop. Every later attempt resends it, so
            // a TV that missed the early packets is still woken.
            SendWolBestEffort(cfg.TvIp, cfg.TvMac, cfg.WolPort);

            using var overallCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Bounds the whole retry loop. For example, if connections are refused instantly, each
            // pass costs about the 1-second pause, so 14 passes end near 14 seconds, before this
            // 18-second deadline.
            overallCts.CancelAfter(TimeSpan.FromSeconds(18));

            string? lastError = null;
            for (var attempt = 0; attempt < 14 && !overallCts.IsCancellationRequested; attempt++)
            {
                if (attempt > 0)
                {
                    // Resends the magic packet before each retry after the first.
                    SendWolBestEffort(cfg.TvIp, cfg.TvMac, cfg.WolPort);
                }

                var (ws, newKey, err) = await ConnectAndRegisterAsync(
                    cfg.TvIp,
                    cfg.WebOsClientKey,
                    cfg.SsapPort,
                    TimeSpan.FromSeconds(3),
                    overallCts.Token).ConfigureAwait(false);

                if (ws is not null)
                {
                    using (ws)
                    {
                        // Saves the key only when it changed, so successful connects don't write
                        // to the store every time.
                        if (!string.IsNullOrWhiteSpace(newKey) && !string.Equals(newKey, cfg.WebOsClientKey, StringComparison.Ordinal))
                        {
                            _configStore.UpdateTvPowerShortcut(s => s.WebOsClientKey = newKey);
                        }

                        try
                        {
                            var (launched, reply) = await SendLaunchAsync(ws, WebOsSsapProtocol.PcGamesAppId, overallCts.Token).ConfigureAwait(false);
                            if (launched)
                            {
                                LastResult = "launched";
                                _log.Log("tv-power", $"Launched {WebOsSsapProtocol.PcGamesAppId} on TV {cfg.TvIp}");
                                return new TvPowerActionResult(true, "launched", null, true);
                            }

                            // The socket was open but the launch was refused, so the loop keeps
                            // the reply and retries after the pause.
                            lastError = reply;
                        }
                        catch (OperationCanceledException) when (overallCts.IsCancellationRequested)
                        {
                            // The 5-second read limit inside SendLaunchAsync cancels without
                            // meeting this filter. That case falls to the next catch, and the loop
                            // retries.
                            lastError = "launch_timeout";
                            break;
                        }
                        catch (Exception ex)
                        {
                            lastError = ex.Message;
                        }
                    }
                }
                else
                {
                    lastError = err;
                }

                try
                {
                    // Pauses 1 second between attempts. Cancellation here means the overall
                    // deadline has passed, so the loop ends.
                    await Task.Delay(1000, overallCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            // Every failure after the IP check reports the code tv_unreachable, with the last
            // specific error as the message.
            LastResult = lastError ?? "tv_unreachable";
            _log.Log("tv-power", $"WARN: Failed to launch PC Games on TV {cfg.TvIp}: {LastResult}");
            return new TvPowerActionResult(false, "tv_unreachable", LastResult, false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns cfg unchanged in several cases: the MAC is already set, the IP is empty, there is no
    /// resolver, or the resolver throws or gives nothing usable. Otherwise it saves the normalized
    /// MAC and returns the updated config from the store.
    /// </summary>
    private TvPowerShortcutConfig EnsureTvMacResolved(TvPowerShortcutConfig cfg)
    {
        if (!string.IsNullOrWhiteSpace(cfg.TvMac) || string.IsNullOrWhiteSpace(cfg.TvIp) || _resolveMacByIp is null)
        {
            return cfg;
        }

        try
        {
            var resolved = WebOsSsapProtocol.NormalizeMac(_resolveMacByIp(cfg.TvIp));
            if (!string.IsNullOrWhiteSpace(resolved))
            {
                _log.Log("tv-power", $"Resolved TV MAC for {cfg.TvIp} via ARP: {resolved}");
                return _configStore.UpdateTvPowerShortcut(s => s.TvMac = resolved);
            }
        }
        catch
        {
            // best-effort
        }

        return cfg;
    }

    private void SendWolBestEffort(string tvIp, string? tvMac, int wolPort)
    {
        // Without a parseable MAC no magic packet can be built, so the wake then depends on the TV
        // already being on.
        if (!WebOsSsapProtocol.TryParseMacBytes(tvMac, out _))
        {
            return;
        }

        // Falls back to port 9 for zero, negative or above-65535 values.
        var port = wolPort is > 0 and <= 65535 ? wolPort : 9;
        var packet = WebOsSsapProtocol.BuildWolMagicPacket(tvMac!);

        try
        {
            using var udp = new UdpClient();
            udp.EnableBroadcast = true;

            // Up to three sends follow: unicast to the TV, a directed broadcast for its IPv4
            // network, and the limited broadcast.
            if (System.Net.IPAddress.TryParse(tvIp, out var tvAddress))
            {
                udp.Send(packet, packet.Length, new System.Net.IPEndPoint(tvAddress, port));

                if (tvAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                    !System.Net.IPAddress.IsLoopback(tvAddress))
                {
                    var directed = tvAddress.GetAddressBytes();
                    directed[3] = 255;
                    var directedIp = new System.Net.IPAddress(directed);
                    udp.Send(packet, packet.Length, new System.Net.IPEndPoint(directedIp, port));
                }
            }

            if (!System.Net.IPAddress.TryParse(tvIp, out var ipAddress) || !System.Net.IPAddress.IsLoopback(ipAddress))
            {
                udp.Send(packet, packet.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Broadcast, port));
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the caller still goes on to connect.
            _log.Log("tv-power", $"WARN: WoL send failed: {ex.Message}");
        }
    }

    /// <summary>
    /// On success, returns an open, registered socket that the caller must dispose, plus the client
    /// key. On failure, returns a null socket and the last error text.
    /// </summary>
    private static async Task<(ClientWebSocket? Ws, string? ClientKey, string? Error)> ConnectAndRegisterAsync(
        string tvIp,
        string? existingClientKey,
        int configuredPort,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // With a configured port it tries ws and then wss on that port. Otherwise it tries wss on
        // 3001 and then ws on 3000.
        var urls = configuredPort > 0
            ? new[] { $"ws://{tvIp}:{configuredPort}", $"wss://{tvIp}:{configuredPort}" }
            : new[] { $"wss://{tvIp}:3001", $"ws://{tvIp}:3000" };

        string? lastError = null;

        foreach (var url in urls)
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }

            // A fresh socket is made for each URL, because a ClientWebSocket cannot run
            // ConnectAsync again after a failed attempt.
            ClientWebSocket? ws = new ClientWebSocket();
            ws.Options.RemoteCertificateValidationCallback = static (_, _, _, _) => true; // self-signed TV cert

            try
            {
                using var stepCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The timeout covers the connect and the whole wait for "registered" for each URL,
                // so one call can take up to twice the timeout.
                stepCts.CancelAfter(timeout);
                await ws.ConnectAsync(new Uri(url), stepCts.Token).ConfigureAwait(false);

                // Sends the saved key, if any. Replies are matched by their type, not by the
                // "reg_1" id.
                var register = WebOsSsapProtocol.BuildRegisterMessage("reg_1", existingClientKey);
                await SendTextAsync(ws, register, stepCts.Token).ConfigureAwait(false);

                while (!stepCts.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    var text = await ReceiveTextAsync(ws, stepCts.Token).ConfigureAwait(false);
                    if (text is null)
                    {
                        break;
                    }

                    // Messages that don't parse are skipped. The loop runs until registration, an
                    // error reply, a close or the timeout.
                    if (!WebOsSsapProtocol.TryParseSsapResponse(text, out _, out var type, out var clientKey, out _, out var error))
                    {
                        continue;
                    }

                    if (string.Equals(type, "registered", StringComparison.OrdinalIgnoreCase))
                    {
                        // If the TV's reply carries no key, the existing key is kept.
                        return (ws, clientKey ?? existingClientKey, null);
                    }

                    if (string.Equals(type, "error", StringComparison.OrdinalIgnoreCase))
                    {
                        lastError = error ?? "ssap_register_error";
                        // An error reply discards this socket and moves on to the next URL.
                        ws.Dispose();
                        ws = null;
                        break;
                    }
                }

                // Reached when the socket closed or the loop ended without registering. After the
                // error branch, ws is already null.
                ws?.Dispose();
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                ws?.Dispose();
            }
        }

        return (null, null, lastError ?? "connect_failed");
    }

    private static async Task<(bool Ok, string? Message)> SendLaunchAsync(ClientWebSocket ws, string appId, CancellationToken ct)
    {
        // The "launch_1" id is matched below to pick this reply out of other messages on the same
        // socket.
        var request = WebOsSsapProtocol.BuildLaunchAppMessage("launch_1", appId);
        await SendTextAsync(ws, request, ct).ConfigureAwait(false);

        using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Caps the wait for a reply at 5 seconds, within the caller's token.
        readCts.CancelAfter(TimeSpan.FromSeconds(5));

        while (!readCts.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            var text = await ReceiveTextAsync(ws, readCts.Token).ConfigureAwait(false);
            if (text is null)
            {
                break;
            }

            if (!WebOsSsapProtocol.TryParseSsapResponse(text, out var id, out var type, out _, out var ok, out var error))
            {
                continue;
            }

            if (string.Equals(id, "launch_1", StringComparison.Ordinal))
            {
                if (string.Equals(type, "error", StringComparison.OrdinalIgnoreCase))
                {
                    return (false, error ?? "launch_error");
                }

                // A reply with the matching id and no error type counts as success when its ok
                // flag is set or its type is "response".
                return (ok || string.Equals(type, "response", StringComparison.OrdinalIgnoreCase), error);
            }
        }

        // The socket closed or the time ran out without a matching reply.
        return (false, "launch_no_response");
    }

    private static async Task SendTextAsync(ClientWebSocket ws, string text, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // Sends the whole text as one final text frame.
        await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
    }

    private static async Task<string?> ReceiveTextAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // Reads 8192-byte chunks into the stream until EndOfMessage, so longer messages come back
        // whole.
        var buffer = new byte[8192];
        using var ms = new MemoryStream();

        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // A close frame returns null, which both callers treat as the end of the
                // conversation.
                return null;
            }

            ms.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        return Encoding.UTF8.GetString(ms.ToArray());
    }
}
