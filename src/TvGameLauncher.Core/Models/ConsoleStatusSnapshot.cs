/*
 * Holds a read-only snapshot of console state for JSON exchange, with each positional property
 * bound to a fixed snake_case key.
 */
using System.Text.Json.Serialization;

namespace TvGameLauncher.Core.Models;

/// <summary>
/// UpdatedAt is kept as a plain string, so no date format is checked when a snapshot is read.
/// </summary>
public sealed record ConsoleStatusSnapshot(
    [property: JsonPropertyName("pc_online")] bool PcOnline,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("target")] string Target,
    [property: JsonPropertyName("game_name")] string GameName,
    [property: JsonPropertyName("launch_id")] string LaunchId,
    [property: JsonPropertyName("pid")] int Pid,
    [property: JsonPropertyName("sync_status")] string SyncStatus,
    [property: JsonPropertyName("updated_at")] string UpdatedAt);
