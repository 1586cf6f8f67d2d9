/*
 * Loads the Vector XL driver library at run time and binds its exports to delegates. Each wrapper
 * turns a nonzero status into an exception carrying the driver's own error text. A single shared
 * instance counts OpenDriver calls under the discovery lock, so the driver is opened once by the
 * first caller and closed by the last. Only OpenDriver triggers Load, so it must be called before
 * any other method can use the bound delegates.
 */
using System;
using System.Runtime.InteropServices;

namespace CanCommunication
{
  internal sealed class VectorNativeApi : IVectorCanApi
  {
    /// <summary>
    /// Byte sizes of the driver's channel, configuration and event structures; GetConfiguration
    /// allocates a configuration buffer of this size.
    /// </summary>
    internal const int ChannelSize = 227, ConfigurationSize = 14576, EventSize = 48;
    private const string Dll32 = "vxlapi.dll", Dll64 = "vxlapi64.dll";
    internal static readonly VectorNativeApi Instance = new VectorNativeApi();
    /// <summary>
    /// Counts OpenDriver calls that have not yet been matched by CloseDriver.
    /// </summary>
    private int references;

    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate short Driver();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate short Config([Out] byte[] configuration);
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)] private delegate short PortOpen(ref int port, string name, ulong mask, ref ulong permission, uint queue, uint version, uint bus);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate short PortClose(int port);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate short Bitrate(int port, ulong mask, uint bitrate);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate short Mode(int port, ulong mask, int tx, int request);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate short ActivatePort(int port, ulong mask, uint bus, uint flags);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate short DeactivatePort(int port, ulong mask);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate short ReceiveEvent(int port, ref uint count, [Out] byte[] message);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate short SendEvent(int port, ulong mask, ref uint count, byte[] message);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate short SyncTime(int port, out ulong time);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr ErrorText(short status);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr LoadLibraryExW(string path, IntPtr file, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] private static extern IntPtr GetProcAddress(IntPtr module, string name);
    [DllImport("kernel32.dll")] private static extern bool FreeLibrary(IntPtr module);
    /// <summary>
    /// Zero until Load succeeds; Load also resets it to zero after a failed bind.
    /// </summary>
    private IntPtr module;
    private Driver open, close;
    private Config config;
    private PortOpen portOpen;
    private PortClose portClose;
    private Bitrate bitrate;
    private Mode mode;
    private ActivatePort activate;
    private DeactivatePort deactivate;
    private ReceiveEvent receive;
    private SendEvent transmit;
    private SyncTime time;
    private ErrorText error;

    /// <summary>
    /// A missing export raises EntryPointNotFoundException instead of producing a null delegate.
    /// </summary>
    private T Bind<T>(string name) where T : class
    {
      var address = GetProcAddress(module, name);
      if (address == IntPtr.Zero) throw new EntryPointNotFoundException("Vector XL API is missing " + name + ". Install the XL Driver Library.");
      return (T)(object)Marshal.GetDelegateForFunctionPointer(address, typeof(T));
    }

    private void Load()
    {
      // Repeated calls return at once once the library is loaded.
      if (module != IntPtr.Zero) return;
      // An 8-byte pointer means a 64-bit process, so the matching DLL is chosen.
      var file = IntPtr.Size == 8 ? Dll64 : Dll32;
      var path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), file);
      module = LoadLibraryExW(path, IntPtr.Zero, 0x8);
      if (module == IntPtr.Zero) throw new DllNotFoundException("Install the Vector XL Driver Library (" + file + ") for this application architecture.");
      try
      {
        open = Bind<Driver>("xlOpenDriver"); close = Bind<Driver>("xlCloseDriver"); config = Bind<Config>("xlGetDriverConfig");
        portOpen = Bind<PortOpen>("xlOpenPort"); portClose = Bind<PortClose>("xlClosePort"); bitrate = Bind<Bitrate>("xlCanSetChannelBitrate");
        mode = Bind<Mode>("xlCanSetChannelMode"); activate = Bind<ActivatePort>("xlActivateChannel"); deactivate = Bind<DeactivatePort>("xlDeactivateChannel");
        receive = Bind<ReceiveEvent>("xlReceive"); transmit = Bind<SendEvent>("xlCanTransmit"); time = Bind<SyncTime>("xlGetSyncTime"); error = Bind<ErrorText>("xlGetErrorString");
      }
      catch
      {
        // The library is freed and the handle reset, so the next Load attempts a full load again.
        FreeLibrary(module); module = IntPtr.Zero; throw;
      }
    }
    private void Check(short status, string operation)
    {
      // Check relies on the bound error-text export, so it can only run after Load.
      if (status != 0) throw new InvalidOperationException("Vector " + operation + ": " + Marshal.PtrToStringAnsi(error(status)) + " (" + status + ").");
    }

    /// <summary>
    /// Two calls raise the count to 2 but open the driver only once; if opening throws, the count
    /// is not raised.
    /// </summary>
    public void OpenDriver() { lock (CanDeviceRegistry.DiscoveryLock) { Load(); if (references == 0) Check(open(), "open driver"); references++; } }
    /// <summary>
    /// An extra call at zero is ignored, and the driver is closed only when the count falls back to
    /// zero.
    /// </summary>
    public void CloseDriver() { lock (CanDeviceRegistry.DiscoveryLock) { if (references == 0) return; references--; if (references == 0) Check(close(), "close driver"); } }
    public byte[] GetConfiguration() { var data = new byte[ConfigurationSize]; Check(config(data), "read channels"); return data; }
    public int OpenPort(ulong mask, out ulong permission)
    {
      // The port starts at -1 as an "unassigned" marker, and the requested mask is the initial
      // permission that the driver writes back.
      var port = -1; permission = mask;
      const uint RxTxBuffer = 0x00002000U;
      var status = portOpen(ref port, "CommunicationSimulator", mask, ref permission, RxTxBuffer, 3, 1); // CAN bus
      // A port the driver assigned before failing is closed before the error is thrown.
      if (status != 0) { if (port != -1) portClose(port); Check(status, "open port"); }
      if (port == -1) throw new InvalidOperationException("Vector returned an invalid port handle.");
      return port;
    }
    public void ClosePort(int port) { Check(portClose(port), "close port"); }
    public void SetBitrate(int port, ulong mask, uint rate) { Check(bitrate(port, mask, rate), "set bitrate"); }
    public void SetMode(int port, ulong mask) { Check(mode(port, mask, 1, 0), "enable transmit acknowledgements"); }
    public void Activate(int port, ulong mask) { Check(activate(port, mask, 1, 0), "activate CAN"); }
    public void Deactivate(int port, ulong mask) { Check(deactivate(port, mask), "deactivate CAN"); }
    public int Receive(int port, byte[] message)
    {
      // Asks for a single event; a queue-empty status is reported as 0 events instead of as an
      // error.
      uint count = 1; var result = receive(port, ref count, message);
      if (result == 10) return 0; // XL_ERR_QUEUE_IS_EMPTY
      Check(result, "receive"); return count == 1 ? 1 : 0;
    }
    public ulong Time(int port) { ulong value; Check(time(port, out value), "read timestamp"); return value; }
    public void Transmit(int port, ulong mask, byte[] message)
    {
      uint count = 1; var status = transmit(port, mask, ref count, message); Check(status, "queue transmit");
      // A success status with no frame queued is still treated as a failure.
      if (count != 1) throw new InvalidOperationException("Vector did not queue the CAN frame.");
    }
  }
}
