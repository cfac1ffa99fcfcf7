/*
 * A static facade over the Window domain wrapper, used while watching for a launched game. Each
 * Find method scans a window list and returns the first window its Window predicate accepts, so
 * list order decides which wins. Baseline handle sets let the predicates tell earlier windows
 * apart. The class also picks the highest-scoring launcher window, hands OAuth browser detection
 * to OAuthBrowserPolicy, and finds a game's processes by install directory, falling back to its
 * name.
 */
using TvGameLauncher.Core.Domain;
using TvGameLauncher.Core.Library.Artwork;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Platforms;

namespace TvGameLauncher.Core.Policies;

public static partial class WindowClassifier
{
    public static bool IsGameCandidate(VisibleWindowInfo window, string? launchedProcessName) =>
        Window.From(window).IsGameCandidate(launchedProcessName);

    public static VisibleWindowInfo? FindFullscreenGameWindow(
        IEnumerable<VisibleWindowInfo> largeWindows,
        IReadOnlySet<long> baselineHandles,
        Func<long, bool> hasCaption,
        string? launchedProcessName)
    {
        foreach (var w in largeWindows)
        {
            if (Window.From(w).IsFullscreenGame(baselineHandles, launchedProcessName, hasCaptionFallback: hasCaption))
            {
                return w;
            }
        }

        return null;
    }

    public static VisibleWindowInfo? FindEarlyGameWindow(
        IEnumerable<VisibleWindowInfo> smallWindows,
        IReadOnlySet<long> baselineHandles,
        string? launchedProcessName)
    {
        foreach (var w in smallWindows)
        {
            // Baseline windows are filtered out here before the game-candidate check, instead of
            // being passed into the predicate.
            if (!baselineHandles.Contains(w.Handle) && Window.From(w).IsGameCandidate(launchedProcessName))
            {
                return w;
            }
        }

        return null;
    }

    public static VisibleWindowInfo? FindLoadingSplashWindow(
        IEnumerable<VisibleWindowInfo> visibleWindows,
        IReadOnlySet<long> baselineHandles,
        string? launchedProcessName)
    {
        foreach (var w in visibleWindows)
        {
            if (Window.From(w).IsSplashScreen(baselineHandles, launchedProcessName))
            {
                return w;
            }
        }

        return null;
    }

    public static VisibleWindowInfo? FindFullscreenGameWindowOnOtherMonitor(
        IEnumerable<VisibleWindowInfo> visibleWindows,
        IReadOnlySet<long> baselineHandles,
        Func<long, bool> isFullscreenOnAnyMonitor,
        Func<long, bool> isOnPrimaryMonitor,
        string? launchedProcessName)
    {
        foreach (var w in visibleWindows)
        {
            if (Window.From(w).IsFullscreenOnOtherMonitor(
                    baselineHandles,
                    launchedProcessName,
                    isOnPrimaryFallback: isOnPrimaryMonitor,
                    isFullscreenAnyFallback: isFullscreenOnAnyMonitor))
            {
                return w;
            }
        }

        return null;
    }

    public static bool IsInteractiveDialogOrConfigurator(
        VisibleWindowInfo window,
        bool? isFixedSizeDialog = null) =>
        Window.From(window).IsInteractiveDialog(isFixedSizeDialog);

    public static bool IsWindowedPromotionCandidate(
        VisibleWindowInfo window,
        IReadOnlySet<long> baselineHandles,
        IReadOnlySet<long> alreadyPromoted,
        string? launchedProcessName,
        bool? isFixedSizeDialog = null) =>
        Window.From(window).IsWindowedPromotionCandidate(
            baselineHandles,
            alreadyPromoted,
            launchedProcessName,
            isFixedSizeDialog);

    /// <summary>
    /// Keeps the highest score, and a tie keeps the earlier window because the comparison is
    /// strict. A window whose reason comes back null is skipped whatever its score. Since bestScore
    /// starts at -1, a score of 0 can win but negative scores never do.
    /// </summary>
    public static LauncherWindowMatch? SelectBestLauncherWindow(
        IEnumerable<VisibleWindowInfo> launcherWindows,
        IReadOnlySet<long> baselineHandles,
        IReadOnlyDictionary<long, WindowSize> centeredSizes,
        IGamePlatform? activePlatform = null,
        PlatformRegistry? registry = null)
    {
        var reg = registry ?? PlatformRegistry.Default;
        VisibleWindowInfo? best = null;
        var bestReason = "";
        var bestScore = -1;

        foreach (var w in launcherWindows)
        {
            var score = Window.From(w).ScoreAsLauncher(
                baselineHandles, centeredSizes, activePlatform, reg, out var reason);
            if (score > bestScore && reason != null)
            {
                bestScore = score;
                best = w;
                bestReason = reason;
            }
        }

        if (best == null)
        {
            return null;
        }

        // The match counts as new when no centered size is recorded for the handle, or when either
        // side differs by more than 20 pixels. Centered 1280x720 against current 1290x725 is not
        // new; 1310x720 is new, because 30 is greater than 20.
        var isNew = !centeredSizes.TryGetValue(best.Handle, out var centered) ||
                    Math.Abs(best.Width - centered.Width) > 20 ||
                    Math.Abs(best.Height - centered.Height) > 20;

        return new LauncherWindowMatch(best, bestReason, isNew);
    }

    public static VisibleWindowInfo? FindOAuthBrowserWindow(
        IEnumerable<VisibleWindowInfo> browserWindows,
        IReadOnlySet<long> handledHandles,
        IReadOnlyDictionary<long, string>? baselineOAuthTitles = null) =>
        OAuthBrowserPolicy.FindOAuthBrowserWindow(browserWindows, handledHandles, baselineOAuthTitles);

    /// <summary>
    /// Two passes. The first matches processes whose executable lies inside installDir. The
    /// name-based pass runs only if the first found nothing. Processes flagged by
    /// ProcessFilterPolicy are skipped in both.
    /// </summary>
    public static IReadOnlyList<ProcessSummary> FindGameProcesses(
        IEnumerable<ProcessSummary> allProcesses,
        string? installDir,
        string? gameName)
    {
        var matches = new List<ProcessSummary>();
        // Materialised once, so a lazy sequence is not enumerated again by the second pass.
        var allList = allProcesses as IReadOnlyList<ProcessSummary> ?? allProcesses.ToList();

        if (!string.IsNullOrWhiteSpace(installDir))
        {
            // Whitespace and trailing separators are trimmed first. Paths shorter than 4
            // characters are ignored, so a drive root such as "C:\" trims to "C:" and matches
            // nothing.
            var trimmed = installDir.Trim().TrimEnd('\\', '/');
            if (trimmed.Length >= 4)
            {
                // The trailing backslash restricts matches to files inside the folder.
                // "D:\Games\Foo" does not match "D:\Games\FooBar\x.exe".
                var prefix = trimmed + "\\";
                foreach (var p in allList)
                {
                    if (ProcessFilterPolicy.IsSkipCloseOrTrackProcess(p.ProcessName))
                    {
                        continue;
                    }

                    if (string.IsNullOrEmpty(p.ExecutablePath))
                    {
                        continue;
                    }

                    if (p.ExecutablePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        matches.Add(p);
                    }
                }
            }
        }

        // The trimmed name must have at least 3 characters before any name matching is tried.
        if (matches.Count == 0 && !string.IsNullOrWhiteSpace(gameName) && gameName.Trim().Length >= 3)
        {
            var gameNameTrim = gameName.Trim();
            var normalizedGameName = ArtworkTitleMatcher.NormalizeTitle(gameNameTrim);

            foreach (var p in allList)
            {
                if (ProcessFilterPolicy.IsSkipCloseOrTrackProcess(p.ProcessName))
                {
                    continue;
                }

                var procExact = string.Equals(p.ProcessName, gameNameTrim, StringComparison.OrdinalIgnoreCase);
                var titleExact = string.Equals(p.MainWindowTitle, gameNameTrim, StringComparison.OrdinalIgnoreCase);
                // A process qualifies by exact process name, exact window title, or normalized
                // title equality. The normalized form must itself be at least 3 characters long.
                var normMatch = normalizedGameName.Length >= 3 &&
                                !string.IsNullOrEmpty(p.MainWindowTitle) &&
                                string.Equals(
                                    ArtworkTitleMatcher.NormalizeTitle(p.MainWindowTitle),
                                    normalizedGameName,
                                    StringComparison.OrdinalIgnoreCase);

                if (procExact || titleExact || normMatch)
                {
                    matches.Add(p);
                }
            }
        }

        if (matches.Count > 1)
        {
            // Processes with a main window sort before those whose handle is 0, and ties go by
            // ascending Pid. Pids 900 (no window), 500 and 700 therefore end up as 500, 700, 900.
            matches.Sort((a, b) =>
            {
                var aNoWnd = a.MainWindowHandle == 0 ? 1 : 0;
                var bNoWnd = b.MainWindowHandle == 0 ? 1 : 0;
                var cmp = aNoWnd.CompareTo(bNoWnd);
                return cmp != 0 ? cmp : a.Pid.CompareTo(b.Pid);
            });
        }

        return matches;
    }
}
