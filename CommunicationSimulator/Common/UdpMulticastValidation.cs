using System;
using System.Net;
using System.Net.Sockets;

namespace Common
{
    /// <summary>
    /// Checks the multicast group and interface addresses typed into the settings.
    /// </summary>
    public static class UdpMulticastValidation
    {
        /// <summary>An IPv4 multicast group, 224.0.0.1 to 239.255.255.255.</summary>
        public static IPAddress Group(string text)
        {
            if (!IPAddress.TryParse((text ?? "").Trim(), out IPAddress address) || address.AddressFamily != AddressFamily.InterNetwork
                || address.GetAddressBytes()[0] < 224 || address.GetAddressBytes()[0] > 239 || address.Equals(IPAddress.Parse("224.0.0.0")))
                throw new ArgumentException("Group Address must be an IPv4 multicast address from 224.0.0.1 to 239.255.255.255.");
            return address;
        }

        /// <summary>An IPv4 interface address, or 0.0.0.0 to let the operating system choose.</summary>
        public static IPAddress Interface(string text)
        {
            if (!IPAddress.TryParse((text ?? "").Trim(), out IPAddress address) || address.AddressFamily != AddressFamily.InterNetwork
                || address.GetAddressBytes()[0] >= 224)
                throw new ArgumentException("Interface IP must be a local IPv4 adapter address or 0.0.0.0.");
            return address;
        }
    }
}
