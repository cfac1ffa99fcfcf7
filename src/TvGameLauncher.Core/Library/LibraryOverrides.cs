/*
 * Holds user customizations of the game library as a JSON-serializable object: hidden ids,
 * replacement names, chosen launch executables and manually added games, stored under snake_case
 * JSON keys.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Library;

public sealed class LibraryOverrides
{
    [JsonPropertyName("hidden_ids")]
    public List<string> HiddenIds { get; set; } = [];

    /// <summary>
    /// The default dictionary compares keys ignoring case, so "Game1" and "game1" name one entry.
    /// </summary>
    [JsonPropertyName("name_overrides")]
    public Dictionary<string, string> NameOverrides { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("launch_exes")]
    public Dictionary<string, LaunchExecutable> LaunchExes { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("manual_games")]
    public List<GameEntry> ManualGames { get; set; } = [];
}
