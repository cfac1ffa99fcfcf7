using TvGameLauncher.Core.Platforms;

namespace TvGameLauncher.Core.Policies;

/// <summary>
/// Process-name lists that keep the window watcher, the game-process tracker and the cleanup
/// paths away from processes that are never the game: the Windows shell, this launcher and its
/// streaming host, overlays, store launchers and their hand-off stubs, anti-cheat services, crash
/// reporters and redistributable installers. Names are matched without regard to case, with or
/// without a trailing ".exe".
/// </summary>
public static class ProcessFilterPolicy
{
    /// <summary>Web browsers: never the game; the window watcher only looks at them for OAuth logins.</summary>
    public static IReadOnlyCollection<string> BrowserProcesses { get; } = new[]
    {
        "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "chromium", "iexplore",
        "librewolf", "waterfox",
    };

    private static readonly HashSet<string> BrowserSet = Set(BrowserProcesses.ToArray());

    /// <summary>
    /// Desktop apps the cancel reaper leaves alone even though they are not on the ignore list:
    /// a chat, music or terminal window the user opens while a cancelled launch is being cleaned
    /// up is not the late game window.
    /// </summary>
    public static IReadOnlySet<string> CancelReaperExtraSkip { get; } = Set(
        "Discord", "Spotify", "Teams", "ms-teams", "Slack", "Telegram", "WhatsApp", "Signal",
        "obs64", "obs32", "vlc", "mpc-hc64", "Code", "devenv", "notepad", "notepad++",
        "WindowsTerminal", "OpenConsole", "cmd", "powershell", "pwsh", "mstsc", "mmc", "regedit",
        "Moonlight");

    private static readonly HashSet<string> AntiCheatProcesses = Set(
        // Easy Anti-Cheat, including the EOS variant and the launcher stub shipped next to games.
        "EasyAntiCheat", "EasyAntiCheat_EOS", "EasyAntiCheat_Setup", "EasyAntiCheat_EOS_Setup",
        "start_protected_game",
        // BattlEye.
        "BEService", "BEService_x64", "BEService_x86",
        // Riot Vanguard.
        "vgc", "vgtray",
        // EA Javelin anti-cheat.
        "EAAntiCheat.GameService", "EAAntiCheat.GameServiceLauncher", "EAAntiCheat.Installer",
        // PunkBuster and nProtect GameGuard.
        "PnkBstrA", "PnkBstrB", "GameMon", "GameMon64");

    private static readonly HashSet<string> OverlayProcesses = Set(
        "GameBar", "GameBarFTServer", "XboxGameBarWidgets", "GameBarPresenceWriter",
        "NVIDIA Overlay", "NVIDIA Share", "nvsphelper64",
        "RTSS", "RTSSHooksLoader64", "MSIAfterburner",
        "GameOverlayUI",
        "AMDRSServ", "RadeonSoftware",
        "Overwolf", "Medal");

    /// <summary>
    /// Processes that are never the game and must not be tracked or closed as one. Store
    /// launcher processes come from <see cref="PlatformRegistry.Default"/> so the two lists stay
    /// in step; the rest are shell, host, overlay, helper and anti-cheat processes.
    /// </summary>
    private static readonly HashSet<string> NonGameProcesses = BuildNonGameProcesses();

    /// <summary>True for anti-cheat services and their launcher stubs (EAC, BattlEye, Vanguard…).</summary>
    public static bool IsAntiCheatProcess(string? processName) =>
        Contains(AntiCheatProcesses, processName);

    /// <summary>True for overlay processes that can sit on top of a streamed game.</summary>
    public static bool IsKnownOverlayProcess(string processName) =>
        Contains(OverlayProcesses, processName);

    /// <summary>
    /// True when a process must neither be tracked as the game nor closed with it: shell, this
    /// launcher, the streaming host, overlays, store launchers, anti-cheat and helper processes.
    /// </summary>
    public static bool IsSkipCloseOrTrackProcess(string processName) =>
        Contains(NonGameProcesses, processName);

    /// <summary>
    /// True when a window of this process can never be the game window: every non-game process
    /// plus the web browsers, whose windows go through the OAuth path instead.
    /// </summary>
    public static bool IsIgnoredGameWindowProcess(string? processName) =>
        Contains(NonGameProcesses, processName) || IsBrowserProcess(processName);

    internal static bool IsBrowserProcess(string? processName) => Contains(BrowserSet, processName);

    private static HashSet<string> BuildNonGameProcesses()
    {
        var set = Set(
            // Windows shell and system UI.
            "explorer", "ShellExperienceHost", "StartMenuExperienceHost", "SearchHost", "SearchApp",
            "SearchUI", "TextInputHost", "TabTip", "ApplicationFrameHost", "LockApp", "LogonUI",
            "SystemSettings", "Taskmgr", "dwm", "consent", "CredentialUIBroker", "WerFault",
            "SecurityHealthSystray",
            // This launcher and the streaming host.
            "TvGameLauncher", "sunshine", "apollo",
            // Library front-end.
            "Playnite.DesktopApp", "Playnite.FullscreenApp",
            // Store launcher services, web helpers and hand-off stubs that start the real game.
            "steam", "steamservice", "steamerrorreporter", "steamerrorreporter64",
            "EpicWebHelper", "EALocalHostSvc", "EABackgroundService", "EALaunchHelper", "Link2EA",
            "GalaxyClientService", "UplayWebCore", "UbisoftGameLauncher", "UbisoftGameLauncher64",
            "RockstarService", "RockstarSteamHelper", "PlayGTAV", "GTAVLauncher", "PlayRDR2",
            // Crash reporters and redistributable installers that games start from their folder.
            "UnityCrashHandler64", "UnityCrashHandler32", "CrashReportClient",
            "vc_redist.x64", "vc_redist.x86", "vcredist_x64", "vcredist_x86", "DXSETUP",
            "UE4PrereqSetup_x64", "UEPrereqSetup_x64");
        set.UnionWith(PlatformRegistry.Default.AllLauncherProcesses);
        set.UnionWith(OverlayProcesses);
        set.UnionWith(AntiCheatProcesses);
        return set;
    }

    private static HashSet<string> Set(params string[] names) =>
        new(names, StringComparer.OrdinalIgnoreCase);

    /// <summary>Blank names match nothing; a trailing ".exe" is ignored.</summary>
    private static bool Contains(HashSet<string> set, string? processName)
    {
        if (string.IsNullOrWhiteSpace(processName)) return false;
        var name = processName.Trim();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            name = name[..^4];
        return set.Contains(name);
    }
}
