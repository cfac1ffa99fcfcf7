/*
 * Measures a UDP path to a probe peer in two phases over one socket. A ping phase gives median
 * RTT, jitter and loss; a rate-limited burst follows, and the peer reports back the bytes it
 * received to give bandwidth. Every packet shares a 24-byte big-endian header: magic at offset 0,
 * type at 4, sequence at 8, a send timestamp at 12 in pings, and the probe ID at 20. Replies count
 * only when magic, type and probe ID all match. The ping reader is cancelled and awaited before
 * the burst phase reads the same socket, so only one reader is active at a time.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Server;

public static class UdpNetworkProbeClient
{
    private const uint ProbeMagic = 0x504E5056;
    private const int TypeOffset = 4;
    private const int HeaderSize = 24;
    private const byte PingType = 1;
    private const byte PongType = 2;
    private const byte BurstDataType = 3;
    private const byte BurstRequestType = 4;
    private const byte BurstResponseType = 5;

    public static async Task<NetworkProbeMetrics> MeasureAsync(
        IPEndPoint target,
        int pingCount = 40,
        int pingIntervalMs = 20,
        int burstDurationMs = 1500,
        int burstPacketBytes = 1200,
        double maxSendRateMbps = 250,
        CancellationToken ct = default)
    {
        // Nonzero random ID written into every packet of this measurement; replies carrying
        // another ID are ignored.
        var probeId = (uint)Random.Shared.Next(1, int.MaxValue);
        // Port 0 lets the OS choose a local port; the finally block disposes the socket even when
        // a phase throws or is cancelled.
        var udp = new UdpClient(0);
        try
        {
            // We set a large receive/send buffer for high-throughput load
            udp.Client.ReceiveBufferSize = 4 * 1024 * 1024;
            udp.Client.SendBufferSize = 4 * 1024 * 1024;

            var (rttMs, jitterMs, pingLossPct) = await MeasurePingsAsync(udp, target, probeId, pingCount, pingIntervalMs, ct);
            var mbps = await MeasureBurstBandwidthAsync(udp, target, probeId, burstDurationMs, burstPacketBytes, maxSendRateMbps, ct);

            // All metrics are rounded to two decimals; bandwidth is 0 when the peer never answers
            // the burst request.
            return new NetworkProbeMetrics(
                BandwidthMbps: Math.Round(mbps, 2),
                RttMs: Math.Round(rttMs, 2),
                JitterMs: Math.Round(jitterMs, 2),
                PacketLossPct: Math.Round(pingLossPct, 2),
                ProbeTransport: "udp");
        }
        finally
        {
            udp.Dispose();
        }
    }

    private static async Task<(double rttMs, double jitterMs, double lossPct)> MeasurePingsAsync(
        UdpClient udp,
        IPEndPoint target,
        uint probeId,
        int pingCount,
        int pingIntervalMs,
        CancellationToken ct)
    {
        // sentTicks is shared by the send loop and the reader task, so every access takes its
        // lock; a sequence is removed on its first pong, so a duplicate pong is not counted twice.
        var sentTicks = new Dictionary<uint, long>(pingCount);
        var rtts = new List<double>(pingCount);

        using var recvCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Reader task that matches responses to sent sequences
        var recvTask = Task.Run(async () =>
        {
            while (!recvCts.IsCancellationRequested)
            {
                try
                {
                    var packet = await udp.ReceiveAsync(recvCts.Token);
                    var data = packet.Buffer;
                    if (data.Length < HeaderSize) continue;

                    // Verify magic
                    var magic = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(0, 4));
                    if (magic != ProbeMagic) continue;

                    // Verify type
                    if (data[TypeOffset] != PongType) continue;

                    // Verify probe ID
                    var respProbeId = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(20, 4));
                    if (respProbeId != probeId) continue;

                    // Grab sequence
                    var seq = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(8, 4));
                    var now = Stopwatch.GetTimestamp();

                    lock (sentTicks)
                    {
                        if (sentTicks.Remove(seq, out var sentAt))
                        {
                            var ticks = now - sentAt;
                            // Converts ticks to milliseconds: with a 10,000,000 Hz frequency,
                            // 250,000 ticks is 25 ms.
                            var ms = ticks * 1000.0 / Stopwatch.Frequency;
                            rtts.Add(Math.Max(0.0, ms));
                        }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) { }
            }
        }, recvCts.Token);

        var pkt = new byte[HeaderSize];
        BinaryPrimitives.WriteUInt32BigEndian(pkt.AsSpan(0, 4), ProbeMagic);
        pkt[TypeOffset] = PingType;
        BinaryPrimitives.WriteUInt32BigEndian(pkt.AsSpan(20, 4), probeId);

        for (uint seq = 1; seq <= (uint)pingCount; seq++)
        {
            var now = Stopwatch.GetTimestamp();
            BinaryPrimitives.WriteUInt32BigEndian(pkt.AsSpan(8, 4), seq);
            // One buffer is reused for every ping; only sequence and timestamp change, written
            // before each send.
            BinaryPrimitives.WriteInt64BigEndian(pkt.AsSpan(12, 8), now);

            lock (sentTicks)
            {
                sentTicks[seq] = now;
            }

            await udp.SendAsync(pkt, pkt.Length, target);
            if (pingIntervalMs > 0)
            {
                await Task.Delay(pingIntervalMs, ct);
            }
        }

        // Wait a little for straggler responses
        await Task.Delay(Math.Max(150, pingIntervalMs * 5), ct);
        recvCts.Cancel();
        try
        {
            await recvTask;
        }
        catch
        {
        }

        // Example: 40 pings with 38 pongs gives (40 - 38) * 100 / 40 = 5%. A pingCount of 0 yields
        // 100% loss and the no-sample result below.
        var lossPct = pingCount > 0 ? Math.Clamp((pingCount - rtts.Count) * 100.0 / pingCount, 0, 100) : 100;

        if (rtts.Count == 0)
        {
            // With no samples, RTT and jitter are reported as 999 ms and loss as 100%.
            return (999, 999, 100);
        }

        var sortedRtts = rtts.OrderBy(x => x).ToArray();
        // The index is Length / 2, so an even count takes the upper middle: for 4 samples, index
        // 2, the third smallest.
        var median = sortedRtts[sortedRtts.Length / 2];

        double jitter = 0;
        if (rtts.Count >= 2)
        {
            double diffSum = 0;
            // Jitter is the mean absolute step between consecutive RTTs in pong arrival order:
            // samples 10, 14, 11 give (4 + 3) / 2 = 3.5 ms.
            for (var i = 1; i < rtts.Count; i++)
            {
                diffSum += Math.Abs(rtts[i] - rtts[i - 1]);
            }

            jitter = diffSum / (rtts.Count - 1);
        }

        return (median, jitter, lossPct);
    }

    private static async Task<double> MeasureBurstBandwidthAsync(
        UdpClient udp,
        IPEndPoint target,
        uint probeId,
        int burstDurationMs,
        int burstPacketBytes,
        double maxSendRateMbps,
        CancellationToken ct)
    {
        // Burst packets are never shorter than the header, so the probe fields always fit.
        var payloadBytes = Math.Max(HeaderSize, burstPacketBytes);
        var pkt = new byte[payloadBytes];
        BinaryPrimitives.WriteUInt32BigEndian(pkt.AsSpan(0, 4), ProbeMagic);
        pkt[TypeOffset] = BurstDataType;
        BinaryPrimitives.WriteUInt32BigEndian(pkt.AsSpan(20, 4), probeId);

        // Converts Mbps to bytes per second: 250 Mbps allows 31,250,000 bytes/s; rates below 1
        // Mbps are raised to 1.
        var bytesPerSecondLimit = Math.Max(1.0, maxSendRateMbps) * 1_000_000.0 / 8.0;
        var sw = Stopwatch.StartNew();
        long sentBytes = 0;
        uint seq = 1;

        while (sw.ElapsedMilliseconds < burstDurationMs && !ct.IsCancellationRequested)
        {
            // Sends while the running total is below the budget for elapsed time plus 5 ms of
            // headroom, otherwise sleeps 1 ms. At 0.1 s and 250 Mbps the budget is 0.105 ×
            // 31,250,000 = 3,281,250 bytes; the headroom lets the first packet leave at elapsed 0.
            var allowed = (sw.Elapsed.TotalSeconds + 0.005) * bytesPerSecondLimit;
            if (sentBytes < allowed)
            {
                BinaryPrimitives.WriteUInt32BigEndian(pkt.AsSpan(8, 4), seq++);
                await udp.SendAsync(pkt, pkt.Length, target);
                sentBytes += pkt.Length;
            }
            else
            {
                await Task.Delay(1, ct);
            }
        }

        // Give the receiver a moment, then ask for its summary
        await Task.Delay(120, ct);

        var req = new byte[HeaderSize];
        BinaryPrimitives.WriteUInt32BigEndian(req.AsSpan(0, 4), ProbeMagic);
        req[TypeOffset] = BurstRequestType;
        BinaryPrimitives.WriteUInt32BigEndian(req.AsSpan(20, 4), probeId);

        // Up to five requests, each waiting 250 ms for a matching response. A timeout moves on to
        // the next attempt, while cancellation of the caller's token propagates; after five misses
        // the result is 0.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            await udp.SendAsync(req, req.Length, target);
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(250);

            try
            {
                while (!timeoutCts.IsCancellationRequested)
                {
                    var result = await udp.ReceiveAsync(timeoutCts.Token);
                    var data = result.Buffer;
                    // A burst response must be at least 40 bytes: the received byte count sits at
                    // offset 28 (8 bytes) and the peer's measured duration in ms at 36.
                    if (data.Length < 40) continue;

                    var magic = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(0, 4));
                    if (magic != ProbeMagic) continue;
                    if (data[TypeOffset] != BurstResponseType) continue;

                    var respProbeId = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(20, 4));
                    if (respProbeId != probeId) continue;

                    var bytesReceived = BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(28, 8));
                    var clientDurationMs = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(36, 4));
                    var durationMs = (uint)Math.Max(1, burstDurationMs);
                    // Divides by the longer of the peer's and the local burst duration, with a
                    // floor of 0.1 s.
                    var elapsedSec = Math.Max(0.1, Math.Max(clientDurationMs, durationMs) / 1000.0);

                    // Example: 30,000,000 bytes with durations 1,600 and 1,500 ms gives
                    // 240,000,000 / 1,600,000 = 150 Mbps.
                    return (bytesReceived * 8.0) / (elapsedSec * 1_000_000.0);
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
            }
        }

        return 0;
    }
}
