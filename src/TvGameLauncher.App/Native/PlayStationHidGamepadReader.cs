using System.Buffers.Binary;
using System.Globalization;
using HidSharp;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Policies;
using TvGameLauncher.Core.Services;

namespace TvGameLauncher.App.Native;

/// <summary>
/// Reads DualSense (054C:0CE6, Edge 0DF2) and DualShock 4 (054C:05C4, 09CC) pads over HID, on USB
/// and Bluetooth, one reader thread per pad. Input reports become <see cref="GamepadSnapshot"/>s
/// (Cross=A, Circle=B, Square=X, Triangle=Y, Options=Start, Share/Create=Back, PS=Guide); every
/// meaningful change of the merged state is queued for the bridge so short presses between its
/// ticks are not lost. Output reports set the lightbar colour, the DualSense player LEDs and rumble.
/// </summary>
public sealed class PlayStationHidGamepadReader : IDisposable
{
    private const int SonyVendorId = 0x054C;
    /// <summary>Both pads declare 64-byte input reports on USB and longer ones on Bluetooth.</summary>
    private const int UsbInputReportLength = 64;
    private const int BluetoothReportLength = 78;
    private const int MaxQueuedSnapshots = 64;
    private const int IdentityBurstPushes = 3;
    private const int PingDurationMs = 250;
    private const byte PingRumble = 0xC0;
    private static readonly TimeSpan IdentityBurstSpacing = TimeSpan.FromMilliseconds(900);

    private readonly ILauncherLogger _log;
    private readonly object _lock = new();
    /// <summary>Open pads keyed by HID device path.</summary>
    private readonly Dictionary<string, Pad> _pads = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _openFailuresLogged = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<GamepadSnapshot> _pending = new();
    private readonly SemaphoreSlim _inputSignal = new(0, 1);
    private GamepadSnapshot _lastQueued = GamepadSnapshot.Disconnected;
    private long _connectCounter;
    private bool _enumerationFailureLogged;
    private volatile bool _disposed;

    public PlayStationHidGamepadReader(ILauncherLogger log)
    {
        _log = log;
    }

    /// <summary>True while some pad still has identity (colour/LED) pushes owed by a burst.</summary>
    public bool HasPendingIdentityBurst
    {
        get
        {
            lock (_lock)
            {
                return _pads.Values.Any(p => !p.Closed && Volatile.Read(ref p.BurstRemaining) > 0);
            }
        }
    }

    /// <summary>Latest state of all open pads merged; disconnected when none has reported yet.</summary>
    public GamepadSnapshot ReadMerged()
    {
        lock (_lock)
        {
            return MergeLocked();
        }
    }

    /// <summary>Moves the queued state changes into <paramref name="destination"/> (cleared first) and returns their count.</summary>
    public int DrainPendingSnapshots(List<GamepadSnapshot> destination)
    {
        destination.Clear();
        lock (_lock)
        {
            while (_pending.Count > 0) destination.Add(_pending.Dequeue());
            // The signal belongs to what was just drained.
            _inputSignal.Wait(0);
        }
        return destination.Count;
    }

    /// <summary>Waits up to <paramref name="timeoutMs"/>, returning early when a pad reports a state change.</summary>
    public Task WaitForInputAsync(int timeoutMs, CancellationToken ct) =>
        _inputSignal.WaitAsync(timeoutMs, ct);

    /// <summary>Opens newly attached pads and drops pads that were unplugged or whose reads failed.</summary>
    public void RescanDevices()
    {
        if (_disposed) return;

        List<HidDevice> devices;
        try
        {
            devices = DeviceList.Local.GetHidDevices(SonyVendorId, null, null, null)
                .Where(d => ModelName(d.ProductID) is not null)
                .ToList();
        }
        catch (Exception ex)
        {
            if (!_enumerationFailureLogged)
            {
                _enumerationFailureLogged = true;
                _log.Log("gamepad", "WARN: HID enumeration failed; PlayStation pads are not read: " + ex.Message);
            }
            return;
        }

        var present = new HashSet<string>(devices.Select(d => d.DevicePath), StringComparer.OrdinalIgnoreCase);
        List<Pad> gone;
        lock (_lock)
        {
            gone = _pads.Values.Where(p => p.Closed || !present.Contains(p.Path)).ToList();
            foreach (Pad pad in gone) _pads.Remove(pad.Path);
            // A pad that is plugged in again gets a fresh open-failure log line.
            _openFailuresLogged.IntersectWith(present);
            if (gone.Count > 0) QueueIfChangedLocked();
        }
        foreach (Pad pad in gone)
        {
            Close(pad);
            _log.Log("gamepad", $"PlayStation controller disconnected: {pad.Name} ({pad.Connection}, id={pad.Id}).");
        }

        foreach (HidDevice device in devices)
        {
            lock (_lock)
            {
                if (_disposed || _pads.ContainsKey(device.DevicePath)) continue;
            }
            TryOpen(device);
        }
    }

    public IEnumerable<GamepadControllerInfo> GetConnectedControllers()
    {
        lock (_lock)
        {
            return _pads.Values
                .Where(p => !p.Closed)
                .OrderBy(p => p.ConnectOrder)
                .Select(p => new GamepadControllerInfo(
                    Name: p.Name,
                    Kind: "playstation",
                    BatteryPercent: p.BatteryPercent,
                    IsCharging: p.IsCharging,
                    Id: p.Id,
                    ConnectionType: p.Connection))
                .ToList();
        }
    }

    /// <summary>Re-pushes every pad's colour and LEDs a few times, e.g. after a stream may have changed them.</summary>
    public void RequestIdentityBurst()
    {
        lock (_lock)
        {
            foreach (Pad pad in _pads.Values) Volatile.Write(ref pad.BurstRemaining, IdentityBurstPushes);
        }
    }

    /// <summary>
    /// Shows the assigned player number and colour on the pad. Writes only when they changed or a
    /// burst push is due (at most one every 0.9 s); a failed write is retried on the next call.
    /// </summary>
    public void ApplyIdentity(string id, int playerIndex, string? colorHex, DateTime now)
    {
        Pad? pad = FindOpen(id);
        if (pad is null) return;

        lock (pad.WriteLock)
        {
            bool changed = pad.AppliedPlayer != playerIndex
                           || !string.Equals(pad.AppliedColor, colorHex, StringComparison.OrdinalIgnoreCase);
            bool burstDue = Volatile.Read(ref pad.BurstRemaining) > 0 && now - pad.LastIdentityPushUtc >= IdentityBurstSpacing;
            if (!changed && !burstDue) return;
            if (!WriteOutputLocked(pad, playerIndex, colorHex, rumble: 0)) return;

            pad.AppliedPlayer = playerIndex;
            pad.AppliedColor = colorHex;
            pad.LastIdentityPushUtc = now;
            if (Volatile.Read(ref pad.BurstRemaining) > 0) Interlocked.Decrement(ref pad.BurstRemaining);
        }
    }

    /// <summary>Rumbles the pad briefly while showing its identity; false when it is gone or a write fails.</summary>
    public async Task<bool> PingControllerAsync(string id, int playerIndex, string? colorHex)
    {
        Pad? pad = FindOpen(id);
        if (pad is null) return false;

        lock (pad.WriteLock)
        {
            if (!WriteOutputLocked(pad, playerIndex, colorHex, PingRumble)) return false;
        }
        await Task.Delay(PingDurationMs).ConfigureAwait(false);
        lock (pad.WriteLock)
        {
            return WriteOutputLocked(pad, playerIndex, colorHex, rumble: 0);
        }
    }

    public void Dispose()
    {
        List<Pad> pads;
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            pads = _pads.Values.ToList();
            _pads.Clear();
            _pending.Clear();
        }
        // Closing the streams ends the blocked reads, so the reader threads exit on their own.
        foreach (Pad pad in pads) Close(pad);
    }

    // ── Devices ─────────────────────────────────────────────────────────────

    private static string? ModelName(int productId) => productId switch
    {
        0x05C4 or 0x09CC => "DualShock 4",
        0x0CE6 => "DualSense Wireless Controller",
        0x0DF2 => "DualSense Edge",
        _ => null,
    };

    private void TryOpen(HidDevice device)
    {
        string path = device.DevicePath;
        string name = ModelName(device.ProductID)!;
        HidStream? stream = null;
        try
        {
            int inputLength = device.GetMaxInputReportLength();
            int outputLength = device.GetMaxOutputReportLength();
            if (!device.TryOpen(out stream))
            {
                LogOpenFailureOnce(path, name, "the device could not be opened");
                return;
            }
            // Reads wake up once a second so a closed pad's thread notices and exits.
            stream.ReadTimeout = 1000;

            var pad = new Pad(
                path,
                name,
                isDualSense: device.ProductID is 0x0CE6 or 0x0DF2,
                isBluetooth: inputLength != UsbInputReportLength,
                inputLength,
                outputLength,
                stream);
            lock (_lock)
            {
                if (_disposed)
                {
                    stream.Dispose();
                    return;
                }
                pad.ConnectOrder = ++_connectCounter;
                _pads[path] = pad;
            }
            new Thread(() => ReadLoop(pad)) { IsBackground = true, Name = "PsPadReader-" + pad.Id }.Start();
            _log.Log("gamepad", $"PlayStation controller connected: {name} ({pad.Connection}, id={pad.Id}).");
        }
        catch (Exception ex)
        {
            stream?.Dispose();
            LogOpenFailureOnce(path, name, ex.Message);
        }
    }

    private void LogOpenFailureOnce(string path, string name, string reason)
    {
        lock (_lock)
        {
            if (!_openFailuresLogged.Add(path)) return;
        }
        _log.Log("gamepad", $"WARN: Cannot open {name} for reading ({reason}); another program may hold it exclusively.");
    }

    private Pad? FindOpen(string id)
    {
        lock (_lock)
        {
            return _pads.Values.FirstOrDefault(p => !p.Closed && string.Equals(p.Id, id, StringComparison.Ordinal));
        }
    }

    private static void Close(Pad pad)
    {
        pad.Closed = true;
        try { pad.Stream.Dispose(); }
        catch (Exception) { /* The handle is already invalid after an unplug. */ }
    }

    // ── Input ───────────────────────────────────────────────────────────────

    private void ReadLoop(Pad pad)
    {
        byte[] buffer = new byte[Math.Max(pad.InputLength, BluetoothReportLength)];
        try
        {
            while (!pad.Closed)
            {
                int n;
                try
                {
                    n = pad.Stream.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                if (n <= 0 || !TryParseReport(pad, buffer, n, out GamepadSnapshot snapshot, out BatteryReading? battery)) continue;

                lock (_lock)
                {
                    pad.State = snapshot;
                    if (battery is { } b)
                    {
                        pad.BatteryPercent = b.Percent;
                        pad.IsCharging = b.Charging;
                    }
                    QueueIfChangedLocked();
                }
            }
        }
        catch (Exception ex)
        {
            if (!pad.Closed) _log.Log("gamepad", $"PlayStation controller read stopped: {pad.Name} ({pad.Connection}): {ex.Message}");
        }
        finally
        {
            // The next rescan removes the pad; its input stops counting right away.
            pad.Closed = true;
            lock (_lock)
            {
                QueueIfChangedLocked();
            }
        }
    }

    private GamepadSnapshot MergeLocked()
    {
        GamepadSnapshot merged = GamepadSnapshot.Disconnected;
        foreach (Pad pad in _pads.Values)
        {
            if (!pad.Closed) merged = PcGamepadBridgeService.MergeSnapshots(merged, pad.State);
        }
        return merged;
    }

    /// <summary>
    /// Queues the merged state when buttons or connection changed, a stick moved by 0.1 or a
    /// trigger by 16 since the last queued state; sensor noise and the pads' fixed report rate
    /// (up to 1 kHz) therefore do not flood the bridge.
    /// </summary>
    private void QueueIfChangedLocked()
    {
        if (_disposed) return;
        GamepadSnapshot merged = MergeLocked();
        GamepadSnapshot last = _lastQueued;
        bool changed = merged.Connected != last.Connected
                       || merged.Buttons != last.Buttons
                       || Math.Abs(merged.LeftStickX - last.LeftStickX) >= 0.1f
                       || Math.Abs(merged.LeftStickY - last.LeftStickY) >= 0.1f
                       || Math.Abs(merged.RightStickX - last.RightStickX) >= 0.1f
                       || Math.Abs(merged.RightStickY - last.RightStickY) >= 0.1f
                       || Math.Abs(merged.LeftTrigger - last.LeftTrigger) >= 16
                       || Math.Abs(merged.RightTrigger - last.RightTrigger) >= 16;
        if (!changed) return;

        _lastQueued = merged;
        if (_pending.Count >= MaxQueuedSnapshots) _pending.Dequeue();
        _pending.Enqueue(merged);
        // Only this method releases, always under _lock, so the count cannot exceed one.
        if (_inputSignal.CurrentCount == 0) _inputSignal.Release();
    }

    /// <summary>
    /// USB: DualSense report 0x01 (64 bytes) or DualShock 4 report 0x01. Bluetooth: the full
    /// reports 0x31 (DualSense) and 0x11 (DualShock 4), which the pads send once they have received
    /// an output report, or before that the short 0x01 report, laid out like the DualShock 4's.
    /// </summary>
    private static bool TryParseReport(Pad pad, byte[] r, int n, out GamepadSnapshot snapshot, out BatteryReading? battery)
    {
        snapshot = default;
        battery = null;
        switch (r[0])
        {
            case 0x01 when pad.IsDualSense && !pad.IsBluetooth && n >= 54:
                snapshot = ParseDualSense(r, 1);
                battery = DualSenseBattery(r[53]);
                return true;
            case 0x31 when pad.IsDualSense && n >= 55:
                snapshot = ParseDualSense(r, 2);
                battery = DualSenseBattery(r[54]);
                return true;
            case 0x11 when !pad.IsDualSense && n >= 33:
                snapshot = ParseDualShock4(r, 3);
                battery = DualShock4Battery(r[32]);
                return true;
            case 0x01 when n >= 10:
                snapshot = ParseDualShock4(r, 1);
                if (!pad.IsDualSense && !pad.IsBluetooth && n >= 31) battery = DualShock4Battery(r[30]);
                return true;
            default:
                return false;
        }
    }

    /// <summary>Sticks at b..b+3, face/hat b+4, shoulders b+5, PS b+6, triggers b+7 and b+8.</summary>
    private static GamepadSnapshot ParseDualShock4(byte[] r, int b) =>
        BuildSnapshot(r, b, hatFace: r[b + 4], misc: r[b + 5], ps: r[b + 6], leftTrigger: r[b + 7], rightTrigger: r[b + 8]);

    /// <summary>Sticks at b..b+3, triggers b+4 and b+5, face/hat b+7, shoulders b+8, PS b+9.</summary>
    private static GamepadSnapshot ParseDualSense(byte[] r, int b) =>
        BuildSnapshot(r, b, hatFace: r[b + 7], misc: r[b + 8], ps: r[b + 9], leftTrigger: r[b + 4], rightTrigger: r[b + 5]);

    private static GamepadSnapshot BuildSnapshot(byte[] r, int b, byte hatFace, byte misc, byte ps, byte leftTrigger, byte rightTrigger)
    {
        GamepadButtons buttons = (hatFace & 0x0F) switch
        {
            0 => GamepadButtons.DpadUp,
            1 => GamepadButtons.DpadUp | GamepadButtons.DpadRight,
            2 => GamepadButtons.DpadRight,
            3 => GamepadButtons.DpadDown | GamepadButtons.DpadRight,
            4 => GamepadButtons.DpadDown,
            5 => GamepadButtons.DpadDown | GamepadButtons.DpadLeft,
            6 => GamepadButtons.DpadLeft,
            7 => GamepadButtons.DpadUp | GamepadButtons.DpadLeft,
            _ => GamepadButtons.None,
        };
        if ((hatFace & 0x10) != 0) buttons |= GamepadButtons.X;      // Square
        if ((hatFace & 0x20) != 0) buttons |= GamepadButtons.A;      // Cross
        if ((hatFace & 0x40) != 0) buttons |= GamepadButtons.B;      // Circle
        if ((hatFace & 0x80) != 0) buttons |= GamepadButtons.Y;      // Triangle
        if ((misc & 0x01) != 0) buttons |= GamepadButtons.LeftShoulder;
        if ((misc & 0x02) != 0) buttons |= GamepadButtons.RightShoulder;
        if ((misc & 0x10) != 0) buttons |= GamepadButtons.Back;      // Share / Create
        if ((misc & 0x20) != 0) buttons |= GamepadButtons.Start;     // Options
        if ((ps & 0x01) != 0) buttons |= GamepadButtons.Guide;

        return new GamepadSnapshot(
            Connected: true,
            Buttons: buttons,
            LeftStickX: AxisX(r[b]),
            LeftStickY: AxisY(r[b + 1]),
            RightStickX: AxisX(r[b + 2]),
            RightStickY: AxisY(r[b + 3]),
            LeftTrigger: leftTrigger,
            RightTrigger: rightTrigger);
    }

    private static float AxisX(byte raw) => Math.Clamp((raw - 128) / 127f, -1f, 1f);

    /// <summary>HID Y grows downwards; the snapshot keeps the XInput convention (positive = up).</summary>
    private static float AxisY(byte raw) => Math.Clamp((128 - raw) / 127f, -1f, 1f);

    /// <summary>Low nibble: level 0-10 (11 = full on cable); bit 4: cable attached.</summary>
    private static BatteryReading? DualShock4Battery(byte status)
    {
        int level = status & 0x0F;
        if ((status & 0x10) == 0) return new BatteryReading(Math.Min(level * 10 + 5, 100), false);
        if (level < 10) return new BatteryReading(level * 10 + 5, true);
        return level <= 11 ? new BatteryReading(100, false) : null;
    }

    /// <summary>Low nibble: level 0-10; high nibble: 0 discharging, 1 charging, 2 full, others are errors.</summary>
    private static BatteryReading? DualSenseBattery(byte status)
    {
        int percent = Math.Min((status & 0x0F) * 10 + 5, 100);
        return (status >> 4) switch
        {
            0 => new BatteryReading(percent, false),
            1 => new BatteryReading(percent, true),
            2 => new BatteryReading(100, false),
            _ => null,
        };
    }

    // ── Output ──────────────────────────────────────────────────────────────

    /// <summary>Sends colour, player LEDs and rumble (0 stops it); caller holds <see cref="Pad.WriteLock"/>.</summary>
    private bool WriteOutputLocked(Pad pad, int playerIndex, string? colorHex, byte rumble)
    {
        if (pad.Closed) return false;
        try
        {
            if (pad.IsDualSense && !pad.LightbarReleased)
            {
                // The firmware keeps its own lightbar animation until told to fade it out once.
                pad.Stream.Write(BuildDualSenseReport(pad, playerIndex: null, color: null, rumble: null, releaseLightbar: true));
                pad.LightbarReleased = true;
            }
            (byte R, byte G, byte B)? color = ParseColor(colorHex);
            pad.Stream.Write(pad.IsDualSense
                ? BuildDualSenseReport(pad, playerIndex, color, rumble, releaseLightbar: false)
                : BuildDualShock4Report(pad, color, rumble));
            return true;
        }
        catch (Exception ex)
        {
            if (!pad.WriteFailureLogged)
            {
                pad.WriteFailureLogged = true;
                _log.Log("gamepad", $"WARN: Output report to {pad.Name} ({pad.Connection}) failed: {ex.Message}");
            }
            return false;
        }
    }

    /// <summary>
    /// USB report 0x05 or Bluetooth report 0x11 (with CRC). The DualShock 4 has no player LEDs, so
    /// the lightbar colour is its identity.
    /// </summary>
    private static byte[] BuildDualShock4Report(Pad pad, (byte R, byte G, byte B)? color, byte rumble)
    {
        byte[] r = new byte[Math.Max(pad.IsBluetooth ? BluetoothReportLength : 32, pad.OutputLength)];
        int c;
        if (pad.IsBluetooth)
        {
            r[0] = 0x11;
            r[1] = 0xC0; // HID data + CRC present
            c = 3;
        }
        else
        {
            r[0] = 0x05;
            c = 1;
        }
        // Flags: 0x01 motors; 0x02 lightbar; 0x04 blink (on/off times stay 0, so it stops blinking).
        r[c] = (byte)(0x01 | (color is null ? 0 : 0x06));
        r[c + 3] = rumble; // right, light motor
        r[c + 4] = rumble; // left, heavy motor
        if (color is { } rgb)
        {
            r[c + 5] = rgb.R;
            r[c + 6] = rgb.G;
            r[c + 7] = rgb.B;
        }
        if (pad.IsBluetooth) WriteBluetoothCrc(r);
        return r;
    }

    /// <summary>
    /// USB report 0x02 or Bluetooth report 0x31 (sequence, tag 0x10, CRC); the shared block starts
    /// at byte 1 or 3. A null field leaves that feature untouched.
    /// </summary>
    private static byte[] BuildDualSenseReport(Pad pad, int? playerIndex, (byte R, byte G, byte B)? color, byte? rumble, bool releaseLightbar)
    {
        byte[] r = new byte[Math.Max(pad.IsBluetooth ? BluetoothReportLength : 48, pad.OutputLength)];
        int c;
        if (pad.IsBluetooth)
        {
            r[0] = 0x31;
            r[1] = (byte)(pad.OutputSequence << 4);
            pad.OutputSequence = (byte)((pad.OutputSequence + 1) & 0x0F);
            r[2] = 0x10;
            c = 3;
        }
        else
        {
            r[0] = 0x02;
            c = 1;
        }

        if (rumble is { } strength)
        {
            r[c] = 0x01 | 0x02;        // rumble emulation + classic haptics
            r[c + 38] |= 0x04;         // improved rumble emulation (firmware 2.24+; ignored before)
            r[c + 2] = strength;       // right motor
            r[c + 3] = strength;       // left motor
        }
        if (playerIndex is { } player)
        {
            r[c + 1] |= 0x10;          // player indicator LEDs
            r[c + 43] = PlayerLeds(player);
        }
        if (color is { } rgb)
        {
            r[c + 1] |= 0x04;          // lightbar colour
            r[c + 44] = rgb.R;
            r[c + 45] = rgb.G;
            r[c + 46] = rgb.B;
        }
        if (releaseLightbar)
        {
            r[c + 38] |= 0x02;         // lightbar setup
            r[c + 41] = 0x02;          // fade the firmware light out
        }
        if (pad.IsBluetooth) WriteBluetoothCrc(r);
        return r;
    }

    /// <summary>The five DualSense LEDs, lit symmetrically for players 1-4; five and above light all.</summary>
    private static byte PlayerLeds(int playerIndex) => playerIndex switch
    {
        <= 0 => 0x00,
        1 => 0x04,
        2 => 0x0A,
        3 => 0x15,
        4 => 0x1B,
        _ => 0x1F,
    };

    private static (byte R, byte G, byte B)? ParseColor(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        ReadOnlySpan<char> digits = hex.AsSpan().Trim().TrimStart('#');
        if (digits.Length != 6 || !uint.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return null;
        return ((byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    /// <summary>CRC-32 over the 0xA2 output header byte and the first 74 report bytes, stored little-endian after them.</summary>
    private static void WriteBluetoothCrc(byte[] report)
    {
        uint crc = Crc32Step(0xFFFFFFFF, 0xA2);
        for (int i = 0; i < BluetoothReportLength - 4; i++) crc = Crc32Step(crc, report[i]);
        BinaryPrimitives.WriteUInt32LittleEndian(report.AsSpan(BluetoothReportLength - 4), ~crc);
    }

    private static uint Crc32Step(uint crc, byte value)
    {
        crc ^= value;
        for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        return crc;
    }

    /// <summary>FNV-1a of the device path: an id that stays the same while the pad stays on the same port or pairing.</summary>
    private static string MakeId(string path)
    {
        uint hash = 2166136261;
        foreach (char ch in path.ToUpperInvariant())
        {
            hash = (hash ^ ch) * 16777619;
        }
        return "ps:" + hash.ToString("x8", CultureInfo.InvariantCulture);
    }

    private readonly record struct BatteryReading(int Percent, bool Charging);

    private sealed class Pad
    {
        public Pad(string path, string name, bool isDualSense, bool isBluetooth, int inputLength, int outputLength, HidStream stream)
        {
            Path = path;
            Id = MakeId(path);
            Name = name;
            IsDualSense = isDualSense;
            IsBluetooth = isBluetooth;
            InputLength = inputLength;
            OutputLength = outputLength;
            Stream = stream;
        }

        public string Path { get; }
        public string Id { get; }
        public string Name { get; }
        public bool IsDualSense { get; }
        public bool IsBluetooth { get; }
        public int InputLength { get; }
        public int OutputLength { get; }
        public HidStream Stream { get; }
        public string Connection => IsBluetooth ? "bluetooth" : "usb";
        public long ConnectOrder { get; set; }
        public volatile bool Closed;

        // Written by the reader thread under the reader's _lock.
        public GamepadSnapshot State = GamepadSnapshot.Disconnected;
        public int? BatteryPercent;
        public bool IsCharging;

        // Guarded by WriteLock.
        public readonly object WriteLock = new();
        public byte OutputSequence;
        public bool LightbarReleased;
        public bool WriteFailureLogged;
        public int AppliedPlayer = -1;
        public string? AppliedColor;
        public DateTime LastIdentityPushUtc;
        /// <summary>A new pad owes a burst so it shows its identity soon after connecting.</summary>
        public int BurstRemaining = IdentityBurstPushes;
    }
}
