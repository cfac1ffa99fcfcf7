/*
 * Small value types used by the controller policies: power triggers, backdrop escape states,
 * gamepad button flags and the two prompt spec records. Because GamepadButtons is a Flags enum
 * over ushort, a button state combines bits, e.g. A plus Start is 0x1000 | 0x0010 = 0x1010, and
 * testing one button means masking that bit.
 */
namespace TvGameLauncher.Core.Policies;

public enum ControllerTvPowerTrigger
{
    None,
    ControllerConnected,
    GuideButtonHeld,
}

/// <summary>Ordered: the controller compares <c>State &lt;= HintVisible</c>.</summary>
public enum BackdropEscapeState
{
    Clean,
    HintVisible,
    DesktopEscape,
}

/// <summary>Gamepad buttons with XInput's wButtons bit values.</summary>
[Flags]
public enum GamepadButtons : ushort
{
    None = 0,
    DpadUp = 0x0001,
    DpadDown = 0x0002,
    DpadLeft = 0x0004,
    DpadRight = 0x0008,
    Start = 0x0010,
    Back = 0x0020,
    LeftShoulder = 0x0100,
    RightShoulder = 0x0200,
    Guide = 0x0400,
    A = 0x1000,
    B = 0x2000,
    X = 0x4000,
    Y = 0x8000,
}

public sealed record PromptGlyphSpec(string Glyph, bool IsPua, string Accent, string Highlight, bool IsPill);

public sealed record PromptSignalSpec(ushort XinputMask, string SdlButton, int W3cIndex, IReadOnlyList<string> RemoteKeys);
