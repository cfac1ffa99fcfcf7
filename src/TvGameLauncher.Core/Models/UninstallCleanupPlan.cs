/*
 * Immutable set of three flags telling which uninstall cleanup actions apply.
 */
namespace TvGameLauncher.Core.Models;

public sealed record UninstallCleanupPlan(
    bool NeedsElevation,
    bool HasPcConsoleFirewallRules,
    bool ShouldUninstallApollo);
