namespace TvGameLauncher.Core.Abstractions;

public sealed record AudioEndpointInfo(string Id, string FriendlyName, bool IsMuted);

/// <summary>The PC's audio render endpoints: default device, mute, and default-device changes.</summary>
public interface IPcAudioEndpointSystem : IDisposable
{
    event Action<AudioEndpointInfo> DefaultRenderEndpointChanged;

    AudioEndpointInfo? GetDefaultRenderEndpoint();
    IReadOnlyList<AudioEndpointInfo> GetActiveRenderEndpoints();
    bool SetDefaultRenderEndpoint(string id);
    bool SetEndpointMute(string id, bool mute);
}
