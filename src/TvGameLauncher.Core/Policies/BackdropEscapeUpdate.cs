namespace TvGameLauncher.Core.Policies;

/// <summary>
/// Per-call observation produced by <see cref="BackdropEscapeHatchController.Update"/>.
///
/// <para>
/// The mouse deltas (<see cref="MouseDeltaX"/> and
/// <see cref="MouseDeltaY"/>) are carried on every frame
/// regardless of state.
/// </para>
/// </summary>
public readonly record struct BackdropEscapeUpdate(
    BackdropEscapeState State,
    bool StateChanged,
    bool EnteredDesktopEscape,
    bool ExitedDesktopEscape,
    bool CancelLaunchRequested,
    bool ToggleOskRequested,
    float CancelHoldProgress,
    bool CancelProgressChanged,
    int MouseDeltaX,
    int MouseDeltaY,
    bool LeftMouseDown,
    bool LeftMouseUp,
    bool RightMouseDown,
    bool RightMouseUp,
    // RevealOAuthRequested: caller reveals the OAuth code placard.
    // OAuthModalMoveLeft/Right: move the selection in the confirm modal.
    // OAuthModalConfirmRequested: confirm pressed while the modal is open.
    // OAuthModalDismissRequested: dismiss pressed while the modal is open.
    bool RevealOAuthRequested = false,
    bool OAuthModalMoveLeft = false,
    bool OAuthModalMoveRight = false,
    bool OAuthModalConfirmRequested = false,
    bool OAuthModalDismissRequested = false);
