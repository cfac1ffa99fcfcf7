namespace TvGameLauncher.Core.Models;

/// <summary>
/// Current state of system prerequisites for hosting.
/// </summary>
public sealed record SystemSetupStatus(
    bool IsFirewallConfigured,
    bool IsApolloInstalled,
    bool IsApolloRunning,
    bool IsApolloSidecarEnabled,
    bool IsApolloCredsConfigured,
    bool IsExternalSunshineDetected,
    bool IsExternalSunshineRunning,
    bool HasBundledApolloInstaller,
    string StreamingBackend,
    bool NeedsAdminSetup,
    string[] MissingItems,
    bool IsElevated,
    string NetworkProfile = "unknown",
    bool IsPublicNetwork = false
);

/// <summary>
/// Options for automatic system setup.
/// </summary>
public sealed record SystemSetupOptions(
    bool SkipApollo = false,
    bool ForceInstallApollo = false,
    bool SkipFirewall = false,
    bool SwitchNetworkToPrivate = false,
    int HttpPort = 47999,
    int DiscoveryPort = 48098,
    int NetworkProbePort = 48097);
