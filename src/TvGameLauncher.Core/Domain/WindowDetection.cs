using System.Text.RegularExpressions;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Platforms;
using TvGameLauncher.Core.Policies;

namespace TvGameLauncher.Core.Domain;

/// <summary>
/// Immutable value object representing a visible window, with predicates and
/// scoring methods that encapsulate our window-detection policy.
/// Created once per window per tick from the platform snapshot, then passed
/// down through detectors and title resolution without repeated capability probing.
/// </summary>
public sealed partial record Window(
    long Handle,
    int Pid,
    string ProcessName,
    string Title,
    int Width,
    int Height,
    bool IsMinimized,
    bool IsCloaked = false,
    byte? LayeredAlpha = null,
    long ExStyle = 0,
    bool? HasCaption = null,
    bool? IsFixedSizeDialog = null,
    bool? IsCaptureProtected = null,
    bool? IsOnPrimaryMonitor = null,
    bool? IsFullscreenOnAnyMonitor = null)
{
    // ── Conversion ────────────────────────────────────────────────────────────

    /// <summary>Wraps an existing platform window record.</summary>
    public static Window From(VisibleWindowInfo info) =>
        new(info.Handle, info.Pid, info.ProcessName, info.Title,
            info.Width, info.Height, info.IsMinimized, info.IsCloaked,
            info.LayeredAlpha, info.ExStyle,
            info.HasCaption, info.IsFixedSizeDialog,
            info.IsCaptureProtected, info.IsOnPrimaryMonitor,
            info.IsFullscreenOnAnyMonitor);

    /// <summary>Returns the underlying platform window record.</summary>
    public VisibleWindowInfo ToVisibleWindowInfo() =>
        new(Handle, Pid, ProcessName, Title, Width, Height, IsMinimized, IsCloaked,
            LayeredAlpha, ExStyle, HasCaption, IsFixedSizeDialog,
            IsCaptureProtected, IsOnPrimaryMonitor, IsFullscreenOnAnyMonitor);

    // ── Predicates ────────────────────────────────────────────────────────────

    /// <summary>True if the window is not minimized, cloaked, or fully transparent.</summary>
    public bool IsActuallyVisible =>
        !IsMinimized && !IsCloaked && LayeredAlpha is null or > 0;

    /// <summary>
    /// True if the window is not a Steam Big Picture window and its process is not
    /// an ignored one.  When <paramref name="launchedProcessName"/> is supplied,
    /// only the process that was actually launched is accepted.
    /// </summary>
    public bool IsGameCandidate(string? launchedProcessName)
    {
        // A Big Picture window is rejected even when it belongs to the launched process.
        if (SteamBigPicturePolicy.IsSteamBigPictureTitle(Title))
            return false;

        // Once a launched process name is known, the ignore list is bypassed and only an exact,
        // case-insensitive name match counts.
        if (!string.IsNullOrWhiteSpace(launchedProcessName))
            return string.Equals(ProcessName, launchedProcessName, StringComparison.OrdinalIgnoreCase);

        // With no launched process known, any process not on the ignore list qualifies.
        return !ProcessFilterPolicy.IsIgnoredGameWindowProcess(ProcessName);
    }

    /// <summary>True if this window meets fullscreen game criteria.</summary>
    public bool IsFullscreenGame(
        IReadOnlySet<long> baselineHandles,
        string? launchedProcessName,
        int minWidth = 0,
        int minHeight = 0,
        Func<long, bool>? hasCaptionFallback = null) =>
        IsActuallyVisible
        && !baselineHandles.Contains(Handle)
        && Width >= minWidth && Height >= minHeight
        && !(HasCaption ?? hasCaptionFallback?.Invoke(Handle) ?? false)
        && IsGameCandidate(launchedProcessName);

    /// <summary>
    /// True if this window is a fullscreen game occupying a monitor other than the primary.
    /// </summary>
    public bool IsFullscreenOnOtherMonitor(
        IReadOnlySet<long> baselineHandles,
        string? launchedProcessName,
        Func<long, bool>? isOnPrimaryFallback = null,
        Func<long, bool>? isFullscreenAnyFallback = null) =>
        IsActuallyVisible
        && !baselineHandles.Contains(Handle)
        && Width >= 640 && Height >= 480
        && IsGameCandidate(launchedProcessName)
        && !(IsOnPrimaryMonitor ?? isOnPrimaryFallback?.Invoke(Handle) ?? true)
        && (IsFullscreenOnAnyMonitor ?? isFullscreenAnyFallback?.Invoke(Handle) ?? false);

    /// <summary>True if this is an anti-cheat splash screen (e.g. EAC CrosshairX).</summary>
    public bool IsSplashScreen(IReadOnlySet<long> baselineHandles, string? launchedProcessName) =>
        IsActuallyVisible
        && !baselineHandles.Contains(Handle)
        && !IsGameCandidate(launchedProcessName)
        && ProcessFilterPolicy.IsAntiCheatProcess(ProcessName);

    /// <summary>True if this window looks like a configurator or setup dialog.</summary>
    public bool IsInteractiveDialog(bool? isFixedSizeDialogOverride = null) =>
        IsActuallyVisible && (
            (isFixedSizeDialogOverride ?? IsFixedSizeDialog).GetValueOrDefault()
            || (!string.IsNullOrWhiteSpace(ProcessName) && ConfiguratorProcessRegex().IsMatch(ProcessName))
            || (!string.IsNullOrWhiteSpace(Title) && Width >= 300 && Height >= 300 && Height > Width));

    /// <summary>True if this window is a candidate for windowed-game promotion.</summary>
    public bool IsWindowedPromotionCandidate(
        IReadOnlySet<long> baselineHandles,
        IReadOnlySet<long> alreadyPromoted,
        string? launchedProcessName,
        bool? isFixedSizeDialogOverride = null) =>
        IsActuallyVisible
        && !baselineHandles.Contains(Handle)
        && !alreadyPromoted.Contains(Handle)
        && Width >= 640 && Height >= 480
        && !string.IsNullOrWhiteSpace(Title)
        && !IsInteractiveDialog(isFixedSizeDialogOverride)
        && IsGameCandidate(launchedProcessName);

    /// <summary>True when the window is an OAuth/SSO browser for a known platform client.</summary>
    public bool IsOAuthBrowser(
        IReadOnlySet<long> handledHandles,
        IReadOnlyDictionary<long, string>? baselineOAuthTitles = null) =>
        OAuthBrowserPolicy.IsOAuthCandidate(ProcessName, Title, Handle, handledHandles, baselineOAuthTitles);

    // ── Scoring ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Scores this window as a platform-launcher candidate (higher = preferred).
    /// Returns -1 if the window is not a recognised launcher for any registered platform.
    /// Sets <paramref name="label"/> to the platform's display label for logging.
    /// </summary>
    public int ScoreAsLauncher(
        IReadOnlySet<long> baselineHandles,
        IReadOnlyDictionary<long, WindowSize> centeredSizes,
        IGamePlatform? activePlatform,
        PlatformRegistry registry,
        out string? label)
    {
        // Label is reset first, so every -1 path before the registry lookup leaves it null. Later
        // -1 paths can still leave it set.
        label = null;
        if (!IsActuallyVisible)
            return -1;

        var platform = registry.FindByProcessName(ProcessName);
        if (platform is null)
            return -1;

        label = platform.GetLabelForProcess(ProcessName);
        if (label is null)
            return -1;

        var info = ToVisibleWindowInfo();
        bool isNew = !baselineHandles.Contains(Handle);

        if (!platform.CanPresentLauncherWindow(info, isNew))
            return -1;

        // With Steam active, only windows that appeared after the baseline can score, so
        // pre-existing Steam windows are excluded.
        if (activePlatform is SteamPlatform && !isNew)
            return -1;

        int score = 0;
        // A window whose size differs from its recorded centered size by more than 20 px on either
        // axis still gets partial credit. Example: 1280x720 against a centered 1000x700 differs by
        // 280 on width, so it adds 500.
        bool hasCenteredSize = centeredSizes.TryGetValue(Handle, out var centered);
        bool resizedSinceCentered = hasCenteredSize
            && (Math.Abs(Width - centered.Width) > 20 || Math.Abs(Height - centered.Height) > 20);

        // Windows with no centered size recorded rank highest: 1000 plus 200 when new, a total of
        // 1200.
        if (!hasCenteredSize)
            score += 1000;
        else if (resizedSinceCentered)
            score += 500;

        // New windows outrank baseline ones by 100 within the same size tier, so scores are only
        // 1200, 1100, 700, 600, 200 or 100.
        score += isNew ? 200 : 100;
        return score;
    }

    /// <summary>Returns a diagnostic string fragment describing key window flags.</summary>
    public string FormatDiagnosticFlags() =>
        $", exStyle=0x{ExStyle:X}, cloaked={IsCloaked}, iconic={IsMinimized}" +
        $", alpha={(LayeredAlpha.HasValue ? LayeredAlpha.Value.ToString() : "n/a")}";

    /// <summary>
    /// Matched as a substring anywhere in the process name, so "mygameconfig" or "UnityCrashSetup"
    /// also count as configurators.
    /// </summary>
    [GeneratedRegex("(launcher|prelauncher|config|setup|updater|patcher)", RegexOptions.IgnoreCase)]
    private static partial Regex ConfiguratorProcessRegex();
}
