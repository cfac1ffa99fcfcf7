/*
 * Defines immutable records serialized to JSON with snake_case property names: network probe
 * measurements, client display limits, a recommended stream configuration, and a
 * NetworkCheckRecord that bundles metrics and recommendation with a timestamp.
 */
using System.Text.Json.Serialization;

namespace TvGameLauncher.Core.Models;

/// <summary>
/// The trailing parameters have defaults, so JSON without interface, transport or link-speed fields
/// still binds; PcLinkSpeedMbps stays null when no link speed is known.
/// </summary>
public sealed record NetworkProbeMetrics(
    [property: JsonPropertyName("bandwidth_mbps")] double BandwidthMbps,
    [property: JsonPropertyName("rtt_ms")] double RttMs,
    [property: JsonPropertyName("jitter_ms")] double JitterMs,
    [property: JsonPropertyName("packet_loss_pct")] double PacketLossPct,
    [property: JsonPropertyName("pc_interface_type")] string PcInterfaceType = "unknown",
    [property: JsonPropertyName("probe_transport")] string ProbeTransport = "udp",
    [property: JsonPropertyName("pc_link_speed_mbps")] int? PcLinkSpeedMbps = null,
    [property: JsonPropertyName("tv_interface_type")] string TvInterfaceType = "unknown");

/// <summary>
/// When a client reports nothing, the defaults describe a 3840x2160 display at 120 fps that
/// supports HEVC.
/// </summary>
public sealed record ClientDisplayCapabilities(
    [property: JsonPropertyName("max_width")] int MaxWidth = 3840,
    [property: JsonPropertyName("max_height")] int MaxHeight = 2160,
    [property: JsonPropertyName("max_fps")] int MaxFps = 120,
    [property: JsonPropertyName("supports_hevc")] bool SupportsHevc = true);

public sealed record AutoStreamRecommendation(
    [property: JsonPropertyName("quality_grade")] string QualityGrade,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("fps")] int Fps,
    [property: JsonPropertyName("bitrate_kbps")] int BitrateKbps,
    [property: JsonPropertyName("codec")] string Codec,
    [property: JsonPropertyName("headroom_factor")] double HeadroomFactor,
    [property: JsonPropertyName("warnings")] IReadOnlyList<string> Warnings);

/// <summary>
/// MeasuredAtUtc is a string rather than a DateTime, so its format is whatever the writer used;
/// ClientName is optional and defaults to null.
/// </summary>
public sealed record NetworkCheckRecord(
    [property: JsonPropertyName("measured_at_utc")] string MeasuredAtUtc,
    [property: JsonPropertyName("metrics")] NetworkProbeMetrics Metrics,
    [property: JsonPropertyName("recommendation")] AutoStreamRecommendation Recommendation,
    [property: JsonPropertyName("client_name")] string? ClientName = null);
