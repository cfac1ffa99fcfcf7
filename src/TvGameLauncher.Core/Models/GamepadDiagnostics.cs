/*
 * Reports gamepad state for the diagnostics export: connection and subscriber counts, the identity
 * flag, per-controller details, conflict messages and recent bridge events, all under snake_case
 * JSON keys.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TvGameLauncher.Core.Models;

/// <summary>
/// ConnectedCount is stored separately and is not derived from Controllers, so the two may
/// disagree.
/// </summary>
public sealed record GamepadDiagnostics(
    [property: JsonPropertyName("connected_count")] int ConnectedCount,
    [property: JsonPropertyName("tv_ui_subscribers")] int TvUiSubscribers,
    [property: JsonPropertyName("stream_subscribers")] int StreamSubscribers,
    [property: JsonPropertyName("identity_enabled")] bool IdentityEnabled,
    [property: JsonPropertyName("controllers")] IReadOnlyList<GamepadControllerDiagnostics> Controllers,
    [property: JsonPropertyName("detected_conflicts")] IReadOnlyList<string> DetectedConflicts,
    [property: JsonPropertyName("recent_bridge_events")] IReadOnlyList<GamepadBridgeEventDiagnostics> RecentBridgeEvents);
