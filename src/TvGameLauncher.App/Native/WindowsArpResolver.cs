using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace TvGameLauncher.App.Native;

/// <summary>
/// Finds the MAC address of an IPv4 host on the local network through an ARP request
/// (iphlpapi SendARP), for Wake-on-LAN of the TV.
/// </summary>
public static class WindowsArpResolver
{
    private const int NoError = 0;

    /// <summary>
    /// "AA:BB:CC:DD:EE:FF" (the form WebOsSsapProtocol.NormalizeMac produces), or null when the
    /// text is not an IPv4 address or no host answered. SendARP blocks for up to a few seconds
    /// when nothing answers.
    /// </summary>
    public static string? TryResolveMac(string ip)
    {
        if (!IPAddress.TryParse(ip, out IPAddress? address) || address.AddressFamily != AddressFamily.InterNetwork)
        {
            return null;
        }

        // IPAddr is the address in network byte order, which is the byte order of GetAddressBytes.
        uint destination = BitConverter.ToUInt32(address.GetAddressBytes(), 0);
        var mac = new byte[8];
        uint length = (uint)mac.Length;
        if (SendARP(destination, 0, mac, ref length) != NoError || length < 6)
        {
            return null;
        }

        byte[] bytes = mac[..6];
        if (bytes.All(b => b == 0)) return null;
        return string.Join(":", bytes.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
    }

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int SendARP(uint destIp, uint srcIp, byte[] pMacAddr, ref uint phyAddrLen);
}
