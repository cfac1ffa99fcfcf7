/*
 * Makes a chosen display the Windows primary by reading the active display configuration through
 * the user32 display-configuration functions. It picks one source mode as the target, moves every
 * source position so that the target sits at (0,0), and applies the result with SetDisplayConfig.
 * With toVdd it picks a virtual display and may resize it. Without toVdd it returns to a physical
 * display, preferring the one whose identifier was remembered when the earlier toVdd switch ran.
 * That identifier is kept in _lastPhysicalPrimaryDevicePath and, if a path was given, in a text
 * file. Outcomes come back as prefixed status strings, not exceptions.
 */
using System.Runtime.InteropServices;
using TvGameLauncher.Core.Abstractions;
namespace TvGameLauncher.App.Native;
public sealed class CcdDisplaySystem : IDisplaySystem
{
    [DllImport("user32.dll")] private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);
    [DllImport("user32.dll")] private static extern int QueryDisplayConfig(uint flags, ref uint numPathArrayElements, [Out] DISPLAYCONFIG_PATH_INFO[] pathArray, ref uint numModeInfoArrayElements, [Out] DISPLAYCONFIG_MODE_INFO[] modeInfoArray, IntPtr currentTopologyId);
    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_TARGET_DEVICE_NAME requestPacket);
    [DllImport("user32.dll")] private static extern int SetDisplayConfig(uint numPathArrayElements, [In] DISPLAYCONFIG_PATH_INFO[] pathArray, uint numModeInfoArrayElements, [In] DISPLAYCONFIG_MODE_INFO[] modeInfoArray, uint flags);
    /// <summary>
    /// Optional file that holds the remembered physical primary identifier; when null the
    /// identifier is kept only in memory for this instance.
    /// </summary>
    private readonly string? _primaryStatePath;
    /// <summary>
    /// In-memory copy of the remembered identifier; LoadSavedPrimaryDevicePath checks it before the
    /// file.
    /// </summary>
    private string? _lastPhysicalPrimaryDevicePath;

    public CcdDisplaySystem(string? primaryStatePath = null)
    {
        _primaryStatePath = primaryStatePath;
    }

    private const uint QDC_ONLY_ACTIVE_PATHS = 2;
    private const uint SDC_APPLY = 0x00000080;
    private const uint SDC_USE_SUPPLIED_DISPLAY_CONFIG = 0x00000020;
    private const uint SDC_ALLOW_CHANGES = 0x00000400;
    private const uint SDC_SAVE_TO_DATABASE = 0x00000200;
    private const uint DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE = 1;
    private const uint DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct LUID { public uint LowPart; public int HighPart; }

    private struct DISPLAYCONFIG_PATH_INFO
    {
        public DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;
        public DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;
        public uint flags;
    }
    private struct DISPLAYCONFIG_PATH_SOURCE_INFO { public LUID adapterId; public uint id; public uint modeInfoIdx; public uint statusFlags; }
    private struct DISPLAYCONFIG_PATH_TARGET_INFO
    {
        public LUID adapterId; public uint id; public uint modeInfoIdx; public uint outputTechnology; public uint rotation; public uint scaling;
        public DISPLAYCONFIG_RATIONAL refreshRate;
        public uint scanLineOrdering;
        [MarshalAs(UnmanagedType.Bool)] public bool targetAvailable;
        public uint statusFlags;
    }
    private struct DISPLAYCONFIG_RATIONAL { public uint Numerator; public uint Denominator; }

    /// <summary>
    /// Explicit layout with a fixed 64-byte size keeps each array element at the native stride;
    /// only the source-mode member of the native union is declared, at offset 16.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    private struct DISPLAYCONFIG_MODE_INFO
    {
        [FieldOffset(0)] public uint infoType;
        [FieldOffset(4)] public uint id;
        [FieldOffset(8)] public LUID adapterId;
        [FieldOffset(16)] public DISPLAYCONFIG_SOURCE_MODE sourceMode;
    }
    private struct DISPLAYCONFIG_SOURCE_MODE
    {
        public uint width; public uint height; public uint pixelFormat; public POINTL position;
    }
    private struct POINTL { public int x; public int y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_DEVICE_INFO_HEADER { public uint type; public uint size; public LUID adapterId; public uint id; }
    /// <summary>
    /// The Unicode char set makes the two fixed-size strings marshal as 64 and 128 UTF-16
    /// characters inline.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAYCONFIG_TARGET_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public uint flags; public uint outputTechnology; public ushort edidManufactureId; public ushort edidProductCodeId; public uint connectorInstance;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string monitorFriendlyDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string monitorDevicePath;
    }

    /// <summary>
    /// toVdd chooses a virtual target and otherwise a physical one; targetWidth and targetHeight
    /// only apply to a fallback virtual target, because they are zeroed when a preferred one is
    /// found. dryRun reports the chosen target and its offset without applying anything. The
    /// returned string starts with ERR_BUFFER_SIZES, ERR_QUERY, NOT_FOUND, DRYRUN_TARGET,
    /// OK_ALREADY_PRIMARY, ERR_SET or OK_SWITCHED.
    /// </summary>
    public string SwitchPrimary(bool toVdd, uint targetWidth = 2560, uint targetHeight = 1440, bool dryRun = false)
    {
        // The arrays must be sized from these counts before the query; QueryDisplayConfig then
        // rewrites pc and mc with the counts it actually filled.
        int err = GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out uint pc, out uint mc);
        if (err != 0) return "ERR_BUFFER_SIZES:" + err;
        DISPLAYCONFIG_PATH_INFO[] paths = new DISPLAYCONFIG_PATH_INFO[pc];
        DISPLAYCONFIG_MODE_INFO[] modes = new DISPLAYCONFIG_MODE_INFO[mc];
        err = QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref pc, paths, ref mc, modes, IntPtr.Zero);
        if (err != 0) return "ERR_QUERY:" + err;
        // -1 means no match yet; each candidate kind keeps only its first match in path order.
        int targetIdx = -1; string targetName = "";
        int vddIdx = -1; string vddName = "";
        int vddFallbackIdx = -1; string vddFallbackName = "";
        int savedPrimaryIdx = -1; string savedPrimaryName = "";
        int physIdx = -1; string physName = "";
        string? currentPrimaryPhysicalDevicePath = null;
        // The remembered identifier is only consulted when returning to a physical display.
        string? savedPrimaryDevicePath = toVdd ? null : LoadSavedPrimaryDevicePath();
        List<string> diag = new List<string>();
        for (int i = 0; i < pc; i++)
        {
            DISPLAYCONFIG_TARGET_DEVICE_NAME dn = new DISPLAYCONFIG_TARGET_DEVICE_NAME();
            dn.header.type = DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME;
            // The header size must equal the marshalled size of the whole request, or the name
            // lookup fails.
            dn.header.size = (uint)Marshal.SizeOf<DISPLAYCONFIG_TARGET_DEVICE_NAME>();
            dn.header.adapterId = paths[i].targetInfo.adapterId;
            dn.header.id = paths[i].targetInfo.id;
            string friendly = ""; string dev = "";
            // If the name lookup fails, both strings stay empty, so the path counts as physical
            // and has no identifier to remember.
            if (DisplayConfigGetDeviceInfo(ref dn) == 0) { friendly = dn.monitorFriendlyDeviceName ?? ""; dev = dn.monitorDevicePath ?? ""; }
            // Paths whose mode index is out of range, or points at a non-source mode, are skipped
            // entirely and do not appear in diag.
            uint mi = paths[i].sourceInfo.modeInfoIdx;
            // isVdd matches one specific set of name and device-path substrings; isKnownVirtual
            // widens it with more substrings, and only the narrower set is preferred below.
            bool isVdd = friendly.Contains("SudoVDA", StringComparison.OrdinalIgnoreCase) || friendly.Contains("SudoMaker", StringComparison.OrdinalIgnoreCase)
                         || dev.Contains("SMKD1CE", StringComparison.OrdinalIgnoreCase) || dev.Contains("SUDOVDA", StringComparison.OrdinalIgnoreCase)
                         || dev.Contains("SUDOMAKER", StringComparison.OrdinalIgnoreCase) || dev.Contains("SDO0001", StringComparison.OrdinalIgnoreCase);
            bool isKnownVirtual = isVdd || friendly.Contains("VDD", StringComparison.OrdinalIgnoreCase)
                         || dev.Contains("MTT1337", StringComparison.OrdinalIgnoreCase);
            if (mi < mc && modes[mi].infoType == DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE)
            {
                DISPLAYCONFIG_SOURCE_MODE sm = modes[mi].sourceMode;
                diag.Add(friendly + "[vdd=" + isKnownVirtual + " " + sm.width + "x" + sm.height + " @(" + sm.position.x + "," + sm.position.y + ")]");
                // The device path is the preferred identifier; the friendly name is used only when
                // the path is blank.
                string displayId = !string.IsNullOrWhiteSpace(dev) ? dev : friendly;
                // A physical source at (0,0) is taken as the current primary; if several qualify,
                // the last one in path order wins.
                if (!isKnownVirtual && sm.position.x == 0 && sm.position.y == 0 && !string.IsNullOrWhiteSpace(displayId))
                    currentPrimaryPhysicalDevicePath = displayId;
                if (toVdd && isVdd && vddIdx == -1) { vddIdx = (int)mi; vddName = string.IsNullOrWhiteSpace(friendly) ? "SudoVDA" : friendly; }
                else if (toVdd && isKnownVirtual && !isVdd && vddFallbackIdx == -1) { vddFallbackIdx = (int)mi; vddFallbackName = friendly; }
                else if (!toVdd && !isKnownVirtual)
                {
                    if (!string.IsNullOrWhiteSpace(savedPrimaryDevicePath)
                        && savedPrimaryIdx == -1
                        && string.Equals(displayId, savedPrimaryDevicePath, StringComparison.OrdinalIgnoreCase))
                    { savedPrimaryIdx = (int)mi; savedPrimaryName = friendly; }
                    if (physIdx == -1) { physIdx = (int)mi; physName = friendly; }
                }
            }
        }
        if (toVdd)
        {
            // Zeroing the requested size for the preferred virtual display disables resizing and
            // makes sizeMatches true.
            if (vddIdx != -1) { targetIdx = vddIdx; targetName = vddName; targetWidth = 0; targetHeight = 0; }
            else if (vddFallbackIdx != -1) { targetIdx = vddFallbackIdx; targetName = vddFallbackName; }
        }
        else if (savedPrimaryIdx != -1) { targetIdx = savedPrimaryIdx; targetName = savedPrimaryName; }
        else if (physIdx != -1) { targetIdx = physIdx; targetName = physName; }
        // diag lists every usable source with its virtual flag, size and position, to help explain
        // the miss.
        if (targetIdx == -1) return "NOT_FOUND | " + string.Join("; ", diag);
        int offX = modes[targetIdx].sourceMode.position.x;
        int offY = modes[targetIdx].sourceMode.position.y;
        if (dryRun) return "DRYRUN_TARGET=" + targetName + " offset=(" + offX + "," + offY + ") | " + string.Join("; ", diag);
        DISPLAYCONFIG_SOURCE_MODE targetMode = modes[targetIdx].sourceMode;
        // Returning to physical never checks size. For a fallback virtual target currently at
        // 1920x1080 with the default 2560x1440 request, the sizes differ, so the switch proceeds
        // even if the target is already at (0,0).
        bool sizeMatches = !toVdd
                           || targetWidth == 0 || targetHeight == 0
                           || (targetMode.width == targetWidth && targetMode.height == targetHeight);
        if (offX == 0 && offY == 0 && sizeMatches)
        {
            // A no-op return to physical still forgets the remembered identifier.
            if (!toVdd) ClearSavedPrimaryDevicePath();
            return "OK_ALREADY_PRIMARY:" + targetName;
        }
        // The physical primary is remembered before applying, and only when one was found at the
        // origin.
        if (toVdd && !string.IsNullOrWhiteSpace(currentPrimaryPhysicalDevicePath))
            SavePrimaryDevicePath(currentPrimaryPhysicalDevicePath);
        // Shift all source positions so the target sits at (0,0)
        for (int i = 0; i < mc; i++)
        {
            if (modes[i].infoType == DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE)
            {
                // Example: a target at (1920,0) and a monitor at (0,0) become (0,0) and (-1920,0).
                modes[i].sourceMode.position.x -= offX;
                modes[i].sourceMode.position.y -= offY;
            }
        }
        // Apply the requested resolution to the target's source mode.
        if (toVdd && targetWidth > 0 && targetHeight > 0)
        {
            modes[targetIdx].sourceMode.width = targetWidth;
            modes[targetIdx].sourceMode.height = targetHeight;
        }
        // Applies the modified arrays as given, lets the system adjust them, and persists the
        // result.
        uint flags = SDC_USE_SUPPLIED_DISPLAY_CONFIG | SDC_APPLY | SDC_SAVE_TO_DATABASE | SDC_ALLOW_CHANGES;
        err = SetDisplayConfig(pc, paths, mc, modes, flags);
        if (err != 0) return "ERR_SET:" + err + " target=" + targetName;
        // The identifier is cleared only after a successful apply, so a failed restore keeps it
        // for a later attempt.
        if (!toVdd) ClearSavedPrimaryDevicePath();
        return "OK_SWITCHED:" + targetName;
    }

    /// <summary>
    /// Returns the memory copy first and the trimmed file contents second. A missing path, missing
    /// file, blank content or read failure gives null. A value read from the file is cached in
    /// memory.
    /// </summary>
    private string? LoadSavedPrimaryDevicePath()
    {
        if (!string.IsNullOrWhiteSpace(_lastPhysicalPrimaryDevicePath)) return _lastPhysicalPrimaryDevicePath;
        if (string.IsNullOrWhiteSpace(_primaryStatePath) || !File.Exists(_primaryStatePath)) return null;
        try
        {
            string value = File.ReadAllText(_primaryStatePath).Trim();
            if (string.IsNullOrWhiteSpace(value)) return null;
            _lastPhysicalPrimaryDevicePath = value;
            return value;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Memory is updated even when no file path is set or the write fails; the parent directory is
    /// created when the path has one.
    /// </summary>
    private void SavePrimaryDevicePath(string displayId)
    {
        _lastPhysicalPrimaryDevicePath = displayId;
        if (string.IsNullOrWhiteSpace(_primaryStatePath)) return;
        try
        {
            string? directory = Path.GetDirectoryName(_primaryStatePath);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(_primaryStatePath, displayId);
        }
        catch { }
    }

    /// <summary>
    /// Forgets the identifier in memory and deletes the file if present; delete failures are
    /// ignored.
    /// </summary>
    private void ClearSavedPrimaryDevicePath()
    {
        _lastPhysicalPrimaryDevicePath = null;
        if (string.IsNullOrWhiteSpace(_primaryStatePath)) return;
        try { if (File.Exists(_primaryStatePath)) File.Delete(_primaryStatePath); }
        catch { }
    }
}
