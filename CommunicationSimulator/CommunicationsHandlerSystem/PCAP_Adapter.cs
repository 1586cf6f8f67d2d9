/*
 * Pairs a SharpPcap capture device with its hardware address, IP addresses and descriptions, and
 * joins the IPv4 addresses into one comma-separated string.
 */
using SharpPcap;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace CommunicationsHandlerSystem
{
    public class PCAP_Adapter
    {
        public ICaptureDevice? Device { get; set; }
        public PhysicalAddress? MAC { get; set; }
        public List<IPAddress>? IPs  { get; set; }
        public string? Description { get; set; }
        public string? FullDescription { get; set; }
        /// <summary>
        /// Keeps only 4-byte (IPv4) addresses and skips IPv6 and null entries, so one IPv6 and two
        /// IPv4 addresses give two entries.
        /// </summary>
        public string IPsAsString
        {
            get
            {
                string results = "";
                if (IPs != null)
                {
                    foreach (var ip in IPs)
                    {
                        if (ip != null)
                            if (ip.GetAddressBytes().Length == 4)
                            {
                                // The comma goes only before a second or later entry, so there is
                                // never a leading or trailing separator.
                                if (results != "")
                                {
                                    results += ",";
                                }
                                results += Common.Utilities.ByteArrayToIPV4String(ip.GetAddressBytes());
                            }
                    }
                    return results;
                }
                else
                    return "";
            }
        }
    }
}
