using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using TvGameLauncher.Core.Abstractions;
using TvGameLauncher.Core.Models;
using TvGameLauncher.Core.Policies;

namespace TvGameLauncher.App.Infrastructure;

/// <summary>
/// Describes this PC for the diagnostics export: OS and runtime, elevation, every monitor with its
/// DPI scale, network adapters (name, type, state, gateway, IPv4 subnet) and known overlay processes.
/// The GPU is left to the export, which takes the server's adapter detection. Each part that cannot
/// be read is left empty rather than failing the export.
/// </summary>
public sealed class WindowsEnvironmentProbe : IEnvironmentProbe
{
    public DiagnosticsEnvironment Capture(ScreenBounds primaryScreen, IReadOnlyList<ProcessSummary>? processes = null)
    {
        return new DiagnosticsEnvironment(
            RuntimeInformation.OSDescription,
            RuntimeInformation.FrameworkDescription,
            IsElevated: IsElevated(),
            PrimaryScreen: primaryScreen,
            Monitors: CaptureMonitors(),
            NetworkInterfaces: CaptureNetworkInterfaces(),
            DetectedOverlays: DiagnosticsSanitizer.DetectKnownOverlays(processes),
            Gpu: null);
    }

    private static bool IsElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    private static IReadOnlyList<MonitorDescriptor> CaptureMonitors()
    {
        try
        {
            return Screen.AllScreens
                .Select(s => new MonitorDescriptor(
                    s.DeviceName,
                    s.Primary,
                    s.Bounds.Left,
                    s.Bounds.Top,
                    s.Bounds.Width,
                    s.Bounds.Height,
                    GetDpiScale(s.Bounds)))
                .ToArray();
        }
        catch
        {
            return Array.Empty<MonitorDescriptor>();
        }
    }

    /// <summary>
    /// Effective DPI of the monitor under the screen's centre as a multiple of 96. A DPI-unaware
    /// process is told 96, so this is the scale the daemon itself sees; 1.0 when it cannot be read.
    /// </summary>
    private static double GetDpiScale(System.Drawing.Rectangle bounds)
    {
        var centre = new POINT { X = bounds.Left + bounds.Width / 2, Y = bounds.Top + bounds.Height / 2 };
        IntPtr monitor = MonitorFromPoint(centre, MONITOR_DEFAULTTONEAREST);
        if (monitor != IntPtr.Zero && GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out uint dpiX, out _) == 0 && dpiX > 0)
        {
            return dpiX / 96.0;
        }
        return 1.0;
    }

    private static IReadOnlyList<NetworkInterfaceDescriptor> CaptureNetworkInterfaces()
    {
        NetworkInterface[] all;
        try
        {
            all = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch
        {
            return Array.Empty<NetworkInterfaceDescriptor>();
        }

        var result = new List<NetworkInterfaceDescriptor>(all.Length);
        foreach (var ni in all)
        {
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

            bool hasGateway = false;
            string subnet = "";
            try
            {
                IPInterfaceProperties props = ni.GetIPProperties();
                hasGateway = props.GatewayAddresses.Any(g =>
                    !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any));
                UnicastIPAddressInformation? v4 = props.UnicastAddresses
                    .FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
                if (v4 is not null) subnet = FormatSubnet(v4.Address, v4.PrefixLength);
            }
            catch (NetworkInformationException)
            {
                // Adapter vanished or has no IP stack; it is still listed by name and state.
            }

            result.Add(new NetworkInterfaceDescriptor(
                ni.Name,
                ni.NetworkInterfaceType.ToString(),
                ni.OperationalStatus.ToString(),
                hasGateway,
                subnet));
        }
        return result;
    }

    /// <summary>Network address and prefix, e.g. "192.168.1.0/24"; the host part is not exported.</summary>
    private static string FormatSubnet(IPAddress address, int prefixLength)
    {
        byte[] bytes = address.GetAddressBytes();
        prefixLength = Math.Clamp(prefixLength, 0, 32);
        for (int i = 0; i < bytes.Length; i++)
        {
            int bitsInByte = Math.Clamp(prefixLength - i * 8, 0, 8);
            bytes[i] &= (byte)(0xFF << (8 - bitsInByte));
        }
        return $"{new IPAddress(bytes)}/{prefixLength}";
    }

    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const int MDT_EFFECTIVE_DPI = 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);
}
