/*
 * Runs a per-tick state machine over gamepad snapshots for an escape overlay. A hint appears after
 * a reveal delay or on fresh pad activity. From the hint, Y toggles a desktop mode, and holding B
 * fills a cancel ring until a one-shot cancel fires. Each Update call diffs buttons against the
 * previous call to find presses and releases, and returns a BackdropEscapeUpdate whose event flags
 * cover only that tick. In desktop mode the sticks move a relative mouse and A/B act as left/right
 * mouse buttons. Their held state carries across calls until release, Y, a disconnect or
 * ReleaseHeldMouseButtons clears it.
 */
using System;

namespace TvGameLauncher.Core.Policies;

public sealed class BackdropEscapeHatchController
{
    /// <summary>
    /// Stick magnitude at or below this gives no mouse motion; above it the range is rescaled to
    /// 0..1 before the quadratic speed curve.
    /// </summary>
    private const float MouseDeadzone = 0.18f;
    /// <summary>
    /// Cursor speed in pixels per second at full stick deflection.
    /// </summary>
    private const float MaxMousePixelsPerSec = 1150f;

    private readonly DateTime _openedAtUtc;
    private readonly TimeSpan _revealDelay;
    private readonly TimeSpan _cancelHoldDuration;

    /// <summary>
    /// False until the first Update, which seeds _prevButtons so buttons already down when the
    /// overlay opens are not treated as presses.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Set when the pad already shows activity on the first tick. While set, activity cannot reveal
    /// the hint and the OAuth modal ignores input, until one tick shows no activity.
    /// </summary>
    private bool _waitingForInitialIdle;
    /// <summary>
    /// Blocks the B-hold cancel until B is seen released, so a B that was already down when
    /// entering the hint, leaving desktop mode or backing out of the modal cannot start the ring.
    /// </summary>
    private bool _requireBReleaseBeforeCancel;
    private GamepadButtons _prevButtons;
    private DateTime _lastTickUtc;
    /// <summary>
    /// Null whenever B is not currently being held toward cancel.
    /// </summary>
    private DateTime? _bHoldStartUtc;
    /// <summary>
    /// Latched once cancel fires and never cleared, so the cancel event is emitted at most once per
    /// controller and the ring then stays full.
    /// </summary>
    private bool _cancelFired;

    private bool _leftMouseHeld;
    private bool _rightMouseHeld;
    /// <summary>
    /// Sub-pixel cursor movement carried between ticks, so slow stick speeds still add up to whole
    /// pixels.
    /// </summary>
    private float _mouseFracX;
    private float _mouseFracY;

    // Last stick X direction, used for edge detection and hysteresis.
    private int _prevStickXDir;

    public BackdropEscapeState State { get; private set; }

    /// <summary>
    /// Fill of the B-hold cancel ring, from 0 to 1.
    /// </summary>
    public float CancelHoldProgress { get; private set; }

    /// <summary>
    /// Defaults are 8 s before the hint shows on its own and 900 ms of B hold to cancel.
    /// </summary>
    public BackdropEscapeHatchController(
        DateTime openedAtUtc,
        TimeSpan? revealDelay = null,
        TimeSpan? cancelHoldDuration = null)
    {
        _openedAtUtc = openedAtUtc;
        _lastTickUtc = openedAtUtc;
        _revealDelay = revealDelay ?? TimeSpan.FromSeconds(8);
        _cancelHoldDuration = cancelHoldDuration ?? TimeSpan.FromMilliseconds(900);
    }

    public BackdropEscapeUpdate Update(DateTime nowUtc, GamepadSnapshot pad, bool oauthPromptVisible = false, bool oauthModalVisible = false)
    {
        // Seconds since the previous call, clamped to 0..0.1 so a clock going backwards gives no
        // motion and a long stall moves like a short tick, e.g. a 2 s gap moves the cursor as if
        // 100 ms passed.
        var dt = Math.Clamp((nowUtc - _lastTickUtc).TotalSeconds, 0.0, 0.1);
        _lastTickUtc = nowUtc;

        // A disconnected pad reads as no buttons, so anything held shows up as released in the
        // next diff.
        var buttons = pad.Connected ? pad.Buttons : GamepadButtons.None;

        // Stick X direction with hysteresis: enter at 55%, hold while at least 35%.
        var stickXDir = 0;
        // Example: X at 0.6 gives 1; a following 0.4 keeps 1 because the previous tick was 1; 0.3
        // drops to 0; another 0.4 stays 0 until 0.55 is reached again.
        if (pad.Connected)
        {
            if (pad.LeftStickX <= -0.55f)
            {
                stickXDir = -1;
            }
            else if (pad.LeftStickX >= 0.55f)
            {
                stickXDir = 1;
            }
            else if (_prevStickXDir != 0 && MathF.Abs(pad.LeftStickX) >= 0.35f)
            {
                stickXDir = _prevStickXDir;
            }
        }

        // The previous direction is kept so modal left/right fire only on the tick the stick
        // enters a direction, not while it stays there.
        var prevStickXDir = _prevStickXDir;
        _prevStickXDir = stickXDir;

        if (!_initialized)
        {
            _initialized = true;
            _waitingForInitialIdle = pad.HasAnyActivity(0.35f, 40);
            _prevButtons = buttons;
        }
        else if (_waitingForInitialIdle && !pad.HasAnyActivity(0.35f, 40))
        {
            _waitingForInitialIdle = false;
        }

        // Bits that went down or up since the previous call.
        var pressed = buttons & ~_prevButtons;
        var released = _prevButtons & ~buttons;
        _prevButtons = buttons;

        // Taken before the state machine runs so the result can report whether the state or the
        // ring moved.
        var previous = State;
        var previousProgress = CancelHoldProgress;
        var openDesktop = false;
        var closeDesktop = false;
        var fireCancel = false;
        var leftDown = false;
        var leftUp = false;
        var rightDown = false;
        var rightUp = false;
        var mouseDx = 0;
        var mouseDy = 0;
        var left = false;
        var right = false;
        var oauthModalConfirm = false;
        var oauthModalBack = false;
        var prepareLocalLogin = false;
        var revealOAuth = false;

        // While the OAuth modal is open it owns left/right navigation, A and B.
        if (oauthPromptVisible && State <= BackdropEscapeState.HintVisible && pressed.HasFlag(GamepadButtons.X))
        {
            // X reveals OAuth only while the state is at or below HintVisible in enum order, so
            // not in desktop mode.
            revealOAuth = true;
        }

        if (oauthModalVisible && !_waitingForInitialIdle && State <= BackdropEscapeState.HintVisible)
        {
            if (pressed.HasFlag(GamepadButtons.DpadLeft) || (stickXDir == -1 && prevStickXDir != -1))
            {
                left = true;
            }

            if (pressed.HasFlag(GamepadButtons.DpadRight) || (stickXDir == 1 && prevStickXDir != 1))
            {
                right = true;
            }

            if (pressed.HasFlag(GamepadButtons.A))
            {
                oauthModalConfirm = true;
            }

            if (pressed.HasFlag(GamepadButtons.B))
            {
                oauthModalBack = true;
                // The B that backs out of the modal also arms the release guard, so the same press
                // cannot go on to start the cancel ring.
                _requireBReleaseBeforeCancel = true;
            }
        }

        switch (State)
        {
            case BackdropEscapeState.Clean:
                var previewIdle = nowUtc - _openedAtUtc >= _revealDelay;
                var activityReveal = !_waitingForInitialIdle && pad.HasAnyActivity(0.35f, 40);
                if (previewIdle || activityReveal)
                {
                    State = BackdropEscapeState.HintVisible;
                    // If B is already down as the hint appears, it must be released before it
                    // counts toward cancel.
                    _requireBReleaseBeforeCancel = buttons.HasFlag(GamepadButtons.B);
                }

                break;

            case BackdropEscapeState.HintVisible:
                if (_requireBReleaseBeforeCancel && !buttons.HasFlag(GamepadButtons.B))
                {
                    _requireBReleaseBeforeCancel = false;
                }

                // Y is checked before the cancel branches, so it opens desktop mode even mid-hold
                // or after cancel has fired; entering resets the ring and the mouse remainders.
                if (pressed.HasFlag(GamepadButtons.Y))
                {
                    State = BackdropEscapeState.DesktopEscape;
                    openDesktop = true;
                    _bHoldStartUtc = null;
                    CancelHoldProgress = 0f;
                    _mouseFracX = 0f;
                    _mouseFracY = 0f;
                }
                else if (_cancelFired)
                {
                    CancelHoldProgress = 1f;
                }
                else if (buttons.HasFlag(GamepadButtons.B) && !_requireBReleaseBeforeCancel && !oauthModalVisible)
                {
                    // The start is stamped on the first held tick and reused after. With 900 ms, a
                    // 450 ms hold gives 0.5 and a 900 ms hold gives 1, which fires cancel. The
                    // target is at least 1 ms, so a zero duration cannot divide by zero.
                    var start = _bHoldStartUtc ?? (_bHoldStartUtc = nowUtc).Value;
                    var heldMs = (nowUtc - start).TotalMilliseconds;
                    var targetMs = Math.Max(1, _cancelHoldDuration.TotalMilliseconds);
                    CancelHoldProgress = (float)Math.Clamp(heldMs / targetMs, 0d, 1d);
                    if (CancelHoldProgress >= 1f)
                    {
                        _cancelFired = true;
                        fireCancel = true;
                    }
                }
                else
                {
                    // Releasing B, or an open modal, resets the hold so the next hold starts from
                    // zero.
                    _bHoldStartUtc = null;
                    CancelHoldProgress = 0f;
                }

                break;

            case BackdropEscapeState.DesktopEscape:
                // On disconnect any held mouse buttons get up events so nothing stays pressed. The
                // state stays in desktop mode.
                if (!pad.Connected)
                {
                    if (_leftMouseHeld)
                    {
                        _leftMouseHeld = false;
                        leftUp = true;
                    }

                    if (_rightMouseHeld)
                    {
                        _rightMouseHeld = false;
                        rightUp = true;
                    }

                    _mouseFracX = 0f;
                    _mouseFracY = 0f;
                    break;
                }

                if (pressed.HasFlag(GamepadButtons.Y))
                {
                    State = BackdropEscapeState.HintVisible;
                    closeDesktop = true;
                    // Back in the hint, a B still held as right mouse must be released before it
                    // can drive cancel.
                    _requireBReleaseBeforeCancel = buttons.HasFlag(GamepadButtons.B);

                    if (_leftMouseHeld)
                    {
                        _leftMouseHeld = false;
                        leftUp = true;
                    }

                    if (_rightMouseHeld)
                    {
                        _rightMouseHeld = false;
                        rightUp = true;
                    }

                    _mouseFracX = 0f;
                    _mouseFracY = 0f;
                    break;
                }

                if (pressed.HasFlag(GamepadButtons.X))
                {
                    prepareLocalLogin = true;
                }

                // The held flags pair each down with exactly one later up, whether it comes from a
                // release, Y or a disconnect.
                if (pressed.HasFlag(GamepadButtons.A) && !_leftMouseHeld)
                {
                    _leftMouseHeld = true;
                    leftDown = true;
                }
                else if (released.HasFlag(GamepadButtons.A) && _leftMouseHeld)
                {
                    _leftMouseHeld = false;
                    leftUp = true;
                }

                if (pressed.HasFlag(GamepadButtons.B) && !_rightMouseHeld)
                {
                    _rightMouseHeld = true;
                    rightDown = true;
                }
                else if (released.HasFlag(GamepadButtons.B) && _rightMouseHeld)
                {
                    _rightMouseHeld = false;
                    rightUp = true;
                }

                if (pad.Connected && dt > 0)
                {
                    var (mx, my) = PickDominantStick(pad);
                    // Example: magnitude 0.59 gives (0.59-0.18)/0.82 = 0.5, squared 0.25, so 287.5
                    // px/s; a 16 ms tick adds 4.6 px along the stick direction.
                    var mag = MathF.Sqrt(mx * mx + my * my);
                    if (mag > MouseDeadzone)
                    {
                        var scaled = (mag - MouseDeadzone) / (1f - MouseDeadzone);
                        scaled = Math.Clamp(scaled, 0f, 1f);
                        var speed = scaled * scaled * MaxMousePixelsPerSec * (float)dt;
                        var nx = mx / mag;
                        var ny = my / mag;
                        _mouseFracX += nx * speed;
                        // Y is inverted between the stick axis and the screen axis.
                        _mouseFracY += -ny * speed;
                        // Whole pixels are emitted and the fraction kept. Truncation rounds toward
                        // zero, so negatives behave the same way: -2.7 emits -2 and keeps -0.7.
                        mouseDx = (int)MathF.Truncate(_mouseFracX);
                        mouseDy = (int)MathF.Truncate(_mouseFracY);
                        _mouseFracX -= mouseDx;
                        _mouseFracY -= mouseDy;
                    }
                    else
                    {
                        // Inside the deadzone leftovers are dropped, so a released stick cannot
                        // nudge the cursor later.
                        _mouseFracX = 0f;
                        _mouseFracY = 0f;
                    }
                }

                break;
        }

        var changed = State != previous;
        // Repaint when the cancel ring progress moves by 1.5%,
        // or hits/leaves the saturation point at 100%/0%.
        var progressChanged = MathF.Abs(CancelHoldProgress - previousProgress) >= 0.015f ||
                              (CancelHoldProgress == 0f && previousProgress != 0f) ||
                              (CancelHoldProgress >= 1f && previousProgress < 1f);

        // Event flags such as openDesktop, fireCancel and leftDown are true only on the call where
        // the event happened.
        return new BackdropEscapeUpdate(
            State,
            changed,
            openDesktop,
            closeDesktop,
            fireCancel,
            prepareLocalLogin,
            CancelHoldProgress,
            progressChanged,
            mouseDx,
            mouseDy,
            leftDown,
            leftUp,
            rightDown,
            rightUp,
            revealOAuth,
            left,
            right,
            oauthModalConfirm,
            oauthModalBack);
    }

    /// <summary>
    /// Clears the held flags without emitting events and reports which were held, so the caller can
    /// send the matching button-ups itself. Update will not emit up events for them afterwards.
    /// </summary>
    public (bool Left, bool Right) ReleaseHeldMouseButtons()
    {
        var wasLeft = _leftMouseHeld;
        var wasRight = _rightMouseHeld;
        _leftMouseHeld = false;
        _rightMouseHeld = false;
        return (wasLeft, wasRight);
    }

    /// <summary>
    /// Uses whichever stick is deflected further, comparing squared lengths; ties go to the left
    /// stick.
    /// </summary>
    private static (float X, float Y) PickDominantStick(GamepadSnapshot pad)
    {
        var lm = pad.LeftStickX * pad.LeftStickX + pad.LeftStickY * pad.LeftStickY;
        var rm = pad.RightStickX * pad.RightStickX + pad.RightStickY * pad.RightStickY;
        return lm >= rm ? (pad.LeftStickX, pad.LeftStickY) : (pad.RightStickX, pad.RightStickY);
    }
}
