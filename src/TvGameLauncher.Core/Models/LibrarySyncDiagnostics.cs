/*
 * Immutable record of one library sync for a single provider, serialized with snake_case keys;
 * ProviderId goes under the key provider.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TvGameLauncher.Core.Library;

namespace TvGameLauncher.Core.Models;

/// <summary>
/// ErrorReason defaults to null, so callers may omit it.
/// </summary>
public sealed record LibrarySyncDiagnostics(
    [property: JsonPropertyName("provider")] string ProviderId,
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("game_count")] int GameCount,
    [property: JsonPropertyName("installed_count")] int InstalledCount,
    [property: JsonPropertyName("scanners")] IReadOnlyList<ScannerReport> Scanners,
    [property: JsonPropertyName("error_reason")] string? ErrorReason = null);
