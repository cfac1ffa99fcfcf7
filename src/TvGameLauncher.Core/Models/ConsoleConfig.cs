/*
 * Holds the launcher host's settings as JSON: ports, the streaming sidecar, paired clients, the TV
 * power shortcut and the Home Assistant integration. Each property maps to a snake_case key
 * through JsonPropertyName. Defaults come from initializers, so a key missing from the JSON leaves
 * its default in place when deserializing. Two resolver methods work out the Home Assistant URLs
 * to use. The webhook resolver prefers the nested integration value and falls back to the
 * top-level HaWebhookUrl. The base-URL resolver falls back further to the webhook's scheme and
 * authority. Both return an empty string while the integration is missing or disabled.
 */
using System.Text.Json.Serialization;

namespace TvGameLauncher.Core.Models;

public sealed class ConsoleConfig
{
    [JsonPropertyName("server_name")]
    public string ServerName { get; set; } = Environment.MachineName;

    [JsonPropertyName("port")]
    public int Port { get; set; } = 47999;

    [JsonPropertyName("discovery_port")]
    public int DiscoveryPort { get; set; } = 48098;

    [JsonPropertyName("network_probe_port")]
    public int NetworkProbePort { get; set; } = 48097;

    [JsonPropertyName("sunshine_host_uuid")]
    public string SunshineHostUuid { get; set; } = "";

    [JsonPropertyName("sunshine_app_id")]
    public int SunshineAppId { get; set; } = 881448767;

    [JsonPropertyName("ha_webhook_url")]
    public string HaWebhookUrl { get; set; } = "";

    [JsonPropertyName("ha_games_dir")]
    public string HaGamesDir { get; set; } = "";

    [JsonPropertyName("library_source")]
    public string LibrarySource { get; set; } = "native";

    [JsonPropertyName("integrations")]
    public IntegrationsConfig Integrations { get; set; } = new();

    /// <summary>
    /// The sidecar has its own Port (default 47989), separate from the top-level Port (default
    /// 47999).
    /// </summary>
    [JsonPropertyName("streaming_sidecar")]
    public StreamingSidecarConfig StreamingSidecar { get; set; } = new();

    [JsonPropertyName("paired_clients")]
    public List<PairedClient> PairedClients { get; set; } = new();

    [JsonPropertyName("tv_perf_diagnostics")]
    public bool TvPerfDiagnostics { get; set; }
    [JsonPropertyName("tv_power_shortcut")]
    public TvPowerShortcutConfig TvPowerShortcut { get; set; } = new TvPowerShortcutConfig();

    [JsonPropertyName("big_picture_hint_pending")]
    public bool BigPictureHintPending { get; set; }

    [JsonPropertyName("big_picture_hint_dismissed")]
    public bool BigPictureHintDismissed { get; set; }

    /// <summary>
    /// Gives the webhook only when Integrations.HomeAssistant exists and Enabled is true. A nested
    /// WebhookUrl with any non-whitespace text wins. Otherwise the top-level HaWebhookUrl is used.
    /// Either value is trimmed, and a null top-level value yields "".
    /// </summary>
    public string ResolveHomeAssistantWebhookUrl()
    {
        // Integrations can be null if the JSON sets "integrations" to null, so the
        // null-conditional access keeps that case from throwing.
        var ha = Integrations?.HomeAssistant;
        if (ha == null || !ha.Enabled)
        {
            return "";
        }

        if (!string.IsNullOrWhiteSpace(ha.WebhookUrl))
        {
            return ha.WebhookUrl.Trim();
        }

        return (HaWebhookUrl ?? "").Trim();
    }

    /// <summary>
    /// Same enabled check as the webhook resolver. The result never ends in '/', so callers can
    /// append paths directly.
    /// </summary>
    public string ResolveHomeAssistantBaseUrl()
    {
        var ha = Integrations?.HomeAssistant;
        if (ha == null || !ha.Enabled)
        {
            return "";
        }

        if (!string.IsNullOrWhiteSpace(ha.BaseUrl))
        {
            // TrimEnd removes every trailing slash, not just one; for example "x//" becomes "x".
            return ha.BaseUrl.Trim().TrimEnd('/');
        }

        // Fallback that reuses the webhook resolver. GetLeftPart(Authority) keeps only scheme,
        // host and port, dropping the path and query. An empty or relative webhook fails TryCreate
        // and ends at "".
        if (Uri.TryCreate(ResolveHomeAssistantWebhookUrl(), UriKind.Absolute, out var uri))
        {
            return uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        }

        return "";
    }
}

public sealed class IntegrationsConfig
{
    [JsonPropertyName("home_assistant")]
    public HomeAssistantIntegrationConfig HomeAssistant { get; set; } = new();
}

/// <summary>
/// Enabled defaults to false, so both resolvers on ConsoleConfig return "" until it is switched on.
/// </summary>
public sealed class HomeAssistantIntegrationConfig
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("base_url")]
    public string BaseUrl { get; set; } = "";

    [JsonPropertyName("webhook_url")]
    public string WebhookUrl { get; set; } = "";
}

public sealed class PairedClient
{
    [JsonPropertyName("client_id")]
    public string ClientId { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("paired_at")]
    public string PairedAt { get; set; } = "";
}

public sealed class StreamingSidecarConfig
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("provider")]
    public string Provider { get; set; } = "apollo";

    [JsonPropertyName("install_dir")]
    public string InstallDir { get; set; } = "";

    [JsonPropertyName("config_dir")]
    public string ConfigDir { get; set; } = "";

    [JsonPropertyName("port")]
    public int Port { get; set; } = 47989;
}

/// <summary>
/// Enabled and both triggers default to true. GuideHoldMs defaults to 1500 and CooldownSeconds to
/// 15.
/// </summary>
public sealed class TvPowerShortcutConfig
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>Turn TV on automatically when a client connects to the stream.</summary>
    [JsonPropertyName("trigger_on_connect")]
    public bool TriggerOnConnect { get; set; } = true;

    [JsonPropertyName("trigger_on_guide_hold")]
    public bool TriggerOnGuideHold { get; set; } = true;

    [JsonPropertyName("shortcut_mode")]
    public string ShortcutMode { get; set; } = "guide_hold";

    [JsonPropertyName("guide_hold_ms")]
    public int GuideHoldMs { get; set; } = 1500;

    [JsonPropertyName("cooldown_seconds")]
    public int CooldownSeconds { get; set; } = 15;

    [JsonPropertyName("tv_ip")]
    public string TvIp { get; set; } = "";

    [JsonPropertyName("tv_mac")]
    public string TvMac { get; set; } = "";

    [JsonPropertyName("tv_name")]
    public string TvName { get; set; } = "";

    [JsonPropertyName("webos_client_key")]
    public string WebOsClientKey { get; set; } = "";

    /// <summary>
    /// WolPort defaults to 9. SsapPort has no initializer and is 0 unless the JSON sets it.
    /// </summary>
    [JsonPropertyName("wol_port")]
    public int WolPort { get; set; } = 9;

    [JsonPropertyName("ssap_port")]
    public int SsapPort { get; set; }
}
