namespace TvGameLauncher.Core.Domain;

/// <summary>Named timing policy for the Windows game-window watcher. Pure elapsed-time queries; callers own Stopwatch/state mutation.</summary>
public sealed record WindowWatchTimingPolicy(
    TimeSpan VisibleLauncherDelay,
    TimeSpan HiddenLauncherWakeDelay,
    TimeSpan LoadingSplashSettleDelay,
    TimeSpan PostSplashLauncherDelay,
    TimeSpan WindowedPromotionDelay,
    TimeSpan FirstFrameSettleDelay,
    TimeSpan SpawningProcessHoldCap)
{
    /// <summary>
    /// With these defaults a visible launcher waits 15 s and a hidden one 25 s from the start of
    /// the wait. After a splash closes, the wait is 8 s, and a spawning process holds presentation
    /// off for at most 20 s.
    /// </summary>
    public static WindowWatchTimingPolicy Default { get; } = new(
        VisibleLauncherDelay: TimeSpan.FromSeconds(15),
        HiddenLauncherWakeDelay: TimeSpan.FromSeconds(25),
        LoadingSplashSettleDelay: TimeSpan.FromSeconds(5),
        PostSplashLauncherDelay: TimeSpan.FromSeconds(8),
        WindowedPromotionDelay: TimeSpan.FromSeconds(4),
        FirstFrameSettleDelay: TimeSpan.FromSeconds(1),
        SpawningProcessHoldCap: TimeSpan.FromSeconds(20));

    /// <summary>True when the splash has lingered past the settle delay since first observed.</summary>
    public bool IsLoadingSplashSettled(DateTime nowUtc, DateTime firstSeenUtc)
        => nowUtc - firstSeenUtc >= LoadingSplashSettleDelay;

    /// <summary>True when a windowed game has lingered past the promotion delay since first observed.</summary>
    public bool IsWindowedGameReadyForPromotion(DateTime nowUtc, DateTime firstSeenUtc)
        => nowUtc - firstSeenUtc >= WindowedPromotionDelay;

    /// <summary>True when a spawning process was seen recently (within cap) — holds off the launcher.</summary>
    public bool IsSpawningHoldActive(DateTime nowUtc, bool hasSpawningProcess, DateTime? firstSpawningSeenUtc)
    {
        if (!hasSpawningProcess || firstSpawningSeenUtc is not DateTime first)
        {
            return false;
        }

        // Once the cap has passed, a process that keeps spawning no longer blocks the launcher.
        return nowUtc - first < SpawningProcessHoldCap;
    }

    /// <summary>
    /// True when the watch may present/wake a launcher window: LauncherModeActive always allowed;
    /// spawning-hold gated while a spawning process is alive; post-splash delay gated after a splash
    /// closed; allowed once a launcher has been centered; otherwise wait until
    /// <see cref="VisibleLauncherDelay"/> (visible top-level launcher) or
    /// <see cref="HiddenLauncherWakeDelay"/> (stayed hidden) have elapsed since wait start.
    /// </summary>
    public bool CanPresentOrWakeLauncher(DateTime nowUtc, WindowWatchHistory history, bool launcherHasVisibleWindow, bool hasSpawningProcess)
    {
        if (history.LauncherModeActive)
        {
            return true;
        }

        if (IsSpawningHoldActive(nowUtc, hasSpawningProcess, history.FirstSpawningProcessSeenUtc))
        {
            return false;
        }

        // After a splash has closed, only the post-splash delay applies. Centered sizes and the
        // wait-start delays are skipped.
        if (history.LastSplashClosedUtc is DateTime splashClosed)
        {
            return nowUtc - splashClosed >= PostSplashLauncherDelay;
        }

        if (history.CenteredLauncherSizes.Count > 0)
        {
            return true;
        }

        TimeSpan delay = launcherHasVisibleWindow ? VisibleLauncherDelay : HiddenLauncherWakeDelay;
        // For example, with the wait starting at 0 s and no visible launcher window, the earliest
        // moment is 25 s.
        return nowUtc - history.WaitStartUtc >= delay;
    }
}
