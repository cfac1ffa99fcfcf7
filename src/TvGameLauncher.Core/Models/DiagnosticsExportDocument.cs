/*
 * Describes the top-level diagnostics export as one record that System.Text.Json maps to
 * snake_case keys. It nests the summary, environment, sanitized config, trace sessions and recent
 * log lines. Moonlight settings are held as raw JsonElement values, so their shape passes through
 * without a typed model.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TvGameLauncher.Core.Models;

/// <summary>
/// The last five sections default to null, so callers can build a document without them; whether
/// null sections are written out depends on the serializer options used.
/// </summary>
public sealed record DiagnosticsExportDocument(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("exported_at_utc")] string ExportedAtUtc,
    [property: JsonPropertyName("summary")] DiagnosticsSummary Summary,
    [property: JsonPropertyName("environment")] DiagnosticsEnvironment Environment,
    [property: JsonPropertyName("config")] SanitizedConsoleConfig Config,
    [property: JsonPropertyName("moonlight_settings")] Dictionary<string, JsonElement> MoonlightSettings,
    [property: JsonPropertyName("sessions")] IReadOnlyList<TraceSessionRecord> Sessions,
    [property: JsonPropertyName("recent_logs")] IReadOnlyList<string> RecentLogs,
    [property: JsonPropertyName("last_network_check")] NetworkCheckRecord? LastNetworkCheck = null,
    [property: JsonPropertyName("last_library_sync")] LibrarySyncDiagnostics? LastLibrarySync = null,
    [property: JsonPropertyName("tv_client")] TvClientDiagnostics? TvClient = null,
    [property: JsonPropertyName("streaming_backend")] StreamingBackendDiagnostics? StreamingBackend = null,
    [property: JsonPropertyName("gamepad")] GamepadDiagnostics? Gamepad = null);
