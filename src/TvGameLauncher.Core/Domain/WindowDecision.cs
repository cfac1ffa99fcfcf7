using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Domain;

/// <summary>
/// One step's decision about the foreground window. The caller applies
/// the decision via the appropriate service.
/// </summary>
/// <param name="Kind">The branch to apply.</param>
/// <param name="TargetWindow">
/// The window the decision applies to. Null for kinds that need no
/// specific window.
/// </param>
/// <param name="Label">
/// Diagnostic label describing which branch fired this tick.
/// </param>
/// <param name="NeedsRecenter">
/// When true, the caller should re-centre the window after applying the
/// decision.
/// </param>
/// <param name="NeedsMoveToPrimary">
/// When true, <see cref="TargetWindow"/> should be moved to the primary
/// monitor.
/// </param>
public sealed record WindowDecision(
    WindowDecisionKind Kind,
    Window? TargetWindow = null,
    string? Label = null,
    bool NeedsRecenter = false,
    bool NeedsMoveToPrimary = false)
{
    /// <summary>
    /// Sentinel for "no decision applicable this tick".
    /// </summary>
    public static WindowDecision None { get; } = new(WindowDecisionKind.None);
}
