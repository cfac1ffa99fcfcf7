/*
 * Immutable outcome of a setup run: success, component flags, step list, optional error.
 */
namespace TvGameLauncher.Core.Models;

public sealed record SystemSetupResult(
    bool Ok,
    bool ApolloInstalled,
    bool ApolloSkippedDueToSunshine,
    bool FirewallConfigured,
    string[] Steps,
    string? Error = null,
    bool NetworkSwitchedToPrivate = false);
