using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Common
{
    /// <summary>
    /// Local network helpers for the status bar.
    /// </summary>
    public static class NetworkTools
    {
        /// <summary>The IPv4 addresses of the adapters that are up, joined by <paramref name="separator"/>.</summary>
        public static string GetLocalIpAddressesAsString(string separator) => string.Join(separator,
            NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString()));
    }
}
