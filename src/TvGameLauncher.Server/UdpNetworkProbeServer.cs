using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using TvGameLauncher.Core;
using TvGameLauncher.Core.Abstractions;

namespace TvGameLauncher.Server;

/// <summary>
/// UDP counterpart to the TCP /api/download probe. Distinguishes
/// "host-to-host links are slow" (real Wi-Fi congestion / AP issue) from
/// "http.sys download pipeline is slow" (per-request server overhead),
/// which TCP download alone conflates with TLS, hosting, etc.
///
/// Three request types over a single port, all starting with the
/// common 24-byte header:
///
///   PING        header (type = 0x01) + optional body.
///               Server echoes the whole datagram immediately with the
///               type flipped to PONG (0x02).
///
///   BURST       header (type = 0x03, sessionId set) + payload.
///               True fire-and-forget: server updates per-session
///               counters and never replies, so a lost packet never
///               leaves the sender waiting for an answer.
///
///   SUMMARY_REQ header (type = 0x04, sessionId set).
///               Server replies with SUMMARY_RESP (0x05): the header
///               followed by packetCount (4B, byte 24), totalBytes
///               (8B, byte 28) and durationMs (4B, byte 36). An unknown
///               session yields zeros.
///
/// Header layout (so the server's receive loop can dispatch on byte[4]):
///   byte 0..3   : magic 0x504E5056, big-endian
///   byte 4      : msgType
///   byte 5..19  : reserved (zero pad)
///   byte 20..23 : sessionId (big-endian) — only meaningful for
///                 BURST / SUMMARY_REQ / SUMMARY_RESP. PING/PONG treat
///                 this as fully reserved, so both endpoints can
///                 blindly echo the entire 24-byte header.
/// </summary>
public sealed class UdpNetworkProbeServer : IDisposable
{
    public const int DefaultProbePort = 48097;

    public const uint Magic = 0x504E5056;
    public const byte MsgPing = 0x01;
    public const byte MsgPong = 0x02;
    public const byte MsgBurst = 0x03;
    public const byte MsgSummaryReq = 0x04;
    public const byte MsgSummaryResp = 0x05;

    public const int HeaderSize = 24;

    private readonly ILauncherLogger _log;
    private readonly int _probePort;
    private readonly bool _loopbackOnly;

    private UdpClient? _udp;
    private CancellationTokenSource? _cts;
    private Task? _loopTask;

    /// <summary>Actually bound port (handy for tests).</summary>
    public int BoundPort { get; private set; }

    private readonly ConcurrentDictionary<uint, BurstSession> _sessions = new();

    /// <summary>Timestamp of the last opportunistic prune on the datagram
    /// hot path. A burst-only prober (whose summary never came or whose
    /// client crashed) can leave sessions in the map indefinitely; once
    /// more than 32 sessions exist, entries idle for over 30 seconds are
    /// evicted, at most once every 5 seconds. No extra thread.</summary>
    private long _lastPruneTicks;

    public UdpNetworkProbeServer(ILauncherLogger log, int probePort = DefaultProbePort, bool loopbackOnly = false)
    {
        _log = log;
        _probePort = probePort;
        _loopbackOnly = loopbackOnly;
    }

    public void Start()
    {
        if (_udp != null) return;

        try
        {
            var ep = new IPEndPoint(_loopbackOnly ? IPAddress.Loopback : IPAddress.Any, _probePort);
            _udp = new UdpClient();
            // Best-effort: ask for big socket buffers so PING / BURST bursts
            // are not dropped when the receive loop is briefly busy.
            // The OS may clamp the requested size.
            _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _udp.Client.ReceiveBufferSize = 4 * 1024 * 1024;
            _udp.Client.SendBufferSize = 4 * 1024 * 1024;
            _udp.Client.Bind(ep);

            // When probePort is 0 the OS picks a free port; this reads back the port actually
            // used.
            BoundPort = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

            _cts = new CancellationTokenSource();
            _loopTask = Task.Run(() => ListenLoopAsync(_cts.Token));
            _log.Log("netprobe", $"UDP network probe server listening on port {BoundPort}");
        }
        catch (Exception ex)
        {
            _log.Log("netprobe", $"WARN: Failed to start UDP network probe on port {_probePort}: {ex.Message}");
            // Dispose clears _udp, so a later Start call can try binding again.
            Dispose();
        }
    }

    private async Task ListenLoopAsync(CancellationToken ct)
    {
        // A local copy is kept because Dispose sets _udp to null. The loop then ends through
        // cancellation or ObjectDisposedException instead of failing on a null field.
        var udp = _udp;
        if (udp == null) return;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var result = await udp.ReceiveAsync(ct);
                var data = result.Buffer;
                // Datagrams shorter than the 24-byte header are dropped without a reply, so every
                // later read of byte 4 and bytes 20..23 stays in range.
                if (data.Length < HeaderSize) continue;

                var magic = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(0, 4));
                if (magic != Magic) continue;

                var type = data[4];
                var sessionId = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(20, 4));
                var nowTicks = Stopwatch.GetTimestamp();

                if (type == MsgPing)
                {
                    // Echo back immediately with type flipped.
                    data[4] = MsgPong;
                    await udp.SendAsync(data, data.Length, result.RemoteEndPoint);
                    continue;
                }

                if (type == MsgBurst)
                {
                    // True fire-and-forget: server only updates session
                    // counters, never replies.
                    _sessions.GetOrAdd(sessionId, _ => new BurstSession(nowTicks))
                        .RecordPacket(data.Length, nowTicks);
                    // Opportunistic prune on the hot path. A
                    // burst-only prober (whose summary never came) can
                    // leave the session in the map forever; this
                    // amortised sweep keeps memory bounded under
                    // sustained probe traffic.
                    PruneStaleSessions(nowTicks);
                    continue;
                }

                if (type == MsgSummaryReq)
                {
                    // 40 bytes: the 24-byte header plus packetCount (4), totalBytes (8) and
                    // durationMs (4).
                    var resp = new byte[HeaderSize + 16];
                    BinaryPrimitives.WriteUInt32BigEndian(resp.AsSpan(0, 4), Magic);
                    resp[4] = MsgSummaryResp;
                    BinaryPrimitives.WriteUInt32BigEndian(resp.AsSpan(20, 4), sessionId);

                    // A new byte array is zero-filled, so an unknown or already pruned session
                    // answers with all-zero counters. A summary does not remove the session; only
                    // the prune does.
                    if (_sessions.TryGetValue(sessionId, out var session))
                    {
                        var (packets, bytes, durationMs) = session.Snapshot();
                        BinaryPrimitives.WriteUInt32BigEndian(resp.AsSpan(HeaderSize, 4), packets);
                        BinaryPrimitives.WriteUInt64BigEndian(resp.AsSpan(28, 8), bytes);
                        BinaryPrimitives.WriteUInt32BigEndian(resp.AsSpan(36, 4), durationMs);
                    }

                    await udp.SendAsync(resp, resp.Length, result.RemoteEndPoint);
                    continue;
                }
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (Exception ex)
            {
                _log.Log("netprobe", "WARN: UDP probe receive error: " + ex.Message);
            }
        }
    }

    /// <summary>Drop sessions whose last-seen tick is older than the
    /// stale threshold. Safe to call from any thread; does not block.</summary>
    private void PruneStaleSessions(long nowTicks)
    {
        // With 32 or fewer sessions nothing is pruned, so a small number of idle sessions can stay
        // until Dispose.
        if (_sessions.Count <= 32) return; // Cheap to keep around when small.
        var staleAfter = Stopwatch.Frequency * 30;
        var pruneEvery = Stopwatch.Frequency * 5;
        var last = Thread.VolatileRead(ref _lastPruneTicks);
        // 5 seconds between sweeps and a 30-second idle limit, both counted in Stopwatch ticks.
        if (nowTicks - last < pruneEvery) return;
        // Only the caller whose compare-exchange wins does the sweep for this 5-second window.
        // Concurrent callers that lose return at once, so a sweep never runs twice at the same
        // time.
        if (Interlocked.CompareExchange(ref _lastPruneTicks, nowTicks, last) != last) return;

        // A ConcurrentDictionary may be enumerated while entries are removed. A session touched
        // during the sweep may still be evicted if its earlier tick was read first.
        foreach (var kvp in _sessions)
        {
            if (nowTicks - kvp.Value.LastSeenTicks > staleAfter)
            {
                _sessions.TryRemove(kvp.Key, out _);
            }
        }
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { }
        try { _udp?.Close(); } catch { }
        try { _udp?.Dispose(); } catch { }
        // Start returns early while _udp is set, so clearing it allows a restart after Dispose.
        _udp = null;
        try { _cts?.Dispose(); } catch { }
        _cts = null;
        _sessions.Clear();
        BoundPort = 0;
    }

    /// <summary>Tracks a single 1-way burst. RecordPacket fires for every
    /// BURST datagram; Snapshot is only read on a SUMMARY_REQ.</summary>
    private sealed class BurstSession
    {
        private long _firstTicks;
        private long _lastTicks;
        private uint _packetCount;
        private ulong _totalBytes;
        private readonly object _lock = new();

        public BurstSession(long initialTicks)
        {
            _firstTicks = initialTicks;
            _lastTicks = initialTicks;
        }

        public void RecordPacket(int length, long nowTicks)
        {
            lock (_lock)
            {
                // The first packet resets the start tick to its own arrival. Duration is then
                // measured from the first to the last BURST, not from session creation.
                if (_packetCount == 0) _firstTicks = nowTicks;
                _lastTicks = nowTicks;
                _packetCount++;
                // Datagram lengths are never negative, so the cast to uint keeps the value. The
                // ulong total grows by at most one datagram per call.
                _totalBytes += (uint)length;
            }
        }

        /// <summary>Last activity tick — used by the opportunistic stale
        /// session prune in <see cref="UdpNetworkProbeServer"/>.</summary>
        public long LastSeenTicks => Thread.VolatileRead(ref _lastTicks);

        public (uint packets, ulong bytes, uint durationMs) Snapshot()
        {
            lock (_lock)
            {
                var elapsed = _lastTicks - _firstTicks;
                // Example: Frequency 10,000,000 and elapsed 25,000,000 ticks gives 2500 ms. A
                // single packet gives elapsed 0, which is raised to 1 ms so a client dividing
                // bytes by duration never divides by zero.
                var durationMs = (uint)Math.Max(1.0, Math.Round(elapsed * 1000.0 / Stopwatch.Frequency));
                return (_packetCount, _totalBytes, durationMs);
            }
        }
    }
}
