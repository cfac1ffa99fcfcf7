/*
 * Immutable records describing diagnostic snapshots: connected gamepads, gamepad bridge events,
 * streaming-backend status and TV client activity. Every property carries a JsonPropertyName
 * attribute, so System.Text.Json reads and writes snake_case field names instead of the C# names.
 * TvClientDiagnostics nests a list of TvClientEvent records, which serializes as a JSON array
 * under "events".
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TvGameLauncher.Core.Models;

/// <summary>Connected gamepad snapshot for host diagnostics.</summary>
public sealed record GamepadControllerDiagnostics(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("connection_type")] string ConnectionType,
    [property: JsonPropertyName("battery_percent")] int? BatteryPercent,
    [property: JsonPropertyName("is_charging")] bool IsCharging,
    [property: JsonPropertyName("player_index")] int PlayerIndex);

/// <summary>Sidecar control intent observed by the host process.</summary>
public sealed record GamepadBridgeEventDiagnostics(
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("timestamp_ms")] long TimestampMs);

/// <summary>Backend status block for host diagnostic overlay.</summary>
public sealed record StreamingBackendDiagnostics(
    [property: JsonPropertyName("active_backend")] string ActiveBackend,
    [property: JsonPropertyName("apollo_installed")] bool ApolloInstalled,
    [property: JsonPropertyName("apollo_running")] bool ApolloRunning,
    [property: JsonPropertyName("apollo_sidecar_enabled")] bool ApolloSidecarEnabled,
    [property: JsonPropertyName("external_sunshine_detected")] bool ExternalSunshineDetected,
    [property: JsonPropertyName("external_sunshine_running")] bool ExternalSunshineRunning,
    [property: JsonPropertyName("apollo_log_tail")] IReadOnlyList<string> ApolloLogTail);

/// <summary>
/// Keeps the last-update time as a string rather than a DateTime, so the serializer writes whatever
/// text the caller supplied unchanged.
/// </summary>
public sealed record TvClientDiagnostics(
    [property: JsonPropertyName("user_agent")] string UserAgent,
    [property: JsonPropertyName("app_version")] string AppVersion,
    [property: JsonPropertyName("last_updated_utc")] string LastUpdatedUtc,
    [property: JsonPropertyName("events")] IReadOnlyList<TvClientEvent> Events);

/// <summary>
/// Detail, Status and DurationMs default to null, so an event can be built from only its timestamp,
/// category and action. With default serializer options, the null fields are still written as JSON
/// nulls.
/// </summary>
public sealed record TvClientEvent(
    [property: JsonPropertyName("ts_utc")] string TsUtc,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("detail")] string? Detail = null,
    [property: JsonPropertyName("status")] int? Status = null,
    [property: JsonPropertyName("duration_ms")] int? DurationMs = null);
