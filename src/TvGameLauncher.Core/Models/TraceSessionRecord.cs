using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TvGameLauncher.Core.Models;

/// <summary>
/// The serialized form of one console trace session.
///
/// <para><c>launch_command</c> — the resolved launch command the console used when
/// launching the game executable; optional.</para>
/// </summary>
public sealed record TraceSessionRecord(
    [property: JsonPropertyName("launch_id")] string LaunchId,
    [property: JsonPropertyName("target")] string Target,
    [property: JsonPropertyName("game_name")] string GameName,
    [property: JsonPropertyName("started_at_utc")] string StartedAtUtc,
    [property: JsonPropertyName("ended_at_utc")] string EndedAtUtc,
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("frozen_on_error")] bool FrozenOnError,
    [property: JsonPropertyName("initial_screen")] ScreenBounds InitialScreen,
    [property: JsonPropertyName("events")] IReadOnlyList<TraceEvent> Events,
    [property: JsonPropertyName("launch_command")] string? LaunchCommand = null);
