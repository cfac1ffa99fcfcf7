/*
 * Decides, once per enumeration pass of the window watch, which single window action to take for a
 * launched game, and records timing state in the shared watch history. Evaluate first runs side
 * lookups and trackers that read and write ctx.History. It then tries the ordered rule selectors
 * and returns the first non-None decision along with the side results. The trackers must run
 * before the rules because the splash and launcher rules read the splash handle, the splash
 * timestamps and the spawning-process time that they set. Elapsed-time thresholds come from
 * ctx.Timings, and the per-window predicates live on Window.
 */
using TvGameLauncher.Core.Models;

namespace TvGameLauncher.Core.Domain;

/// <summary>
/// Priority/validation for one enumeration pass of the window watch. <see cref="Evaluate"/>
/// takes pre-gathered window metadata and updates only the watch history. Shared candidate validation
/// delegates to <see cref="Window"/>'s <c>Is*</c>/<c>IsActuallyVisible</c> instance methods so there is
/// exactly one definition of the "is this a game candidate / launcher / OAuth browser" predicates.
/// </summary>
public static class WindowPresentationPolicy
{
    /// <summary>
    /// Central ordered rule list. First matching selector result wins; earlier rules outrank later ones.
    /// </summary>
    private static readonly IReadOnlyList<Func<WindowEvaluationContext, WindowDecision>> Rules = new Func<WindowEvaluationContext, WindowDecision>[]
    {
        TrySelectFullscreenGame,
        TrySelectWrongMonitorFullscreenGame,
        TrySelectInteractiveDialog,
        TrySelectWindowedPromotionCandidate,
        TrySelectSettledLoadingSplash,
        TrySelectExternalLauncherOrWake,
    };

    public static WindowEvaluationResult Evaluate(WindowEvaluationContext ctx)
    {
        // Early game candidate (run BEFORE the UAC/OAuth checks so an OAuth browser helper is never
        // mistaken for the early game window).
        Window? earlyGameCandidate = FindEarlyGameCandidate(ctx);

        // OAuth browser — only outside a detected UAC window.
        Window? oauthBrowserWindow = ctx.History.UacActive ? null : FindNewOAuthBrowser(ctx);

        // Restore a game that the user later minimized mid-session (skip during UAC or the 2 s restore cooldown).
        Window? minimizedGameToRestore = ctx.History.UacActive ? null : FindMinimizedGameToRestore(ctx);

        // Track loading-splash presence (skip during UAC).
        bool rawLoadingSplashSeen = !ctx.History.UacActive && TrackLoadingSplashPresence(ctx);

        // Track spawning-process presence.
        TrackSpawningProcessPresence(ctx);

        // Select is lazy, so once a rule returns a non-None decision the later rules are not
        // invoked on this pass. This matters because the windowed-promotion rule writes first-seen
        // times into the history, so those times are recorded only on passes where no
        // higher-priority rule matched. If every rule returns null or None, the result is
        // WindowDecision.None.
        WindowDecision decision = Rules
            .Select(rule => rule(ctx))
            .FirstOrDefault(d => d is not null && d.Kind != WindowDecisionKind.None)
            ?? WindowDecision.None;

        return new WindowEvaluationResult(
            decision,
            earlyGameCandidate,
            oauthBrowserWindow,
            minimizedGameToRestore,
            rawLoadingSplashSeen);
    }

    private static Window? FindEarlyGameCandidate(WindowEvaluationContext ctx)
    {
        // Once game start has been notified, no early candidate is searched for.
        // TrySelectExternalLauncherOrWake relies on this when it calls this method again.
        if (ctx.History.StartingNotified)
        {
            return null;
        }

        // Returns the first window, in LargeWindows order, that is new since the baseline, is a
        // game candidate for the launched process and is not an interactive dialog.
        foreach (Window window in ctx.LargeWindows)
        {
            if (ctx.BaselineHandles.Contains(window.Handle))
            {
                continue;
            }
            if (!window.IsGameCandidate(ctx.LaunchedProcessName))
            {
                continue;
            }

            // Fixed-size status comes from the gathered metadata, then from the optional fallback
            // probe, and defaults to false when neither gives an answer.
            bool fixedSize = window.IsFixedSizeDialog
                ?? ctx.IsFixedSizeDialogFallback?.Invoke(window.Handle)
                ?? false;
            if (window.IsInteractiveDialog(fixedSize))
            {
                continue;
            }

            return window;
        }

        return null;
    }

    private static Window? FindNewOAuthBrowser(WindowEvaluationContext ctx)
    {
        foreach (Window window in ctx.BrowserWindows)
        {
            // Returns the first browser window that IsOAuthBrowser accepts, given the handled
            // handles and the baseline titles. The history itself is not updated here.
            if (window.IsOAuthBrowser(ctx.History.HandledOAuthHandles, ctx.BaselineOAuthTitles))
            {
                return window;
            }
        }

        return null;
    }

    private static Window? FindMinimizedGameToRestore(WindowEvaluationContext ctx)
    {
        foreach (Window window in ctx.MinimizedGameWindows)
        {
            // MinimizedGameWindows is filtered on IsMinimized again, so a window that is no longer
            // minimized is skipped.
            if (!window.IsMinimized)
            {
                continue;
            }
            if (ctx.BaselineHandles.Contains(window.Handle))
            {
                continue;
            }
            // Example: an attempt recorded at 10.0 s blocks that handle until 12.0 s, so a pass at
            // 11.9 s skips it. The attempt time is only read here.
            if (ctx.History.MinimizedRestoreAttemptedUtc.TryGetValue(window.Handle, out DateTime last)
                && ctx.NowUtc - last < TimeSpan.FromSeconds(2))
            {
                continue;
            }

            return window;
        }

        return null;
    }

    private static void TrackSpawningProcessPresence(WindowEvaluationContext ctx)
    {
        if (ctx.HasSpawningProcess)
        {
            // ??= keeps the time of the first pass on which a spawning process appeared. Any pass
            // without one clears it, so the spawning hold cap in the timing policy restarts on the
            // next appearance.
            ctx.History.FirstSpawningProcessSeenUtc ??= ctx.NowUtc;
        }
        else
        {
            ctx.History.FirstSpawningProcessSeenUtc = null;
        }
    }

    /// <summary>
    /// Returns true only on the pass where a splash that was marked as in progress disappears, not
    /// while a splash is showing.
    /// </summary>
    private static bool TrackLoadingSplashPresence(WindowEvaluationContext ctx)
    {
        Window? rawSplash = FindRawSplash(ctx);
        if (rawSplash is null)
        {
            // Clearing the pending handle means a splash that reappears later starts a fresh
            // settle timer.
            ctx.History.PendingSplashHandle = 0;
            if (ctx.History.InLoadingSplash)
            {
                ctx.History.InLoadingSplash = false;
                // ??= keeps the earliest close time, so the post-splash launcher delay counts from
                // the first close.
                ctx.History.LastSplashClosedUtc ??= ctx.NowUtc;
                return true;
            }
            return false;
        }

        // While the splash is already being presented, the pending handle and its timer are left
        // untouched.
        if (ctx.History.InLoadingSplash)
        {
            return false;
        }

        // A different splash handle restarts the settle timer. The same handle keeps its
        // first-seen time, so the settle delay can elapse across passes.
        if (ctx.History.PendingSplashHandle != rawSplash.Handle)
        {
            ctx.History.PendingSplashHandle = rawSplash.Handle;
            ctx.History.PendingSplashFirstSeenUtc = ctx.NowUtc;
        }

        return false;
    }

    private static Window? FindRawSplash(WindowEvaluationContext ctx)
    {
        foreach (Window window in ctx.LargeWindows)
        {
            if (window.IsSplashScreen(ctx.BaselineHandles, ctx.LaunchedProcessName))
            {
                return window;
            }
        }

        return null;
    }

    private static WindowDecision? TrySelectFullscreenGame(WindowEvaluationContext ctx)
    {
        foreach (Window window in ctx.LargeWindows)
        {
            if (!window.IsFullscreenGame(
                ctx.BaselineHandles,
                ctx.LaunchedProcessName,
                ctx.MinFullscreenWidth,
                ctx.MinFullscreenHeight,
                ctx.HasCaptionFallback))
            {
                continue;
            }

            // When monitor placement is unknown from both the metadata and the fallback, the
            // window is assumed to be on the primary monitor, so no move is requested.
            bool onPrimary = window.IsOnPrimaryMonitor
                ?? ctx.IsOnPrimaryFallback?.Invoke(window.Handle)
                ?? true;

            return new WindowDecision(
                WindowDecisionKind.PresentFullscreenGame,
                window,
                NeedsMoveToPrimary: !onPrimary);
        }

        return null;
    }

    private static WindowDecision? TrySelectWrongMonitorFullscreenGame(WindowEvaluationContext ctx)
    {
        foreach (Window window in ctx.LargeWindows)
        {
            if (!window.IsFullscreenOnOtherMonitor(
                ctx.BaselineHandles,
                ctx.LaunchedProcessName,
                ctx.IsOnPrimaryFallback,
                ctx.IsFullscreenAnyFallback))
            {
                continue;
            }

            // This rule is reached only when no window passed the fullscreen rule above, and its
            // decision always asks for a move to the primary monitor.
            return new WindowDecision(
                WindowDecisionKind.MoveWrongMonitorFullscreenGame,
                window,
                NeedsMoveToPrimary: true);
        }

        return null;
    }

    private static WindowDecision? TrySelectInteractiveDialog(WindowEvaluationContext ctx)
    {
        foreach (Window window in ctx.LargeWindows)
        {
            if (ctx.BaselineHandles.Contains(window.Handle))
            {
                continue;
            }
            if (!window.IsGameCandidate(ctx.LaunchedProcessName))
            {
                continue;
            }
            // Dialogs that were already presented are skipped, so the same dialog is not returned
            // again.
            if (ctx.History.PresentedDialogs.Contains(window.Handle))
            {
                continue;
            }

            // Fixed-size status is resolved the same way as in FindEarlyGameCandidate. Only
            // dialogs pass here, the opposite of the early-candidate filter.
            bool fixedSize = window.IsFixedSizeDialog
                ?? ctx.IsFixedSizeDialogFallback?.Invoke(window.Handle)
                ?? false;
            if (!window.IsInteractiveDialog(fixedSize))
            {
                continue;
            }

            return new WindowDecision(WindowDecisionKind.PresentInteractiveDialog, window);
        }

        return null;
    }

    private static WindowDecision? TrySelectWindowedPromotionCandidate(WindowEvaluationContext ctx)
    {
        foreach (Window window in ctx.LargeWindows)
        {
            if (ctx.BaselineHandles.Contains(window.Handle))
            {
                continue;
            }
            if (!window.IsGameCandidate(ctx.LaunchedProcessName))
            {
                continue;
            }

            bool fixedSize = window.IsFixedSizeDialog
                ?? ctx.IsFixedSizeDialogFallback?.Invoke(window.Handle)
                ?? false;
            if (!window.IsWindowedPromotionCandidate(ctx.BaselineHandles, ctx.History.PromotedHandles, ctx.LaunchedProcessName, fixedSize))
            {
                continue;
            }

            // The first sighting only records the time and moves on to the next window, so
            // promotion needs a later pass. With a 4 s WindowedPromotionDelay, a window first seen
            // at t=0 is promoted on the first pass at or after t=4, unless a higher rule matches
            // then.
            if (!ctx.History.WindowedFirstSeen.TryGetValue(window.Handle, out DateTime firstSeen))
            {
                ctx.History.WindowedFirstSeen[window.Handle] = ctx.NowUtc;
                continue;
            }

            if (ctx.Timings.IsWindowedGameReadyForPromotion(ctx.NowUtc, firstSeen))
            {
                return new WindowDecision(WindowDecisionKind.PromoteWindowedGame, window);
            }
        }

        return null;
    }

    private static WindowDecision? TrySelectSettledLoadingSplash(WindowEvaluationContext ctx)
    {
        // Nothing is presented during UAC or once the splash is already being shown.
        if (ctx.History.UacActive || ctx.History.InLoadingSplash)
        {
            return null;
        }

        Window? rawSplash = FindRawSplash(ctx);
        if (rawSplash is null)
        {
            return null;
        }

        // The splash must match the handle recorded by TrackLoadingSplashPresence, whose
        // first-seen time is measured against the settle delay. With a 5 s delay, a splash first
        // seen at t=0 is presented on the first pass at or after t=5.
        if (ctx.History.PendingSplashHandle != rawSplash.Handle)
        {
            return null;
        }

        if (!ctx.Timings.IsLoadingSplashSettled(ctx.NowUtc, ctx.History.PendingSplashFirstSeenUtc))
        {
            return null;
        }

        return new WindowDecision(WindowDecisionKind.PresentLoadingSplash, rawSplash);
    }

    private static WindowDecision? TrySelectExternalLauncherOrWake(WindowEvaluationContext ctx)
    {
        // The launcher is held back during UAC, while a splash is shown, or while a dialog that
        // was already presented is still on screen.
        if (ctx.History.UacActive || ctx.History.InLoadingSplash || HasActivePresentedDialog(ctx))
        {
            return null;
        }

        // External launcher — only while no game has started, unless launcher mode is already active.
        if (ctx.History.StartingNotified && !ctx.History.LauncherModeActive)
        {
            return null;
        }
        // Before game start is notified, a new early game window also defers the launcher unless
        // launcher mode is already active.
        if (!ctx.History.StartingNotified && FindEarlyGameCandidate(ctx) is not null && !ctx.History.LauncherModeActive)
        {
            return null;
        }

        // For a direct executable launch, launcher windows present at baseline are dropped unless
        // one of them was already centered.
        IReadOnlyList<Window> launcherCandidates = ctx.IsDirectExecutableLaunch
            ? ctx.LauncherWindows
                .Where(w => !ctx.BaselineHandles.Contains(w.Handle) || ctx.History.CenteredLauncherSizes.ContainsKey(w.Handle))
                .ToList()
            : ctx.LauncherWindows;

        Window? best = null;
        string bestName = "";
        int bestScore = -1;
        foreach (Window window in launcherCandidates)
        {
            int score = window.ScoreAsLauncher(ctx.BaselineHandles, ctx.History.CenteredLauncherSizes, ctx.ActivePlatform, ctx.Platforms, out string? name);
            // Strict > keeps the earliest window when scores are equal. Windows without a name
            // never win, and starting at -1 lets a score of 0 qualify.
            if (score > bestScore && name is not null)
            {
                bestScore = score;
                best = window;
                bestName = name;
            }
        }

        // Visibility of the chosen launcher decides whether the timing policy waits the
        // visible-launcher delay or the hidden-wake delay.
        bool launcherHasVisibleWindow = best is not null && best.IsActuallyVisible;
        if (!ctx.Timings.CanPresentOrWakeLauncher(ctx.NowUtc, ctx.History, launcherHasVisibleWindow, ctx.HasSpawningProcess))
        {
            return null;
        }

        if (best is not null)
        {
            if (!ctx.History.LauncherModeActive)
            {
                return new WindowDecision(WindowDecisionKind.PresentExternalLauncher, best, bestName);
            }

            // In launcher mode the launcher is presented again only if it has no recorded centered
            // size or its size changed by more than 20 px in either dimension. For example,
            // centered at 1280x720, a size of 1300x720 differs by 20 and is left alone, while
            // 1301x720 is presented again.
            if (!ctx.History.CenteredLauncherSizes.TryGetValue(best.Handle, out WindowSize centered)
                || Math.Abs(best.Width - centered.Width) > 20
                || Math.Abs(best.Height - centered.Height) > 20)
            {
                return new WindowDecision(WindowDecisionKind.PresentExternalLauncher, best, bestName);
            }

            return null;
        }

        // For a direct executable launch, no wake is tried while no launcher has ever been
        // centered.
        if (ctx.IsDirectExecutableLaunch && ctx.History.CenteredLauncherSizes.Count == 0)
        {
            return null;
        }

        // Wakes are considered only outside launcher mode, only before a wake has been attempted,
        // and only with a known active platform.
        if (!ctx.History.LauncherModeActive
            && !ctx.History.LauncherWakeAttempted
            && ctx.ActivePlatform is not null)
        {
            // The minimized launcher is taken from the filtered candidates, and its process name
            // must map to a label for the active platform.
            Window? minimizedLauncher = ctx.ActivePlatform.AllowRestoreMinimizedLauncher
                ? launcherCandidates.FirstOrDefault(w => w.IsMinimized && ctx.ActivePlatform.GetLabelForProcess(w.ProcessName) is not null)
                : null;

            if (minimizedLauncher is not null)
            {
                return new WindowDecision(WindowDecisionKind.WakeMinimizedLauncher, minimizedLauncher, ctx.ActivePlatform.DisplayName);
            }

            // A tray wake needs the unfiltered launcher list to be empty, and the resulting
            // decision carries no window.
            if (ctx.LauncherWindows.Count == 0 && !string.IsNullOrEmpty(ctx.ActivePlatform.TrayWakeUri))
            {
                return new WindowDecision(WindowDecisionKind.WakeTrayLauncher, null, ctx.ActivePlatform.DisplayName);
            }
        }

        return null;
    }

    private static bool HasActivePresentedDialog(WindowEvaluationContext ctx)
    {
        if (ctx.History.PresentedDialogs.Count == 0)
        {
            return false;
        }

        // True while any dialog that was already presented is still among this pass's large
        // windows.
        return ctx.LargeWindows.Any(w => ctx.History.PresentedDialogs.Contains(w.Handle));
    }
}
