/*
 * Immutable records for diagnostics data, each property pinned to a snake_case JSON key through
 * JsonPropertyName, so System.Text.Json reads and writes those keys instead of the C# names.
 * DiagnosticsSummary is a short status view and DiagnosticsEnvironment holds host details; both
 * carry IsElevated and DetectedOverlays.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TvGameLauncher.Core.Models;

/// <summary>
/// As a positional record, two summaries are equal when every value matches; the three Latest
/// fields are nullable and can be null.
/// </summary>
public sealed record DiagnosticsSummary(
    [property: JsonPropertyName("server_version")] string ServerVersion,
    [property: JsonPropertyName("session_count")] int SessionCount,
    [property: JsonPropertyName("latest_game")] string? LatestGame,
    [property: JsonPropertyName("latest_status")] string? LatestStatus,
    [property: JsonPropertyName("latest_outcome")] string? LatestOutcome,
    [property: JsonPropertyName("is_elevated")] bool IsElevated,
    [property: JsonPropertyName("monitor_count")] int MonitorCount,
    [property: JsonPropertyName("detected_overlays")] IReadOnlyList<string> DetectedOverlays,
    [property: JsonPropertyName("highlights")] IReadOnlyList<string> Highlights);

/// <summary>
/// Gpu is an optional parameter defaulting to null, so construction calls that omit it still
/// compile.
/// </summary>
public sealed record DiagnosticsEnvironment(
    [property: JsonPropertyName("os_description")] string OsDescription,
    [property: JsonPropertyName("dotnet_version")] string DotnetVersion,
    [property: JsonPropertyName("is_elevated")] bool IsElevated,
    [property: JsonPropertyName("primary_screen")] ScreenBounds PrimaryScreen,
    [property: JsonPropertyName("monitors")] IReadOnlyList<MonitorDescriptor> Monitors,
    [property: JsonPropertyName("network_interfaces")] IReadOnlyList<NetworkInterfaceDescriptor> NetworkInterfaces,
    [property: JsonPropertyName("detected_overlays")] IReadOnlyList<string> DetectedOverlays,
    [property: JsonPropertyName("gpu")] TvGameLauncher.Core.Policies.PcGpuCapabilities? Gpu = null);
