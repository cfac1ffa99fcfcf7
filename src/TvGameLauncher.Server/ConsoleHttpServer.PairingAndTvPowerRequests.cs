/*
 * Declares the JSON request bodies that the server's pairing, overlay and TV power endpoints
 * deserialize, each as a private immutable record. Each constructor parameter is bound to a
 * snake_case JSON key through JsonPropertyName, so the wire names can differ from the C# names.
 */
using System;
using System.Text.Json.Serialization;

namespace TvGameLauncher.Server;

public sealed partial class ConsoleHttpServer : IDisposable
{
    /// <summary>
    /// The "open" key carries the overlay state as a plain bool, so a missing key reads as false.
    /// </summary>
    private sealed record OverlayStateRequest(
        [property: JsonPropertyName("open")] bool Open);

    /// <summary>
    /// Only client_name lacks a default, and the TV address fields stay null when omitted.
    /// </summary>
    private sealed record PairRequestCreatePayload(
        [property: JsonPropertyName("client_name")] string ClientName,
        [property: JsonPropertyName("tv_ip")] string? TvIp = null,
        [property: JsonPropertyName("tv_mac")] string? TvMac = null);

    /// <summary>
    /// Every setting is nullable and defaults to null, so a key absent from the body stays null and
    /// can be told apart from an explicit false or zero.
    /// </summary>
    private sealed record TvPowerSettingsRequest(
        [property: JsonPropertyName("enabled")] bool? Enabled = null,
        [property: JsonPropertyName("trigger_on_connect")] bool? TriggerOnConnect = null,
        [property: JsonPropertyName("trigger_on_guide_hold")] bool? TriggerOnGuideHold = null,
        [property: JsonPropertyName("shortcut_mode")] string? ShortcutMode = null,
        [property: JsonPropertyName("guide_hold_ms")] int? GuideHoldMs = null,
        [property: JsonPropertyName("cooldown_seconds")] int? CooldownSeconds = null,
        [property: JsonPropertyName("tv_ip")] string? TvIp = null,
        [property: JsonPropertyName("tv_mac")] string? TvMac = null,
        [property: JsonPropertyName("tv_name")] string? TvName = null,
        [property: JsonPropertyName("ssap_port")] int? SsapPort = null,
        [property: JsonPropertyName("wol_port")] int? WolPort = null);

    /// <summary>
    /// All three TV identifiers are optional and stay null when omitted.
    /// </summary>
    private sealed record TvPowerPairRequest(
        [property: JsonPropertyName("tv_ip")] string? TvIp = null,
        [property: JsonPropertyName("tv_mac")] string? TvMac = null,
        [property: JsonPropertyName("tv_name")] string? TvName = null);

    /// <summary>
    /// Pairing completion sends both the PIN and the client name as required strings.
    /// </summary>
    private sealed record PairCompleteRequest(
        [property: JsonPropertyName("pin")] string Pin,
        [property: JsonPropertyName("client_name")] string ClientName);

    private sealed record StreamingPairTokenRequest(
        [property: JsonPropertyName("client_id")] string ClientId);

    /// <summary>
    /// All three fields are nullable with no defaults, so the body may carry a pair token, a PIN,
    /// or both.
    /// </summary>
    private sealed record MoonlightAutoPairRequest(
        [property: JsonPropertyName("pair_token")] string? PairToken,
        [property: JsonPropertyName("pin")] string? Pin,
        [property: JsonPropertyName("client_name")] string? ClientName);
}
