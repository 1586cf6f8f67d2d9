using System;
using System.Net;

namespace Common
{
    /// <summary>
    /// One chunk of data as it arrived from (or went to) a port or socket, with its addresses.
    /// </summary>
    public class DataPacket
    {
        public byte[] Data { get; set; }
        public IPAddress SourceIP { get; set; }
        public int SourcePort { get; set; }
        public IPAddress DestinationIP { get; set; }
        public int DestinationPort { get; set; }
        public IPAddress LocalAdapterIP { get; set; }
        public string DeviceNickname { get; set; }
        public DateTime TimeStamp { get; set; }
    }
}
