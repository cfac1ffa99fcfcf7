/*
 * Carries a window-watch outcome: cancellation, the detected window, and the UAC and launcher-mode
 * flags.
 */
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Services;

public sealed record WindowWatchResult(
    bool Cancelled,
    VisibleWindowInfo? DetectedWindow,
    bool UacNotified,
    bool LauncherModeActive);
