namespace TvGameLauncher.Core.Abstractions;

/// <summary>Sends session and library events to Home Assistant.</summary>
public interface IHaNotifier
{
    Task SendEventAsync(IDictionary<string, object?> payload, string? launchId = null, CancellationToken ct = default);
}
