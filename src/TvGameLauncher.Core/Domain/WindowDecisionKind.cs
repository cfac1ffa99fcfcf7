/*
 * Lists the outcomes a window decision can take; None is the zero value, so a default-initialized
 * decision holds it.
 */
namespace TvGameLauncher.Core.Domain;

public enum WindowDecisionKind
{
    None,
    PresentFullscreenGame,
    MoveWrongMonitorFullscreenGame,
    PresentInteractiveDialog,
    PromoteWindowedGame,
    PresentLoadingSplash,
    PresentExternalLauncher,
    WakeMinimizedLauncher,
    WakeTrayLauncher,
}
