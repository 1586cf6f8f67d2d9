using System.Net;
using System.Net.Sockets;

namespace CommunicationsHandlerSystem
{
    // State of one asynchronous UDP receive.
    public class UDPData
    {
        public UdpClient client;
        public Socket receiveSocket;
        public IPEndPoint remote;
        public EndPoint receiveEndpoint;
        public byte[] receiveBuffer = new byte[65507];
    }
}
