/*
 * Reports the state of a streaming sidecar and starts it on demand. Each default helper makes its
 * own GetStatus call.
 */
namespace TvGameLauncher.Core.Abstractions;

public interface IStreamingSidecarManager
{
    StreamingSidecarStatus GetStatus();
    Task<StreamingSidecarStatus> EnsureStartedAsync(CancellationToken ct = default);

    bool IsEnabled() => GetStatus().Enabled;

    /// <summary>
    /// A status of "ready" in any letter case counts as running.
    /// </summary>
    bool IsStreamingServerRunning() =>
        string.Equals(GetStatus().Status, "ready", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Either condition is enough, so an enabled sidecar that is not yet ready still asks callers
    /// to wait.
    /// </summary>
    bool ShouldWaitForDynamicVirtualDisplay() => IsEnabled() || IsStreamingServerRunning();
}
