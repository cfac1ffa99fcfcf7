using TvGameLauncher.Core.Services;

namespace TvGameLauncher.Core.Policies;

/// <summary>
/// Gamepad bridge action mapping for the TV client. Two independent channels with disjoint
/// button domains, evaluated each poll tick:
/// <list type="bullet">
///   <item><description>TV UI channel — directional nav (left stick / D-pad with auto-repeat) plus the shared action set (confirm, back, tab, search, backspace, shift, start, home).</description></item>
///   <item><description>Stream-guide channel — overlay controls while a stream session is active: quick-tap Guide opens the Stream Guide, and while it is open A/B and directions navigate it.</description></item>
/// </list>
/// Stick directions are quantized onto the same direction actions as the D-pad so consumers see one consistent action shape.
/// </summary>
public sealed class GamepadBridgePolicy
{
    // Minimum stick deflection that resolves to a directional action.
    private const float StickThreshold = 0.55f;
    // XInput trigger pull magnitude (0..255) above which LT/RT count as "pressed". Matches XInput's standard trigger threshold.
    private const byte TriggerThreshold = 30;
    /// <summary>
    /// Delay before the first auto-repeat of a held direction; each new direction restarts this
    /// wait.
    /// </summary>
    private readonly TimeSpan _initialRepeatDelay;
    /// <summary>
    /// Gap between later repeats once the initial delay has passed.
    /// </summary>
    private readonly TimeSpan _repeatInterval;

    // Stream-guide channel state: Guide opens the overlay once.
    private bool _streamGuideHeld;
    /// <summary>
    /// Set once Guide is combined with another input or pointer movement during the same hold,
    /// which turns the release into a non-tap.
    /// </summary>
    private bool _streamGuideChordUsed;

    // Per-channel bookkeeping (steady nav / edges / repeat), one instance per channel.
    private readonly ChannelState _tvUi = new();
    /// <summary>
    /// Tracks only Guide edges; directions are resolved here but never emitted because this channel
    /// passes includeDirections false.
    /// </summary>
    private readonly ChannelState _streamGuide = new();
    /// <summary>
    /// Separate from the guide channel so closing the overlay re-baselines nav without disturbing
    /// Guide tap tracking.
    /// </summary>
    private readonly ChannelState _streamNav = new();

    public GamepadBridgePolicy(TimeSpan? initialRepeatDelay = null, TimeSpan? repeatInterval = null)
    {
        // With defaults, holding a direction emits it at 0 ms, 360 ms, 500 ms, 640 ms, and so on
        // while the poll keeps up.
        _initialRepeatDelay = initialRepeatDelay ?? TimeSpan.FromMilliseconds(360);
        _repeatInterval = repeatInterval ?? TimeSpan.FromMilliseconds(140);
    }

    /// <summary>
    /// TV UI channel: directional nav (with auto-repeat) plus the button-to-action table for A/B/Start/Back/X/Y, LB/RB,
    /// triggers and the press/release edges for held buttons. Returns the actions to emit this frame; empty
    /// when there is nothing to forward.
    /// </summary>
    public IReadOnlyList<string> Update(DateTime nowUtc, GamepadSnapshot pad, bool hasTvSubscribers) =>
        UpdateChannel(
            _tvUi,
            nowUtc,
            pad,
            active: hasTvSubscribers && pad.Connected,
            includeDirections: true,
            emitButtons: (rising, falling, risingLt, risingRt, newDirection, prevHeld, emit) =>
            {
                // Every check tests rising edges, so a button held across ticks emits its action
                // only once.
                if ((rising & GamepadButtons.A) != 0)
                {
                    emit("confirm");
                }
                if ((rising & GamepadButtons.B) != 0)
                {
                    emit("back");
                }
                if ((rising & GamepadButtons.X) != 0)
                {
                    emit("backspace");
                }
                if ((rising & GamepadButtons.Y) != 0)
                {
                    emit("search");
                }
                if ((rising & GamepadButtons.LeftShoulder) != 0)
                {
                    emit("tab_prev");
                }
                if ((rising & GamepadButtons.RightShoulder) != 0)
                {
                    emit("tab_next");
                }
                if (risingLt)
                {
                    emit("shift");
                }
                if (risingRt)
                {
                    emit("submit");
                }
                if ((rising & GamepadButtons.Start) != 0)
                {
                    emit("menu");
                }
                // Hold-state edges for A, B and Back: emit both the press and the release
                // so the shell can track how long they are held. Other actions are tap-only
                // and keep their one-shot semantics.
                if ((rising & GamepadButtons.A) != 0)
                {
                    // This fires on the same tick as "confirm", so an A press yields both actions
                    // in that order.
                    emit("confirm_down");
                }
                if ((falling & GamepadButtons.A) != 0)
                {
                    emit("confirm_up");
                }
                if ((rising & GamepadButtons.B) != 0)
                {
                    emit("back_down");
                }
                if ((falling & GamepadButtons.B) != 0)
                {
                    emit("back_up");
                }
                if ((rising & GamepadButtons.Back) != 0)
                {
                    emit("select_down");
                }
                if ((falling & GamepadButtons.Back) != 0)
                {
                    emit("select_up");
                }
                // Guide emits home_down on press unless it is already part of a chord,
                // and home_up on every release.
                if ((rising & GamepadButtons.Guide) != 0 && !HasGuideChordActivity(pad))
                {
                    // Suppressed when Guide goes down together with other input, but home_up still
                    // fires on release, so consumers can see an up without a down.
                    emit("home_down");
                }
                if ((falling & GamepadButtons.Guide) != 0)
                {
                    emit("home_up");
                }
                // Keep the shell's idle inactivity pill aligned after held inputs that do not emit directional/button actions.
                if (rising != GamepadButtons.None || (newDirection && prevHeld is null))
                {
                    // A fresh direction counts as activity only when nothing was held before;
                    // sliding from one direction to another does not re-emit it.
                    emit("any_button");
                }
            });

    /// <summary>
    /// Presentation overlay channel, used while a stream is active — two steady states from one poll: Guide
    /// tap (rising edge, releasing before any chord input or pointer movement) opens the Stream
    /// Guide once; while the overlay is open, A/B and directions navigate it.
    /// Both require stream subscribers, an active session and a connected controller.
    /// </summary>
    public IReadOnlyList<string> UpdateStreamOverlay(DateTime nowUtc, GamepadSnapshot pad, bool hasStreamSubscribers, bool isSessionActive, bool isOverlayOpen, bool pointerMoved = false)
    {
        bool guideActive = hasStreamSubscribers && isSessionActive && pad.Connected;
        // WasActive is still false either when the channel was inactive last tick or on the very
        // first activation, so the held Guide state is cleared in both cases.
        if (!guideActive || !_streamGuide.WasActive)
        {
            // Leaving the guide channel must drop the held state too. If a controller
            // reconnects while the stream is still active, a stale hold would swallow its first rising edge.
            _streamGuideHeld = false;
            _streamGuideChordUsed = false;
        }

        IReadOnlyList<string> guideActions = UpdateChannel(
            _streamGuide,
            nowUtc,
            pad,
            guideActive,
            includeDirections: false,
            emitButtons: (rising, falling, _, _, _, _, emit) =>
            {
                if ((rising & GamepadButtons.Guide) != 0)
                {
                    _streamGuideHeld = true;
                    // Guide held alongside other input, or with the pointer moving, on the press
                    // tick itself disqualifies the tap straight away.
                    _streamGuideChordUsed = pointerMoved || HasGuideChordActivity(pad);
                }
                else if (_streamGuideHeld && (pad.Buttons & GamepadButtons.Guide) != 0)
                {
                    // Any Guide chord or pointer movement is intentional input, not a tap to open the Stream Guide.
                    if (pointerMoved || HasGuideChordActivity(pad))
                    {
                        _streamGuideChordUsed = true;
                    }
                }
                if ((falling & GamepadButtons.Guide) != 0)
                {
                    // Only a clean press-then-release emits open_overlay. A release seen without a
                    // tracked press, such as one held before activation, emits nothing.
                    if (_streamGuideHeld && !_streamGuideChordUsed)
                    {
                        emit("open_overlay");
                    }
                    // Both flags clear on every Guide release, so the next press starts a new tap
                    // evaluation.
                    _streamGuideHeld = false;
                    _streamGuideChordUsed = false;
                }
            });

        // Nav channel keeps only the A/B + directional actions while the overlay is open.
        bool navActive = guideActive && isOverlayOpen;
        IReadOnlyList<string> navActions = UpdateChannel(
            _streamNav,
            nowUtc,
            pad,
            navActive,
            includeDirections: true,
            emitButtons: (rising, _, _, _, _, _, emit) =>
            {
                if ((rising & GamepadButtons.A) != 0)
                {
                    emit("confirm");
                }
                if ((rising & GamepadButtons.B) != 0)
                {
                    emit("back");
                }
            });

        // Reuses whichever list is non-empty to avoid allocating; guide actions always come before
        // nav actions when both exist.
        if (guideActions.Count == 0)
        {
            return navActions;
        }
        if (navActions.Count == 0)
        {
            return guideActions;
        }
        var merged = new List<string>(guideActions.Count + navActions.Count);
        merged.AddRange(guideActions);
        merged.AddRange(navActions);
        return merged;
    }

    /// <summary>
    /// True when Guide is being used as a held modifier/button-combo chord rather than as a simple
    /// Guide tap. Recognized controller input only: buttons, triggers, or stick deflection.
    /// </summary>
    private static bool HasGuideChordActivity(GamepadSnapshot pad) =>
        (pad.Buttons & ~GamepadButtons.Guide) != GamepadButtons.None ||
        pad.LeftTrigger > TriggerThreshold || pad.RightTrigger > TriggerThreshold ||
        Math.Abs(pad.LeftStickX) > 0.35f || Math.Abs(pad.LeftStickY) > 0.35f ||
        Math.Abs(pad.RightStickX) > 0.35f || Math.Abs(pad.RightStickY) > 0.35f;

    /// <summary>
    /// One channel's evaluation: rising-edge deltas, direction quantization plus initial/repeat edge for held
    /// directions, trigger-threshold edges. Inactive channels reset their baseline so the next activation
    /// re-baselines instead of firing its startup edges.
    /// </summary>
    private IReadOnlyList<string> UpdateChannel(
        ChannelState state,
        DateTime nowUtc,
        GamepadSnapshot pad,
        bool active,
        bool includeDirections,
        Action<GamepadButtons, GamepadButtons, bool, bool, bool, string?, Action<string>> emitButtons)
    {
        if (!active)
        {
            // Reset does not clear NextRepeatAtUtc; the activation branch below always rewrites it
            // before it is read.
            state.Reset(pad);
            return Array.Empty<string>();
        }

        if (!state.WasActive)
        {
            // Freshly active channel: snapshot the baseline and return early so held buttons / directions
            // at activation don't fire bogus edges.
            state.WasActive = true;
            // The first active tick only records state and emits nothing, so inputs already held
            // at activation never count as presses.
            state.PrevButtons = pad.Buttons;
            state.PrevLeftTrigger = pad.LeftTrigger > TriggerThreshold;
            state.PrevRightTrigger = pad.RightTrigger > TriggerThreshold;
            state.HeldDirection = includeDirections ? ResolveDirection(pad) : null;
            state.NextRepeatAtUtc = nowUtc + _initialRepeatDelay;
            return Array.Empty<string>();
        }

        List<string>? actions = null;
        // The list is allocated only on the first emit, so idle ticks return the shared empty
        // array.
        void Emit(string action) => (actions ??= new List<string>(2)).Add(action);

        // Directional hold/repeat state. Capture which direction was held going into this tick so the
        // emitButtons callback has a stable snapshot of the prior-tick direction.
        string? prevHeld = state.HeldDirection;
        string? direction = ResolveDirection(pad);
        bool newDirection = false;
        if (direction is null)
        {
            // Releasing the direction clears the hold, so pressing the same direction again counts
            // as new and restarts the initial delay.
            state.HeldDirection = null;
        }
        else if (!string.Equals(direction, state.HeldDirection, StringComparison.Ordinal))
        {
            state.HeldDirection = direction;
            state.NextRepeatAtUtc = nowUtc + _initialRepeatDelay;
            newDirection = true;
            if (includeDirections)
            {
                Emit(direction);
            }
        }
        else if (nowUtc >= state.NextRepeatAtUtc)
        {
            // Repeats are timed from this tick rather than from the scheduled time, so slow polls
            // stretch the interval instead of firing bursts to catch up.
            state.NextRepeatAtUtc = nowUtc + _repeatInterval;
            if (includeDirections)
            {
                Emit(direction);
            }
        }

        // Rising edges + falling edges. Per-channel action tables live in emitButtons.
        GamepadButtons rising = pad.Buttons & ~state.PrevButtons;
        GamepadButtons falling = state.PrevButtons & ~pad.Buttons;
        // Buttons are diffed against the last active tick; while inactive, Reset stores the
        // current buttons instead.
        state.PrevButtons = pad.Buttons;

        bool leftTriggerPressed = pad.LeftTrigger > TriggerThreshold;
        bool rightTriggerPressed = pad.RightTrigger > TriggerThreshold;
        bool risingLt = leftTriggerPressed && !state.PrevLeftTrigger;
        bool risingRt = rightTriggerPressed && !state.PrevRightTrigger;
        state.PrevLeftTrigger = leftTriggerPressed;
        state.PrevRightTrigger = rightTriggerPressed;

        emitButtons(rising, falling, risingLt, risingRt, newDirection, prevHeld, Emit);

        return actions ?? (IReadOnlyList<string>)Array.Empty<string>();
    }

    /// <summary>Quantizes the analog stick (threshold + axis dominance) onto the D-pad so consumers see one action shape regardless of input device.</summary>
    private static string? ResolveDirection(GamepadSnapshot pad)
    {
        bool up = pad.Buttons.HasFlag(GamepadButtons.DpadUp) || pad.LeftStickY >= StickThreshold;
        bool down = pad.Buttons.HasFlag(GamepadButtons.DpadDown) || pad.LeftStickY <= -StickThreshold;
        bool left = pad.Buttons.HasFlag(GamepadButtons.DpadLeft) || pad.LeftStickX <= -StickThreshold;
        bool right = pad.Buttons.HasFlag(GamepadButtons.DpadRight) || pad.LeftStickX >= StickThreshold;
        // A fixed priority decides diagonals: up beats down beats left beats right, so up-left
        // resolves to "up". No axis magnitudes are compared.
        if (up) return "up";
        if (down) return "down";
        if (left) return "left";
        if (right) return "right";
        return null;
    }

    /// <summary>Per-channel bookkeeping the policy owns.</summary>
    private sealed class ChannelState
    {
        public bool WasActive;
        public GamepadButtons PrevButtons;
        public bool PrevLeftTrigger;
        public bool PrevRightTrigger;
        public string? HeldDirection;
        public DateTime NextRepeatAtUtc;

        public void Reset(GamepadSnapshot pad)
        {
            WasActive = false;
            // A disconnected pad counts as nothing held, so buttons already down when it
            // reconnects show up as rising edges on the next active tick.
            PrevButtons = pad.Connected ? pad.Buttons : GamepadButtons.None;
            PrevLeftTrigger = pad.Connected && pad.LeftTrigger > TriggerThreshold;
            PrevRightTrigger = pad.Connected && pad.RightTrigger > TriggerThreshold;
            HeldDirection = null;
        }
    }
}
