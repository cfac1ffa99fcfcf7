/*
 * Sends event payloads as JSON POSTs to a configured webhook URL and logs the outcome; an empty
 * URL turns sending off, and any failure is logged instead of thrown.
 */
using System.Text;
using System.Text.Json;
using TvGameLauncher.Core.Abstractions;

namespace TvGameLauncher.App.Infrastructure;

public sealed class HaWebhookNotifier : IHaNotifier, IDisposable
{
    private readonly HttpClient _http;
    private readonly string _webhookUrl;
    private readonly ILauncherLogger _log;

    public HaWebhookNotifier(string webhookUrl, ILauncherLogger log)
    {
        _webhookUrl = webhookUrl;
        _log = log;
        // One client with a 4-second timeout is reused for every event and disposed together with
        // the notifier.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
    }

    public async Task SendEventAsync(IDictionary<string, object?> payload, string? launchId = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_webhookUrl))
        {
            return;
        }

        try
        {
            // The payload is copied, so the caller's dictionary is never changed, and a launch_id
            // already in the payload takes precedence over the argument.
            var outbound = new Dictionary<string, object?>(payload);
            if (!string.IsNullOrWhiteSpace(launchId) && !outbound.ContainsKey("launch_id"))
            {
                outbound["launch_id"] = launchId;
            }

            var json = JsonSerializer.Serialize(outbound);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(_webhookUrl, content, ct);
            // The status code is only logged, so a non-success response still counts as sent;
            // cancellations and timeouts reach the catch below as warnings.
            _log.Log("ha", $"Notified HA webhook ({(int)response.StatusCode}): {json}");
        }
        catch (Exception ex)
        {
            _log.Log("ha", $"WARN: Failed to notify HA webhook: {ex.Message}");
        }
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}
