namespace TvGameLauncher.Core.Abstractions;

/// <summary>Ends the streaming host's active session when a game session stops.</summary>
public interface IStreamingSessionCloser
{
    Task WarmUpAsync(CancellationToken ct = default);

    Task<bool> CloseActiveSessionAsync(CancellationToken ct = default);
}
