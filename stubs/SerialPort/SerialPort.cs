// Stand-in for System.IO.Ports.SerialPort in the engine and the Modbus session (namespace CommunicationsHandlerSystem, so the engine's
// SerialPort resolves here): Mono's SerialPort.Open() sets DTR, which fails on a Linux pseudo-terminal.
// Uses Mono's own serial helpers in libMonoPosixHelper without touching the modem lines.
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace CommunicationsHandlerSystem
{
    public class SerialPort : IDisposable
    {
        private int fd = -1;

        public string PortName { get; set; } = "/dev/ttyS0";
        public int BaudRate { get; set; } = 9600;
        public int DataBits { get; set; } = 8;
        public Parity Parity { get; set; } = Parity.None;
        public StopBits StopBits { get; set; } = StopBits.One;
        public Handshake Handshake { get; set; } = Handshake.None;
        public bool IsOpen => fd >= 0;
        public bool RtsEnable { get; set; }
        public bool DtrEnable { get; set; }
        public int ReadTimeout { get; set; } = -1;
        public int WriteTimeout { get; set; } = -1;

        public SerialPort() { }
        public SerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        { PortName = portName; BaudRate = baudRate; Parity = parity; DataBits = dataBits; StopBits = stopBits; }

        // Never raised, as with Mono's SerialPort; readers poll BytesToRead.
        public event SerialDataReceivedEventHandler DataReceived;

        public void Open()
        {
            if (IsOpen) throw new InvalidOperationException("The port is already open.");
            int handle = open_serial(PortName);
            if (handle < 0) throw new IOException("Cannot open " + PortName + ": " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);
            if (!set_attributes(handle, BaudRate, Parity, DataBits, StopBits, Handshake))
            {
                close_serial(handle);
                throw new IOException("Cannot set " + PortName + " to " + BaudRate + " baud, " + DataBits + " data bits, " + Parity + ", " + StopBits + ".");
            }
            fd = handle;
            // modem lines only when asked for (a pseudo-terminal has none)
            if (RtsEnable) set_signal(fd, 16, true);
            if (DtrEnable) set_signal(fd, 8, true);
        }

        public void DiscardInBuffer() { if (IsOpen) discard_buffer(fd, true); }

        public int BytesToRead => IsOpen ? get_bytes_in_buffer(fd, 1) : throw new InvalidOperationException("The port is closed.");

        public int Read(byte[] buffer, int offset, int count)
        {
            if (!IsOpen) throw new InvalidOperationException("The port is closed.");
            if (!poll_serial(fd, out int error, ReadTimeout))
                throw error == -1 ? new IOException("Read failed on " + PortName + ".") : new TimeoutException("The serial read timed out.");
            int read = read_serial(fd, buffer, offset, count);
            if (read < 0) throw new IOException("Read failed on " + PortName + ".");
            return read;
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (!IsOpen) throw new InvalidOperationException("The port is closed.");
            if (write_serial(fd, buffer, offset, count, WriteTimeout) < 0) throw new IOException("Write failed on " + PortName + ".");
        }

        public void Close()
        {
            if (IsOpen) close_serial(fd);
            fd = -1;
        }

        public void Dispose() => Close();

        [DllImport("MonoPosixHelper", SetLastError = true)] static extern int open_serial(string portName);
        [DllImport("MonoPosixHelper")] static extern int close_serial(int fd);
        [DllImport("MonoPosixHelper")] static extern bool set_attributes(int fd, int baudRate, Parity parity, int dataBits, StopBits stopBits, Handshake handshake);
        [DllImport("MonoPosixHelper")] static extern int get_bytes_in_buffer(int fd, int input);
        [DllImport("MonoPosixHelper", SetLastError = true)] static extern int read_serial(int fd, byte[] buffer, int offset, int count);
        [DllImport("MonoPosixHelper", SetLastError = true)] static extern bool poll_serial(int fd, out int error, int timeout);
        [DllImport("MonoPosixHelper")] static extern int discard_buffer(int fd, bool input);
        [DllImport("MonoPosixHelper")] static extern int set_signal(int fd, int signal, bool value);
        [DllImport("MonoPosixHelper", SetLastError = true)] static extern int write_serial(int fd, byte[] buffer, int offset, int count, int timeout);
    }
}
