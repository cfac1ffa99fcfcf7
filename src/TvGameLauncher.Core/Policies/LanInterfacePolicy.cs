using System.Net;
using System.Net.Sockets;

namespace TvGameLauncher.Core.Policies;

/// <summary>
/// Filters network adapters so mDNS answers only announce hosts reachable from TV clients on the LAN.
/// Windows commonly creates virtual switches and VPN adapters that expose APIPA or overlay addresses
/// which mobile devices cannot route — advertising those gateways makes discovery appear to work
/// while every ping times out.
/// </summary>
public static class LanInterfacePolicy
{
    // Substrings checked against adapter Name and Description.
    private static readonly string[] ExcludedNameOrDescTokens =
    [
        "vEthernet",
        "Hyper-V",
        "Virtual",
        "WSL",
        "Bluetooth",
        "Tailscale",
        "WireGuard",
        "Wintun",
        "TAP-Windows",
        "OpenVPN",
        "ZeroTier",
        "VMware",
        "NordLynx",
        "Radmin",
        "Hamachi",
        "Mullvad",
        "ProtonVPN",
        "CloudflareWARP",
        "utun",
    ];

    public static bool IsVirtualOrVpnAdapter(string name, string description)
    {
        // Null names and descriptions count as empty, so a null adapter is judged on the other
        // field alone.
        var n = name ?? "";
        var d = description ?? "";
        foreach (var token in ExcludedNameOrDescTokens)
        {
            // Substring match ignoring case, so broad tokens like "Virtual" also exclude any
            // physical adapter whose description contains that word.
            if (n.Contains(token, StringComparison.OrdinalIgnoreCase) ||
                d.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsUsableLanIpv4(IPAddress address)
    {
        if (address == null || address.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        // The AddressFamily check above already guarantees 4 bytes here, so the length check is
        // defensive only.
        var b = address.GetAddressBytes();
        if (b.Length != 4)
        {
            return false;
        }

        if (b[0] == 127) // loopback
        {
            return false;
        }

        if (b[0] == 169 && b[1] == 254) // link-local / APIPA
        {
            return false;
        }

        if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) // CGNAT 100.64.0.0/10
        {
            return false;
        }

        if (b[0] == 0)
        {
            return false;
        }

        return true;
    }
}
