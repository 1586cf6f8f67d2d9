// Stand-in: newer .NET members the main window (ChromeForm) calls that .NET Framework 4.8 lacks.
using System.Security.Cryptography;

namespace System
{
    public static class NetCompatMainWindow
    {
        extension(Environment)
        {
            public static int ProcessId => Diagnostics.Process.GetCurrentProcess().Id;
            public static string ProcessPath => Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        }

        extension(RandomNumberGenerator)
        {
            public static byte[] GetBytes(int count)
            {
                var bytes = new byte[count];
                using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(bytes);
                return bytes;
            }
        }
    }
}
