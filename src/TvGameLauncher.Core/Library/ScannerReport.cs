using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TvGameLauncher.Core.Library;

/// <summary>
/// A serialization-friendly representation of a scanner's result,
/// including timing information and metadata.
/// </summary>
public sealed record ScannerReport(
    [property: JsonPropertyName("scanner_id")] string ScannerId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("games_found")] int GamesFound,
    [property: JsonPropertyName("duration_ms")] long DurationMs,
    [property: JsonPropertyName("message")] string? Message = null,
    [property: JsonPropertyName("detection_state")] string? DetectionState = null,
    [property: JsonPropertyName("client_version")] string? ClientVersion = null,
    [property: JsonPropertyName("manifests_seen")] int ManifestsSeen = 0,
    [property: JsonPropertyName("sample_keys")] IReadOnlyList<string>? SampleKeys = null,
    [property: JsonPropertyName("uri_scheme")] string? UriScheme = null,
    [property: JsonPropertyName("uri_registered")] bool? UriRegistered = null
);
