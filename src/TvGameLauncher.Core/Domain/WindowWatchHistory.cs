using System;
using System.Collections.Generic;
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Domain;

/// <summary>
/// Mutable state tracked across ticks for one window watch session.
/// </summary>
public sealed class WindowWatchHistory
{
    /// <summary>
    /// UTC instant the watch started.
    /// </summary>
    public DateTime WaitStartUtc { get; init; }

    /// <summary>
    /// One-shot guard: the "waiting for game window" notification has
    /// already been sent this session.
    /// </summary>
    public bool StartingNotified { get; set; }

    /// <summary>
    /// True while a Windows UAC prompt is foreground.
    /// </summary>
    public bool UacActive { get; set; }

    /// <summary>
    /// True while a loading splash is shown.
    /// </summary>
    public bool InLoadingSplash { get; set; }

    /// <summary>
    /// True while the launcher itself is in the foreground.
    /// </summary>
    public bool LauncherModeActive { get; set; }

    /// <summary>
    /// One-shot guard: the launcher wake has already been attempted this session.
    /// </summary>
    public bool LauncherWakeAttempted { get; set; }

    /// <summary>
    /// Handle of a splash candidate awaiting promotion (0 = none pending).
    /// </summary>
    public long PendingSplashHandle { get; set; }

    /// <summary>
    /// UTC instant the pending splash was first seen.
    /// </summary>
    public DateTime PendingSplashFirstSeenUtc { get; set; }

    /// <summary>
    /// Last UTC instant the splash window closed. Null before the first splash.
    /// </summary>
    public DateTime? LastSplashClosedUtc { get; set; }

    /// <summary>
    /// UTC instant a spawning process was first observed.
    /// </summary>
    public DateTime? FirstSpawningProcessSeenUtc { get; set; }

    /// <summary>
    /// Handles of dialogs already presented this session.
    /// </summary>
    public HashSet<long> PresentedDialogs { get; } = new();

    /// <summary>
    /// Handles already promoted. One-shot per handle.
    /// </summary>
    public HashSet<long> PromotedHandles { get; } = new();

    /// <summary>
    /// Handles already handled by the OAuth detect path.
    /// </summary>
    public HashSet<long> HandledOAuthHandles { get; } = new();

    /// <summary>
    /// Per-handle first-seen timestamp of windowed candidates.
    /// </summary>
    public Dictionary<long, DateTime> WindowedFirstSeen { get; } = new();

    /// <summary>
    /// Per-handle timestamp of the last attempt to restore a minimized window.
    /// </summary>
    public Dictionary<long, DateTime> MinimizedRestoreAttemptedUtc { get; } = new();

    /// <summary>
    /// Per-handle window size recorded after the launcher last re-centered it.
    /// </summary>
    public Dictionary<long, TvGameLauncher.Core.Models.WindowSize> CenteredLauncherSizes { get; } = new();
}
