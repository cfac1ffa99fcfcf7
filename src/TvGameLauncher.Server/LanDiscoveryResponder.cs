/*
 * Answers LAN discovery broadcasts. Start binds a UDP socket on the discovery port (loopback only
 * if requested) and runs ListenLoopAsync on a background task. The loop replies to each datagram
 * that begins with DiscoverMagic by sending a JSON announcement back to the sender, built from
 * ConsoleConfigStore.Current at reply time. Dispose cancels the loop's token and closes the
 * socket, which ends the pending receive. A failed Start logs and calls Dispose instead of
 * throwing, so BoundPort stays 0.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Services;

namespace TvGameLauncher.Server;

/// <summary>
/// LAN UDP broadcast discovery responder.
/// </summary>
public sealed class LanDiscoveryResponder : IDisposable
{
    public const int DefaultDiscoveryPort = 48098;
    public const string DiscoverMagic = "PC_CONSOLE_DISCOVER_V1";
    public const string AnnounceType = "PC_CONSOLE_ANNOUNCE_V1";

    private readonly ConsoleConfigStore _configStore;
    private readonly ILauncherLogger _log;
    private readonly string _serverVersion;
    private readonly int _discoveryPort;
    private readonly bool _loopbackOnly;

    private UdpClient? _udp;
    private CancellationTokenSource? _cts;
    private Task? _loopTask;

    /// <summary>
    /// Port the responder is actually listening on (0 if not started).
    /// </summary>
    public int BoundPort { get; private set; }

    public LanDiscoveryResponder(
        ConsoleConfigStore configStore,
        ILauncherLogger log,
        string serverVersion = "1.0.0",
        int discoveryPort = DefaultDiscoveryPort,
        bool loopbackOnly = false)
    {
        _configStore = configStore;
        _log = log;
        _serverVersion = serverVersion;
        _discoveryPort = discoveryPort;
        _loopbackOnly = loopbackOnly;
    }

    public void Start()
    {
        try
        {
            var endPoint = new IPEndPoint(
                _loopbackOnly ? IPAddress.Loopback : IPAddress.Any,
                _discoveryPort);

            _udp = new UdpClient();
            // Address reuse lets the responder rebind the discovery port right after a restart.
            _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _udp.Client.Bind(endPoint);

            // Read back from the socket rather than copied from _discoveryPort, so a discoveryPort
            // of 0 reports the port the OS actually picked.
            BoundPort = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

            _cts = new CancellationTokenSource();
            _loopTask = Task.Run(() => ListenLoopAsync(_cts.Token));

            _log.Log("discovery", $"LAN UDP discovery responder listening on port {BoundPort}");
        }
        catch (Exception ex)
        {
            _log.Log("discovery", $"WARN: Failed to start UDP discovery on port {_discoveryPort}: {ex.Message}");
            Dispose();
        }
    }

    private async Task ListenLoopAsync(CancellationToken ct)
    {
        // Works on a local copy so Dispose nulling _udp does not change the loop's socket; closing
        // that socket instead surfaces below as ObjectDisposedException or cancellation, which
        // ends the loop.
        var udp = _udp;
        if (udp == null) return;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var result = await udp.ReceiveAsync(ct);
                var msg = Encoding.UTF8.GetString(result.Buffer).Trim();

                // Matching is an ordinal prefix test after trimming, so a datagram with extra text
                // after the marker still gets a reply, while one with leading text does not.
                if (!msg.StartsWith(DiscoverMagic, StringComparison.Ordinal))
                {
                    continue;
                }

                // Read per request so a renamed server or changed port is announced without
                // restarting the responder. TV_LAUNCHER_PORT overrides the HTTP port as in Program.
                var cfg = _configStore.Current;

                // Property names become the JSON keys as written. The override applies only when
                // the variable parses as an integer above 0; unset, "0" or "abc" all fall back to
                // cfg.Port.
                var announcement = new
                {
                    type = AnnounceType,
                    server_name = cfg.ServerName,
                    port = int.TryParse(Environment.GetEnvironmentVariable("TV_LAUNCHER_PORT"), out var envPort) && envPort > 0 ? envPort : cfg.Port,
                    sunshine_host_uuid = cfg.SunshineHostUuid,
                    sunshine_app_id = cfg.SunshineAppId,
                    server_version = _serverVersion
                };

                var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(announcement));
                // The reply goes only to the requesting endpoint, not back out as a broadcast.
                await udp.SendAsync(payload, payload.Length, result.RemoteEndPoint);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other error is logged and the loop keeps listening, so one bad datagram or
                // failed send does not stop discovery.
                _log.Log("discovery", $"WARN: UDP discovery receive error: {ex.Message}");
            }
        }
    }

    public void Dispose()
    {
        // Each teardown step has its own catch so a failure in one still lets the later ones run;
        // because the fields are nulled, a repeat call skips them and only resets BoundPort.
        try
        {
            _cts?.Cancel();
        }
        catch
        {
        }

        try
        {
            _udp?.Close();
        }
        catch
        {
        }

        try
        {
            _udp?.Dispose();
        }
        catch
        {
        }

        _udp = null;

        try
        {
            _cts?.Dispose();
        }
        catch
        {
        }

        _cts = null;
        BoundPort = 0;
    }
}
