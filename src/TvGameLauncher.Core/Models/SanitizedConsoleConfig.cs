using System.Text.Json.Serialization;

namespace TvGameLauncher.Core.Models;

/// <summary>
/// A sanitized, non-sensitive snapshot of the console configuration. Never contains
/// certificates, private keys, raw Sunshine host UUIDs, paired-client UUIDs, or secrets.
/// </summary>
public sealed record SanitizedConsoleConfig(
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("discovery_port")] int DiscoveryPort,
    [property: JsonPropertyName("has_sunshine_host_uuid")] bool HasSunshineHostUuid,
    [property: JsonPropertyName("sunshine_app_id")] int SunshineAppId,
    [property: JsonPropertyName("ha_webhook_configured")] bool HaWebhookConfigured,
    [property: JsonPropertyName("ha_games_dir")] string HaGamesDir,
    [property: JsonPropertyName("paired_clients_count")] int PairedClientsCount);
