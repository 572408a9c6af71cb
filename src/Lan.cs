using System.Net;
using System.Net.Sockets;

namespace Sidekik;

internal static class Lan
{
    /// Primary IPv4 of this machine (no traffic is sent; UDP connect just picks the route).
    public static string? PrimaryIPv4()
    {
        try
        {
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Connect on UDP sends nothing. It only makes the OS choose the local address of the
            // route to RouteProbe.
            s.Connect(Settings.Shared.RouteProbe, 53);
            var ip = (s.LocalEndPoint as IPEndPoint)?.Address;
            // Any means no route was chosen.
            return ip is null || ip.Equals(IPAddress.Any) ? null : ip.ToString();
        }
        catch { return null; }
    }
}
