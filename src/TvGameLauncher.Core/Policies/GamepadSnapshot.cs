namespace TvGameLauncher.Core.Policies;

/// <summary>
/// Point-in-time read of the primary controller's state.
///
/// <para>
/// Thumb axes are normalized to [-1, 1] with the XInput Y convention
/// preserved (positive Y = stick up). Triggers are 0-255 analog values.
/// </para>
///
/// <para>
/// Disconnected snapshots carry only <see cref="Connected"/> == false
/// and all-zero axes; consumers should check <see cref="Connected"/>
/// first.
/// </para>
/// </summary>
public readonly record struct GamepadSnapshot(
    bool Connected,
    GamepadButtons Buttons,
    float LeftStickX = 0f,
    float LeftStickY = 0f,
    float RightStickX = 0f,
    float RightStickY = 0f,
    byte LeftTrigger = 0,
    byte RightTrigger = 0)
{
    /// <summary>
    /// Relies on the default zero axes and triggers, so HasAnyActivity always reports false for
    /// this value.
    /// </summary>
    public static readonly GamepadSnapshot Disconnected = new(Connected: false, Buttons: GamepadButtons.None);

    /// <summary>
    /// True when the snapshot reports any active input worth keeping
    /// the poll loop alive for: at least one pressed digital button,
    /// either thumbstick off-center past
    /// <paramref name="stickThreshold"/>, or either trigger past
    /// <paramref name="triggerThreshold"/>.
    ///
    /// <para>
    /// Recentered sticks can report small non-zero values, so the
    /// stick magnitude is compared against a threshold rather than zero.
    /// </para>
    /// </summary>
    public bool HasAnyActivity(float stickThreshold = 0.35f, byte triggerThreshold = 40)
    {
        // A disconnected pad never counts as active, even if stale buttons or axes are set.
        if (!Connected)
        {
            return false;
        }

        if (Buttons != GamepadButtons.None)
        {
            return true;
        }

        // Triggers use >=, so a value exactly at the threshold (40 by default) counts as pressed.
        if (LeftTrigger >= triggerThreshold || RightTrigger >= triggerThreshold)
        {
            return true;
        }

        // Squared magnitudes avoid a square root; comparing against thresholdSq is equivalent
        // because both sides are non-negative. With the 0.35 default, thresholdSq is 0.1225, so a
        // stick at (0.3, 0.2) gives 0.13 and counts as active even though neither axis alone
        // reaches 0.35.
        float leftMagSq = LeftStickX * LeftStickX + LeftStickY * LeftStickY;
        float rightMagSq = RightStickX * RightStickX + RightStickY * RightStickY;
        float thresholdSq = stickThreshold * stickThreshold;

        return leftMagSq >= thresholdSq || rightMagSq >= thresholdSq;
    }
}
