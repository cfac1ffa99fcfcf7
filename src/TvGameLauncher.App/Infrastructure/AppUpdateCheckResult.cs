using System.Text.Json.Serialization;

namespace TvGameLauncher.App.Infrastructure;

/// <summary>
/// Outcome of a Velopack update check or apply. <see cref="Ok"/> is true only when the feed was
/// actually checked; <see cref="Error"/> is null or empty on success (the CLI exit code follows
/// it). Versions are empty or null when unknown.
/// </summary>
internal sealed record AppUpdateCheckResult(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("update_available")] bool UpdateAvailable,
    [property: JsonPropertyName("current_version")] string CurrentVersion,
    [property: JsonPropertyName("target_version")] string? TargetVersion,
    [property: JsonPropertyName("applied")] bool Applied,
    [property: JsonPropertyName("error")] string? Error);
