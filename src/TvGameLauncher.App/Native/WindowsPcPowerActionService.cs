using System.Diagnostics;
using System.Runtime.InteropServices;
using TvGameLauncher.Core.Abstractions;

namespace TvGameLauncher.App.Native;

/// <summary>
/// Sleep through powrprof's SetSuspendState and restart through <c>shutdown.exe /r /t 0</c>.
/// </summary>
public sealed class WindowsPcPowerActionService : IPcPowerActionService
{
    /// <summary>
    /// True when Windows accepted the request. Sleep returns only after the PC wakes up again, so
    /// it runs on a worker thread.
    /// </summary>
    public Task<bool> ExecuteAsync(PcPowerAction action, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return action switch
        {
            PcPowerAction.Sleep => Task.Run(Sleep, ct),
            PcPowerAction.Restart => RestartAsync(ct),
            _ => throw new ArgumentOutOfRangeException(nameof(action), action, "Unknown power action"),
        };
    }

    private static bool Sleep()
    {
        // SetSuspendState needs SeShutdownPrivilege, which user tokens hold but keep disabled.
        return EnableShutdownPrivilege()
            && SetSuspendState(hibernate: false, forceCritical: false, disableWakeEvent: false);
    }

    private static async Task<bool> RestartAsync(CancellationToken ct)
    {
        using Process? process = Process.Start(new ProcessStartInfo
        {
            FileName = "shutdown.exe",
            Arguments = "/r /t 0",
            UseShellExecute = false,
            CreateNoWindow = true,
        });
        if (process is null) return false;
        await process.WaitForExitAsync(ct);
        return process.ExitCode == 0;
    }

    private static bool EnableShutdownPrivilege()
    {
        using Process self = Process.GetCurrentProcess();
        if (!OpenProcessToken(self.Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out IntPtr token))
        {
            return false;
        }
        try
        {
            var privileges = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Attributes = SE_PRIVILEGE_ENABLED };
            if (!LookupPrivilegeValue(null, "SeShutdownPrivilege", out privileges.Luid)) return false;
            // AdjustTokenPrivileges also returns true when the privilege is not held at all; that
            // case is reported as ERROR_NOT_ALL_ASSIGNED.
            return AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero)
                && Marshal.GetLastWin32Error() != ERROR_NOT_ALL_ASSIGNED;
        }
        finally
        {
            CloseHandle(token);
        }
    }

    private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
    private const uint TOKEN_QUERY = 0x0008;
    private const uint SE_PRIVILEGE_ENABLED = 0x0002;
    private const int ERROR_NOT_ALL_ASSIGNED = 1300;

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TOKEN_PRIVILEGES
    {
        public uint PrivilegeCount;
        public long Luid;
        public uint Attributes;
    }

    [DllImport("powrprof.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool SetSuspendState(
        [MarshalAs(UnmanagedType.U1)] bool hibernate,
        [MarshalAs(UnmanagedType.U1)] bool forceCritical,
        [MarshalAs(UnmanagedType.U1)] bool disableWakeEvent);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LookupPrivilegeValueW")]
    private static extern bool LookupPrivilegeValue(string? systemName, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TOKEN_PRIVILEGES newState, uint bufferLength, IntPtr previousState, IntPtr returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
