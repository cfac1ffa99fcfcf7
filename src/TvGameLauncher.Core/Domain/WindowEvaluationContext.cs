using TvGameLauncher.Core.Platforms;
using System;
using System.Collections.Generic;

namespace TvGameLauncher.Core.Domain;

/// <summary>
/// Immutable context capturing the state needed to evaluate window candidates.
/// </summary>
public sealed record WindowEvaluationContext(
    DateTime NowUtc,
    IReadOnlyList<Window> LargeWindows,
    IReadOnlyList<Window> LauncherWindows,
    IReadOnlyList<Window> BrowserWindows,
    IReadOnlyList<Window> MinimizedGameWindows,
    IReadOnlySet<long> BaselineHandles,
    IReadOnlyDictionary<long, string> BaselineOAuthTitles,
    WindowWatchHistory History,
    string LaunchedProcessName,
    IGamePlatform ActivePlatform,
    PlatformRegistry Platforms,
    bool IsDirectExecutableLaunch,
    int MinFullscreenWidth,
    int MinFullscreenHeight,
    WindowWatchTimingPolicy Timings,
    bool HasSpawningProcess = false,
    Func<long, bool>? HasCaptionFallback = null,
    Func<long, bool>? IsOnPrimaryFallback = null,
    Func<long, bool>? IsFullscreenAnyFallback = null,
    Func<long, bool>? IsFixedSizeDialogFallback = null);
