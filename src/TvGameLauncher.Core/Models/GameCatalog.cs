namespace TvGameLauncher.Core.Models;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Top-level structure of gamelist_v2.json:
///   { "updated_at": "...", "count": N, "installed_count": M, "games": [ {...}, ... ] }
/// </summary>
public sealed class GameCatalog
{
    [JsonPropertyName("updated_at")]
    public string? UpdatedAt { get; set; }

    /// <summary>
    /// Stored as a separate field and never derived from Games here, so it can differ from
    /// Games.Count unless the writer keeps them in step.
    /// </summary>
    [JsonPropertyName("count")]
    public int Count { get; set; }

    /// <summary>
    /// Also stored rather than computed from the Installed flags of the entries.
    /// </summary>
    [JsonPropertyName("installed_count")]
    public int InstalledCount { get; set; }

    /// <summary>
    /// Starts as an empty list, so a file without "games" deserializes to no entries instead of
    /// null.
    /// </summary>
    [JsonPropertyName("games")]
    public List<GameEntry> Games { get; set; } = new();
}

/// <summary>One game record (flat).</summary>
public sealed class GameEntry
{
    /// <summary>Stable ID (steam_xxx / epic_aid_xxx / ubisoft_xxx); an empty string when older data has none.</summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; } = "";

    /// <summary>
    /// Defaults to an empty string when the JSON has no "name" field.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>
    /// Defaults to true, so a record whose JSON has no "installed" field is read as installed.
    /// </summary>
    [JsonPropertyName("installed")]
    public bool Installed { get; set; } = true;

    /// <summary>Cover (optional).</summary>
    [JsonPropertyName("cover_url")]
    public string? CoverUrl { get; set; }

    /// <summary>Background image (optional). Falls back to CoverUrl when missing.</summary>
    [JsonPropertyName("bg_url")]
    public string? BgUrl { get; set; }

    /// <summary>
    /// UTC time (ISO 8601) this game was last started through the launcher.
    /// Local to this PC only, stored in gamelist_v2.json.
    /// </summary>
    [JsonPropertyName("last_played")]
    public string? LastPlayed { get; set; }

    /// <summary>
    /// Total playtime (seconds).
    /// Local to this PC only, stored in gamelist_v2.json; older data lacks the field (read as 0).
    /// </summary>
    [JsonPropertyName("playtime_sec")]
    public long PlaytimeSec { get; set; }

    /// <summary>
    /// Launch information (executable).
    /// </summary>
    [JsonPropertyName("launch_exe")]
    public LaunchExecutable? LaunchExe { get; set; }

    /// <summary>
    /// URI used for games that start without an exe (e.g. an Epic protocol call).
    /// </summary>
    [JsonPropertyName("launch_uri")]
    public string? LaunchUri { get; set; }

    /// <summary>
    /// The game's install root directory.
    /// </summary>
    [JsonPropertyName("install_dir")]
    public string? InstallDir { get; set; }

    /// <summary>
    /// Platform tag: steam / epic / ea / ubisoft, etc.
    /// </summary>
    [JsonPropertyName("launcher")]
    public string? Launcher { get; set; }

    /// <summary>
    /// Falls back to CoverUrl when BgUrl is null, empty or only whitespace; the result is null when
    /// both are missing.
    /// </summary>
    public string? ResolveBackdropUrl() => string.IsNullOrWhiteSpace(BgUrl) ? CoverUrl : BgUrl;
}

/// <summary>Launch information.</summary>
public sealed class LaunchExecutable
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("path")]
    public string? Path { get; set; }

    [JsonPropertyName("arguments")]
    public string? Arguments { get; set; }

    [JsonPropertyName("working_dir")]
    public string? WorkingDir { get; set; }
}
