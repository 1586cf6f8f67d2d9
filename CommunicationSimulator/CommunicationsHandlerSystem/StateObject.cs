using System.Net.Sockets;

namespace CommunicationsHandlerSystem
{
    // State of one asynchronous TCP receive on the accepted client.
    public class StateObject
    {
        public const int BufferSize = 1024;
        public Socket workSocket;
        public byte[] buffer = new byte[BufferSize];
    }
}
