/*
 * An immutable snapshot of a streaming sidecar's state; Error is empty unless set.
 */
namespace TvGameLauncher.Core.Abstractions;

public sealed record StreamingSidecarStatus(
    bool Enabled,
    string Provider,
    string Status,
    string HostUuid,
    string InstallDir,
    string ConfigDir,
    string Error = "");
