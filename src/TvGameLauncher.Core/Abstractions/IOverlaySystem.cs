namespace TvGameLauncher.Core.Abstractions;

/// <summary>What the launcher backdrop is covering for.</summary>
public enum BackdropMode
{
    Loading,
    ExternalLauncher,
    SessionBackground,
}

/// <summary>The TV-facing overlay windows: backdrop, banner, stream-overlay guard, OAuth prompt and the stop hotkey.</summary>
public interface IOverlaySystem
{
    event EventHandler StopHotkeyPressed;
    event EventHandler BackdropCancelRequested;
    event EventHandler RevealOAuthBrowserRequested;

    /// <summary>Returns the backdrop window handle.</summary>
    long ShowLauncherBackdrop(string gameId, string gameName, string? backdropUrl, string label, BackdropMode mode);
    void HideLauncherBackdrop();
    void TransitionBackdropToPassive();
    void ShowTvBanner(string text);
    void HideTvBanner();
    void ShowStreamOverlayGuard(bool bigPicturePending, Action? onOpenSteamSettings, Action? onSwitchShortcut, Action? onDismissHint);
    void HideStreamOverlayGuard();
    void SetOAuthBrowserPrompt(string? browserName);
}
