using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VelleTia;

internal static partial class NetEnvironment
{
    /// <summary>Whether this PC can use IPv6, and how many addresses beyond its own links it has.</summary>
    public static string Ipv6Summary()
    {
        if (!Socket.OSSupportsIPv6) return "off";
        try
        {
            var routable = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Count(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6
                    && !a.Address.IsIPv6LinkLocal && !IPAddress.IsLoopback(a.Address));
            return routable == 0 ? "on, no address beyond this network" : $"on, {routable} routable address{(routable == 1 ? "" : "es")}";
        }
        catch (NetworkInformationException e)
        {
            return "unknown (" + e.Message + ")";
        }
    }
}
