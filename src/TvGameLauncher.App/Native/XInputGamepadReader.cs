using System.Runtime.InteropServices;
using TvGameLauncher.Core.Policies;
using TvGameLauncher.Core.Services;

namespace TvGameLauncher.App.Native;

/// <summary>
/// Reads the four XInput slots (Xbox and XInput-compatible pads) through xinput1_4.dll. The Guide
/// button comes from the unnamed export #100 (XInputGetStateEx) when it exists. Empty slots are
/// re-probed at most once a second, because polling an empty slot is slow on many PCs. When
/// XInput is not available at all every read reports "disconnected".
/// </summary>
public static class XInputGamepadReader
{
    private const string XInputDll = "xinput1_4.dll";
    private const int SlotCount = 4;
    private const uint ErrorSuccess = 0;
    private const long EmptySlotProbeIntervalMs = 1000;
    private const int PingDurationMs = 250;

    private const ushort KnownButtonsMask = (ushort)(
        GamepadButtons.DpadUp | GamepadButtons.DpadDown | GamepadButtons.DpadLeft | GamepadButtons.DpadRight |
        GamepadButtons.Start | GamepadButtons.Back | GamepadButtons.LeftShoulder | GamepadButtons.RightShoulder |
        GamepadButtons.Guide | GamepadButtons.A | GamepadButtons.B | GamepadButtons.X | GamepadButtons.Y);

    /// <summary>Environment.TickCount64 before which an empty slot is not polled again.</summary>
    private static readonly long[] NextEmptySlotProbe = new long[SlotCount];
    private static volatile bool _unavailable;
    private static volatile bool _noGetStateEx;

    /// <summary>All connected slots merged: buttons OR-ed, the larger deflection per stick, the larger trigger.</summary>
    public static GamepadSnapshot ReadMerged()
    {
        GamepadSnapshot merged = GamepadSnapshot.Disconnected;
        for (uint slot = 0; slot < SlotCount; slot++)
        {
            if (TryReadSlot(slot, out XINPUT_GAMEPAD pad))
            {
                merged = PcGamepadBridgeService.MergeSnapshots(merged, ToSnapshot(pad));
            }
        }
        return merged;
    }

    /// <summary>One entry per connected slot, with id "xinput:&lt;slot&gt;" and battery when the pad reports it.</summary>
    public static IEnumerable<GamepadControllerInfo> GetConnectedControllers()
    {
        var result = new List<GamepadControllerInfo>();
        for (uint slot = 0; slot < SlotCount; slot++)
        {
            if (!TryReadSlot(slot, out _)) continue;

            int? batteryPercent = null;
            bool wired = false;
            if (XInputGetBatteryInformation(slot, BATTERY_DEVTYPE_GAMEPAD, out XINPUT_BATTERY_INFORMATION battery) == ErrorSuccess)
            {
                wired = battery.BatteryType == BATTERY_TYPE_WIRED;
                batteryPercent = BatteryLevelToPercent(battery);
            }

            result.Add(new GamepadControllerInfo(
                Name: "Xbox Controller",
                Kind: "xbox",
                BatteryPercent: batteryPercent,
                IsCharging: false,
                Id: "xinput:" + slot,
                ConnectionType: wired ? "wired" : "wireless"));
        }
        return result;
    }

    /// <summary>Short rumble on one slot so the user can tell which pad it is; false when the slot is empty.</summary>
    public static async Task<bool> PingSlotAsync(uint slot)
    {
        if (slot >= SlotCount || _unavailable) return false;
        try
        {
            var on = new XINPUT_VIBRATION { wLeftMotorSpeed = 0xC000, wRightMotorSpeed = 0xC000 };
            if (XInputSetState(slot, ref on) != ErrorSuccess) return false;
            await Task.Delay(PingDurationMs).ConfigureAwait(false);
            var off = new XINPUT_VIBRATION();
            XInputSetState(slot, ref off);
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            _unavailable = true;
            return false;
        }
    }

    private static bool TryReadSlot(uint slot, out XINPUT_GAMEPAD pad)
    {
        pad = default;
        if (_unavailable) return false;
        long now = Environment.TickCount64;
        if (now < Volatile.Read(ref NextEmptySlotProbe[slot])) return false;

        uint rc;
        XINPUT_STATE state;
        try
        {
            rc = ReadState(slot, out state);
        }
        catch (DllNotFoundException)
        {
            _unavailable = true;
            return false;
        }

        if (rc != ErrorSuccess)
        {
            // ERROR_DEVICE_NOT_CONNECTED (or any failure): skip this slot for a while.
            Volatile.Write(ref NextEmptySlotProbe[slot], now + EmptySlotProbeIntervalMs);
            return false;
        }
        pad = state.Gamepad;
        return true;
    }

    private static uint ReadState(uint slot, out XINPUT_STATE state)
    {
        if (!_noGetStateEx)
        {
            try
            {
                return XInputGetStateEx(slot, out state);
            }
            catch (EntryPointNotFoundException)
            {
                _noGetStateEx = true;
            }
        }
        return XInputGetState(slot, out state);
    }

    private static GamepadSnapshot ToSnapshot(XINPUT_GAMEPAD pad) => new(
        Connected: true,
        Buttons: (GamepadButtons)(pad.wButtons & KnownButtonsMask),
        LeftStickX: NormalizeAxis(pad.sThumbLX),
        LeftStickY: NormalizeAxis(pad.sThumbLY),
        RightStickX: NormalizeAxis(pad.sThumbRX),
        RightStickY: NormalizeAxis(pad.sThumbRY),
        LeftTrigger: pad.bLeftTrigger,
        RightTrigger: pad.bRightTrigger);

    private static float NormalizeAxis(short value) => Math.Clamp(value / 32767f, -1f, 1f);

    /// <summary>
    /// XInput only reports four coarse levels. LOW maps to 15 %, the low-battery alert threshold,
    /// so the alert fires when the pad itself reports low; a wired pad or unknown type has no level.
    /// </summary>
    private static int? BatteryLevelToPercent(XINPUT_BATTERY_INFORMATION battery)
    {
        if (battery.BatteryType is not (BATTERY_TYPE_ALKALINE or BATTERY_TYPE_NIMH)) return null;
        return battery.BatteryLevel switch
        {
            BATTERY_LEVEL_EMPTY => 5,
            BATTERY_LEVEL_LOW => 15,
            BATTERY_LEVEL_MEDIUM => 55,
            BATTERY_LEVEL_FULL => 100,
            _ => null,
        };
    }

    private const byte BATTERY_DEVTYPE_GAMEPAD = 0;
    private const byte BATTERY_TYPE_WIRED = 1;
    private const byte BATTERY_TYPE_ALKALINE = 2;
    private const byte BATTERY_TYPE_NIMH = 3;
    private const byte BATTERY_LEVEL_EMPTY = 0;
    private const byte BATTERY_LEVEL_LOW = 1;
    private const byte BATTERY_LEVEL_MEDIUM = 2;
    private const byte BATTERY_LEVEL_FULL = 3;

    [StructLayout(LayoutKind.Sequential)]
    private struct XINPUT_GAMEPAD
    {
        public ushort wButtons;
        public byte bLeftTrigger;
        public byte bRightTrigger;
        public short sThumbLX;
        public short sThumbLY;
        public short sThumbRX;
        public short sThumbRY;
    }

    /// <summary>
    /// XINPUT_STATE plus the trailing reserved DWORD that XInputGetStateEx writes; the documented
    /// XInputGetState leaves it untouched.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XINPUT_STATE
    {
        public uint dwPacketNumber;
        public XINPUT_GAMEPAD Gamepad;
        public uint dwReservedEx;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XINPUT_VIBRATION
    {
        public ushort wLeftMotorSpeed;
        public ushort wRightMotorSpeed;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XINPUT_BATTERY_INFORMATION
    {
        public byte BatteryType;
        public byte BatteryLevel;
    }

    [DllImport(XInputDll)]
    private static extern uint XInputGetState(uint dwUserIndex, out XINPUT_STATE pState);

    [DllImport(XInputDll, EntryPoint = "#100")]
    private static extern uint XInputGetStateEx(uint dwUserIndex, out XINPUT_STATE pState);

    [DllImport(XInputDll)]
    private static extern uint XInputSetState(uint dwUserIndex, ref XINPUT_VIBRATION pVibration);

    [DllImport(XInputDll)]
    private static extern uint XInputGetBatteryInformation(uint dwUserIndex, byte devType, out XINPUT_BATTERY_INFORMATION pBatteryInformation);
}
