using System;
using Common;
using PacketDotNet;

namespace CommunicationsHandlerSystem
{
    public partial class CommunicationsHandler
    {
        // Packet logging (PacketLogging_Options): one output-window line per logged IP packet with its
        // protocol, addresses, ports and payload length.
        private void ipPacketLogging(Packet packet, DateTime timeStamp)
        {
            var ip = packet.Extract<IPPacket>();
            if (ip == null)
                return;
            var tcp = packet.Extract<TcpPacket>();
            var udp = packet.Extract<UdpPacket>();
            string sourcePort = tcp != null ? ":" + tcp.SourcePort : udp != null ? ":" + udp.SourcePort : "";
            string destinationPort = tcp != null ? ":" + tcp.DestinationPort : udp != null ? ":" + udp.DestinationPort : "";
            int length = tcp?.PayloadData?.Length ?? udp?.PayloadData?.Length ?? ip.PayloadLength;
            Utilities.WriteToOutputWindow(timeStamp.ToString("HH:mm:ss.fff") + " " + ip.Protocol + " " +
                ip.SourceAddress + sourcePort + " -> " + ip.DestinationAddress + destinationPort + ", " + length + " bytes");
        }
    }
}
