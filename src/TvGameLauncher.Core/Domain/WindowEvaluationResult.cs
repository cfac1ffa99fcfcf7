using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Domain;

/// <summary>
/// Bundles the primary decision with the side-channel hints computed in
/// the same tick (early game candidate, OAuth browser, minimized-game
/// restore target, splash-cleared transition).
/// </summary>
/// <param name="Primary">The decision to apply this tick.</param>
/// <param name="EarlyGameCandidate">
/// When non-null, the candidate identified as the early-game window.
/// </param>
/// <param name="NewOAuthBrowser">
/// When non-null, a fresh OAuth browser window.
/// </param>
/// <param name="MinimizedGameToRestore">
/// When non-null, a minimised game window that should be restored this tick.
/// </param>
/// <param name="SplashClosedThisTick">
/// True when the tracked splash window vanished this tick.
/// </param>
public sealed record WindowEvaluationResult(
    WindowDecision Primary,
    Window? EarlyGameCandidate = null,
    Window? NewOAuthBrowser = null,
    Window? MinimizedGameToRestore = null,
    bool SplashClosedThisTick = false);
