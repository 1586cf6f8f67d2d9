/*
 * Builds the 32-pixel window icon for the server or client role through the shared icon helper.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace CommunicationSimulator
{
    internal static class OpcUaIcons
    {
        public static Icon Create(bool server) => Common.PikaIcons.CreateWindowIcon(server ? "role-server" : "role-client", 32);
        [DllImport("user32.dll")] static extern bool DestroyIcon(nint icon);
    }
}
