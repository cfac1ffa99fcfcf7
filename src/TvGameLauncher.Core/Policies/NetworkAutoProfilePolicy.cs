using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Policies;

/// <summary>
/// Turns a PC↔TV network measurement into a stream profile: the largest resolution/fps tier
/// whose bitrate fits the usable bandwidth and the TV's display limits, the codec, and a grade
/// with warnings. Usable bandwidth is the measured throughput (capped by the PC link speed)
/// times a headroom factor that shrinks for Wi-Fi, packet loss and jitter.
/// </summary>
public static class NetworkAutoProfilePolicy
{
    private const string Ethernet = "ethernet";
    private const string Wifi = "wifi";
    private const string Unknown = "unknown";

    /// <summary>Lowest bitrate ever recommended; below it the picture is unusable anyway.</summary>
    private const int MinBitrateKbps = 3_000;

    /// <summary>
    /// Tiers from best to worst with the HEVC bitrate each needs (min) and can use (max).
    /// H.264 needs <see cref="H264BitrateFactor"/> times more for the same picture.
    /// </summary>
    private static readonly (int Width, int Height, int Fps, int MinKbps, int MaxKbps)[] Tiers =
    [
        (3840, 2160, 120, 80_000, 150_000),
        (3840, 2160, 60, 50_000, 100_000),
        (2560, 1440, 120, 45_000, 90_000),
        (2560, 1440, 60, 30_000, 60_000),
        (1920, 1080, 120, 25_000, 50_000),
        (1920, 1080, 60, 15_000, 30_000),
        (1280, 720, 60, 8_000, 15_000),
        (1280, 720, 30, 0, 8_000),
    ];

    private const double H264BitrateFactor = 1.5;

    /// <summary>
    /// Maps the names clients and Windows use for a link (Ethernet, wired, LAN, Wireless80211,
    /// Wi-Fi, WLAN…) to "ethernet", "wifi" or "unknown".
    /// </summary>
    public static string NormalizeInterfaceType(string? raw)
    {
        var value = (raw ?? "").Trim().ToLowerInvariant().Replace("-", "").Replace("_", "").Replace(" ", "");
        return value switch
        {
            "ethernet" or "wired" or "lan" or "eth" or "cable" or "gigabitethernet" or "fastethernet" => Ethernet,
            "wifi" or "wireless" or "wireless80211" or "wlan" or "80211" => Wifi,
            _ => Unknown,
        };
    }

    public static AutoStreamRecommendation Evaluate(NetworkProbeMetrics metrics, ClientDisplayCapabilities? display)
    {
        var caps = display ?? new ClientDisplayCapabilities();
        var maxWidth = caps.MaxWidth > 0 ? caps.MaxWidth : 3840;
        var maxHeight = caps.MaxHeight > 0 ? caps.MaxHeight : 2160;
        var maxFps = caps.MaxFps > 0 ? caps.MaxFps : 120;
        var codec = caps.SupportsHevc ? "hevc" : "h264";
        var codecFactor = caps.SupportsHevc ? 1.0 : H264BitrateFactor;

        var pcType = NormalizeInterfaceType(metrics.PcInterfaceType);
        var tvType = NormalizeInterfaceType(metrics.TvInterfaceType);
        var warnings = new List<string>();

        // An HTTP probe times a TCP request rather than a UDP echo, so its RTT and jitter carry
        // extra overhead; the latency limits are doubled for it.
        var latencyScale = string.Equals(metrics.ProbeTransport, "http", StringComparison.OrdinalIgnoreCase) ? 2.0 : 1.0;
        var rtt = metrics.RttMs / latencyScale;
        var jitter = metrics.JitterMs / latencyScale;
        var loss = metrics.PacketLossPct;

        // Headroom: both ends wired leaves the most room, any Wi-Fi hop the least.
        var headroom = pcType == Wifi || tvType == Wifi ? 0.6
            : pcType == Ethernet && tvType == Ethernet ? 0.8
            : 0.7;
        if (pcType == Wifi) warnings.Add("pc_on_wifi");
        if (tvType == Wifi) warnings.Add("tv_on_wifi");
        if (loss >= 3) { headroom *= 0.6; warnings.Add("high_packet_loss"); }
        else if (loss >= 1) { headroom *= 0.8; warnings.Add("packet_loss"); }
        if (jitter > 15) { headroom *= 0.75; warnings.Add("high_jitter"); }
        else if (jitter > 5) { headroom *= 0.9; warnings.Add("jitter"); }
        if (rtt > 20) warnings.Add("high_rtt");
        headroom = Math.Round(Math.Clamp(headroom, 0.3, 0.8), 2);

        // The PC's own link caps what the TV can receive (e.g. a 100 Mbps port).
        var bandwidth = metrics.BandwidthMbps;
        if (metrics.PcLinkSpeedMbps is int link && link > 0 && link < bandwidth)
            bandwidth = link;
        if (metrics.PcLinkSpeedMbps is > 0 and < 1000 && pcType == Ethernet)
            warnings.Add("pc_link_below_gigabit");
        if (bandwidth <= 0) warnings.Add("no_bandwidth_measurement");

        var usableKbps = (int)Math.Min(int.MaxValue, bandwidth * 1000 * headroom);

        // Unstable links get at most 60 fps: a late frame at 120 fps shows as stutter.
        var unstable = jitter > 10 || loss >= 2;
        if (unstable && maxFps > 60) maxFps = 60;

        var tier = Tiers.FirstOrDefault(t =>
            t.Width <= maxWidth && t.Height <= maxHeight && t.Fps <= maxFps
            && usableKbps >= (int)(t.MinKbps * codecFactor));
        int width, height, fps, tierMaxKbps;
        if (tier.Width > 0)
        {
            (width, height, fps, tierMaxKbps) = (tier.Width, tier.Height, tier.Fps, (int)(tier.MaxKbps * codecFactor));
        }
        else
        {
            // Nothing fits (a display smaller than 720p or a 30 fps cap): the lowest tier, shrunk
            // to the display.
            var last = Tiers[^1];
            (width, height, fps, tierMaxKbps) = (Math.Min(last.Width, maxWidth), Math.Min(last.Height, maxHeight),
                Math.Min(last.Fps, maxFps), (int)(last.MaxKbps * codecFactor));
        }

        var bitrateKbps = Math.Max(MinBitrateKbps, Math.Min(usableKbps, tierMaxKbps));
        if (usableKbps < MinBitrateKbps) warnings.Add("low_bandwidth");

        var grade = Grade(usableKbps, codecFactor, rtt, jitter, loss);
        return new AutoStreamRecommendation(grade, width, height, fps, bitrateKbps, codec, headroom, warnings);
    }

    /// <summary>
    /// excellent: room for 1440p60 or better with a clean link; good: 1080p60 with little loss
    /// and jitter; poor: heavy loss, a slow round trip or not even 720p60; fair otherwise.
    /// </summary>
    private static string Grade(int usableKbps, double codecFactor, double rtt, double jitter, double loss)
    {
        if (loss >= 5 || rtt > 60 || usableKbps < 8_000 * codecFactor) return "poor";
        if (loss < 0.5 && jitter <= 3 && rtt <= 10 && usableKbps >= 30_000 * codecFactor) return "excellent";
        if (loss < 1.5 && jitter <= 8 && rtt <= 25 && usableKbps >= 15_000 * codecFactor) return "good";
        return "fair";
    }
}
