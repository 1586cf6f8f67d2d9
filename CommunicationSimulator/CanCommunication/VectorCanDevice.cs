/*
 * Implements two CAN session back ends, one over the Vector driver API and one over PEAK's
 * PCAN-Basic library, plus the loader that binds PCAN-Basic exports to delegates. Each back end
 * turns discovered hardware into CanDeviceDescriptor entries whose factories create a session
 * preset with identity, name and channels. OpenNative and ConfigureNative re-run discovery to
 * confirm the saved identity, and Vector configuration relies on the driver OpenNative leaves
 * open. Discovery and configuration run under CanDeviceRegistry.DiscoveryLock. Received events are
 * decoded from fixed-size byte layouts into CanFrame objects passed to Publish, and outgoing
 * frames are encoded into the same layouts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace CanCommunication
{
    /// <summary>
    /// Vector session whose identity is "vector:57:&lt;serial&gt;:&lt;pair&gt;", where each pair
    /// covers two consecutive physical channels; port, mask, driverOpen and active record what
    /// CloseNative must undo.
    /// </summary>
    public sealed class VectorCanDevice : CanSession
    {
        public override string ProviderId => "vector";
        private readonly IVectorCanApi api;
        /// <summary>
        /// -1 means no port is open; CloseNative only deactivates and closes the port when it is
        /// not -1.
        /// </summary>
        private int port = -1;
        private bool driverOpen;
        private bool active;
        /// <summary>
        /// Bit set of native channel numbers opened on the port, one bit per enabled channel, also
        /// passed to SetMode, Activate and Deactivate.
        /// </summary>
        private ulong mask;
        public VectorCanDevice()
            : this(VectorNativeApi.Instance)
        {
        }

        /// <summary>
        /// Takes the driver API as a parameter; the public constructor passes
        /// VectorNativeApi.Instance.
        /// </summary>
        internal VectorCanDevice(IVectorCanApi api)
        {
            this.api = api;
            DeviceDescription = "Vector VN1630A";
        }

        internal static IList<CanDeviceDescriptor> DecodeDevices(byte[] data, IVectorCanApi api)
        {
            // The buffer must be exactly 14576 bytes, a 48-byte header plus 64 records of 227
            // bytes (48 + 64 × 227 = 14576), so any count up to 64 stays inside it.
            if (data == null || data.Length != 14576) throw new InvalidOperationException("Invalid Vector channel configuration buffer.");
            uint count = BitConverter.ToUInt32(data, 4);
            // Counts above 64 would index past the buffer, so they are rejected rather than
            // clamped.
            if (count > 64) throw new InvalidOperationException("Invalid Vector channel count.");
            const uint CAN_MEDIA = 0x10000;
            var grouped = new Dictionary<string, List<KeyValuePair<int, int>>>();
            for (int index = 0; index < count; index++)
            {
                int offset = 48 + index * 227;
                // Skips records that are not the hardware type marked here, have a nonzero 16-bit
                // value at offset 39, or lack the CAN_MEDIA bit.
                if (data[offset + 32] != 57 /*VN1630A*/ || BitConverter.ToUInt16(data, offset + 39) != 0 || (BitConverter.ToUInt32(data, offset + 54) & CAN_MEDIA) == 0) continue;
                int nativeNumber = data[offset + 41]; ulong channelMask = BitConverter.ToUInt64(data, offset + 42);
                // The mask must be exactly the single bit for the native number, e.g. native 3
                // requires mask 8; ports and transmits later rebuild masks from NativeNumber
                // alone.
                if (nativeNumber >= 64 || channelMask != 1UL << nativeNumber) throw new InvalidOperationException("Invalid Vector channel index/mask.");
                uint serial = BitConverter.ToUInt32(data, offset + 147);
                // Channels sharing the value at offset 147 are grouped under one identity string,
                // formatted with invariant culture so the same value always yields the same text.
                string identity = "vector:57:" + serial.ToString(CultureInfo.InvariantCulture);
                if (!grouped.ContainsKey(identity)) grouped[identity] = new List<KeyValuePair<int, int>>();
                // Stores the one-based physical channel (byte at offset 34 plus one) together with
                // its native number.
                grouped[identity].Add(new KeyValuePair<int, int>(data[offset + 34] + 1, nativeNumber));
            }
            var devices = new List<CanDeviceDescriptor>();
            foreach (var pair in grouped)
            {
                var ordered = pair.Value.OrderBy(c => c.Key).ToList();
                // Two records claiming the same physical channel on one identity would make the
                // pairing below ambiguous, so that throws.
                if (ordered.Select(c => c.Key).Distinct().Count() != ordered.Count) throw new InvalidOperationException("Duplicate Vector physical channels.");
                // Splits physical channels into pairs: 1 and 2 form carrier 0, 3 and 4 form
                // carrier 1, and so on; each pair becomes its own device.
                foreach (var carrier in ordered.GroupBy(c => (c.Key - 1) / 2))
                {
                    ReadOnlyCollection<CanChannelDescriptor> groupChannels = carrier.Select(
                        c => new CanChannelDescriptor(((c.Key - 1) % 2) + 1, c.Value, "Hardware CAN " + c.Key)).ToList().AsReadOnly();
                    // Example: serial 12345 with physical channels 3 and 4 gives identity
                    // vector:57:12345:2 and a name listing 3,4.
                    string identity = pair.Key + ":" + (carrier.Key + 1).ToString(CultureInfo.InvariantCulture);
                    string name = "Vector VN1630A (hardware CAN " + string.Join(",", carrier.Select(c => c.Key.ToString()).ToArray()) + ")";
                    devices.Add(new CanDeviceDescriptor("vector", identity, name, groupChannels,
                        () => new VectorCanDevice(api) { HardwareID = identity, DeviceDescription = name, Channels = groupChannels }));
                }
            }
            return devices;
        }

        public static IList<CanDeviceDescriptor> Discover()
        {
            return Discover(VectorNativeApi.Instance);
        }

        /// <summary>
        /// Opens the driver only for one configuration read and closes it even when decoding
        /// throws; the shared lock keeps this from overlapping other discovery or Vector setup.
        /// </summary>
        internal static IList<CanDeviceDescriptor> Discover(IVectorCanApi api)
        {
            lock (CanDeviceRegistry.DiscoveryLock)
            {
                api.OpenDriver();
                try { return DecodeDevices(api.GetConfiguration(), api); }
                finally { api.CloseDriver(); }
            }
        }

        /// <summary>
        /// Leaves the driver open, recorded in driverOpen, for ConfigureNative, which reads the
        /// configuration without opening the driver itself; CloseNative closes it. Throws when the
        /// saved identity is not among the decoded devices.
        /// </summary>
        protected override void OpenNative(string identity)
        {
            lock (CanDeviceRegistry.DiscoveryLock)
            {
                api.OpenDriver();
                driverOpen = true;
                var descriptor = DecodeDevices(api.GetConfiguration(), api).SingleOrDefault(d => d.HardwareID == identity);
                if (descriptor == null) throw new InvalidOperationException("Saved Vector VN1630A/channel pair is not connected or its CAN transceiver is unavailable.");
                // Replaces channels and description with those just decoded, so later masks use
                // the native numbers read now rather than those in the saved descriptor.
                Channels = descriptor.Channels;
                DeviceDescription = descriptor.DeviceDescription;
            }
        }

        /// <summary>
        /// Re-reads the configuration to confirm the device is still present, opens one port
        /// covering all enabled channels, sets each bitrate, then sets the mode and activates.
        /// </summary>
        protected override void ConfigureNative(IList<CanChannelConfiguration> channels)
        {
            lock (CanDeviceRegistry.DiscoveryLock)
            {
                var descriptor = DecodeDevices(api.GetConfiguration(), api).SingleOrDefault(d => d.HardwareID == HardwareID);
                if (descriptor == null) throw new InvalidOperationException("Vector device was removed during connection.");
                Channels = descriptor.Channels; mask = 0;
                // Example: enabled channels 1 and 2 with native numbers 4 and 5 give mask 0x30.
                // Single throws if a configured number is not in Channels.
                foreach (var configured in channels.Where(c => c.Enabled)) mask |= 1UL << Channels.Single(c => c.Number == configured.Number).NativeNumber;
                ulong busActive;
                port = api.OpenPort(mask, out busActive);
                // Every requested bit must come back set in busActive, otherwise it throws before
                // any bitrate is written; the port stays recorded, so CloseNative still closes it.
                if ((busActive & mask) != mask) throw new InvalidOperationException("Vector channels are already initialized by another application. Disconnect that application before setting bitrates.");
                // Bitrates are set on the open port before SetMode and Activate, and active is set
                // only after Activate returns, so CloseNative deactivates only a port that reached
                // that point.
                foreach (var configured in channels.Where(c => c.Enabled)) SetBaudNative(configured.Number, configured.BaudRate);
                api.SetMode(port, mask); api.Activate(port, mask); active = true;
            }
        }

        /// <summary>
        /// Accepts 1 to 1,000,000 bit/s and applies it to that channel's single-bit mask on the
        /// current port, so it needs a port opened by ConfigureNative.
        /// </summary>
        protected override void SetBaudNative(int channel, int baud)
        {
            if (baud <= 0 || baud > 1000000) throw new ArgumentException("Vector classic CAN bitrate must be between 1 and 1000000 bits/second.");
            api.SetBitrate(port, 1UL << Channels.Single(c => c.Number == channel).NativeNumber, (uint)baud);
        }

        /// <summary>
        /// Runs every release step even if earlier ones fail and rethrows the last failure after
        /// all state is reset; port is cleared before the calls, so a second close skips the port.
        /// </summary>
        protected override void CloseNative()
        {
            Exception failure = null;
            if (port != -1)
            {
                int openPort = port; port = -1;
                // active is cleared in finally, so a failing Deactivate still proceeds to
                // ClosePort and is not retried.
                try { if (active) api.Deactivate(openPort, mask); } catch (Exception exception) { failure = exception; }
                finally { active = false; }
                try { api.ClosePort(openPort); } catch (Exception exception) { failure = exception; }
            }
            if (driverOpen)
            {
                driverOpen = false;
                try { api.CloseDriver(); } catch (Exception exception) { failure = exception; }
            }
            mask = 0;
            if (failure != null) throw failure;
        }

        internal static CanFrame DecodeFrame(byte[] message, IList<CanChannelDescriptor> channels, ulong now, DateTime wallTime)
        {
            const int FLAG_TX = 0x40, FLAG_RTR = 0x10; const uint FLAG_EXT = 0x80000000;
            if (message.Length != 48) throw new ArgumentException("Invalid Vector event size.");
            // Events from native channels not in this device's list return null, which PollNative
            // skips without counting an error.
            var channel = channels.FirstOrDefault(c => c.NativeNumber == message[1]);
            if (channel == null) return null;
            ushort flags = BitConverter.ToUInt16(message, 20), dlc = BitConverter.ToUInt16(message, 22);
            if (dlc > 8) throw new ArgumentException("Vector received a non-classic CAN DLC.");
            // The top bit marks an extended identifier and is stripped; the rest must fit 11 bits
            // (0x7FF) or 29 bits (0x1FFFFFFF).
            uint identifier = BitConverter.ToUInt32(message, 16); bool extended = (identifier & FLAG_EXT) != 0; identifier &= 0x7FFFFFFF;
            if (identifier > (extended ? 0x1FFFFFFFu : 0x7FFu)) throw new ArgumentException("Vector received an invalid CAN identifier.");
            // Dividing clock and now by 1,000,000 gives milliseconds, and a clock ahead of now
            // gives age 0. Example: now 5,000,000,000 and clock 4,990,000,000 give age 10 ms.
            ulong clock = BitConverter.ToUInt64(message, 8); double age = now >= clock ? (now - clock) / 1000000.0 : 0;
            // Remote frames carry no data bytes but keep their DLC; otherwise the payload is the
            // first dlc bytes from offset 32. The timestamp is wallTime moved back by the age,
            // except that ages of 60,000 ms or more keep wallTime.
            return new CanFrame { Channel = channel.Number, Id = identifier, Extended = extended, Remote = (flags & FLAG_RTR) != 0, Transmitted = (flags & FLAG_TX) != 0,
                Data = (flags & FLAG_RTR) != 0 ? new byte[0] : message.Skip(32).Take(dlc).ToArray(), Dlc = dlc, HardwareMilliseconds = clock / 1000000.0,
                Timestamp = age < 60000 ? wallTime.AddMilliseconds(-age) : wallTime };
        }

        /// <summary>
        /// Drains at most 2048 events per call so one poll stays bounded; Receive returning 0 ends
        /// the loop early.
        /// </summary>
        protected override void PollNative()
        {
            for (int index = 0; index < 2048; index++)
            {
                byte[] message = new byte[48];
                if (api.Receive(port, message) == 0) break;
                // Bit 0 of byte 6 adds an error for any event type, before the type is checked.
                if ((message[6] & 1) != 0) AddErrors(1);
                // Events whose first byte is 4 only matter when bit 0 of byte 16 is set, which
                // ends polling with a bus-off exception; otherwise they are dropped.
                if (message[0] == 4)
                {
                    if ((message[16] & 1) != 0) throw new InvalidOperationException("Vector channel is bus-off. Check wiring, termination and bitrate, then reconnect.");
                    continue;
                }
                // Only events whose first byte is 1 reach frame decoding.
                if (message[0] != 1) continue;
                // Any of the low three bits of the flags word counts one error and drops the
                // event; bit 0x80 drops it without an error.
                ushort overlaps = BitConverter.ToUInt16(message, 20); if ((overlaps & 7) != 0) { AddErrors(1); continue; }
                if ((overlaps & 0x80) != 0) continue;
                // Only an ArgumentException from DecodeFrame is counted and swallowed; other
                // exceptions leave the poll.
                try
                {
                    var frame = DecodeFrame(message, Channels, api.Time(port), DateTime.Now);
                    if (frame != null) Publish(frame);
                }
                catch (ArgumentException) { AddErrors(1); }
            }
        }

        /// <summary>
        /// Builds a 48-byte transmit event with type byte 10, using the same identifier, flags,
        /// length and payload offsets that DecodeFrame reads.
        /// </summary>
        internal static byte[] EncodeFrame(CanFrame frame)
        {
            const uint FLAG_EXT = 0x80000000; const ushort FLAG_RTR = 0x10;
            byte[] message = new byte[48]; message[0] = 10;
            Array.Copy(BitConverter.GetBytes(frame.Id | (uint)(frame.Extended ? FLAG_EXT : 0)), 0, message, 16, 4);
            if (frame.Remote) Array.Copy(BitConverter.GetBytes(FLAG_RTR), 0, message, 20, 2);
            // Remote frames send their Dlc with no payload, data frames send Data.Length; Data
            // must be non-null and at most 16 bytes for the copy at offset 32 to fit the 48-byte
            // buffer.
            Array.Copy(BitConverter.GetBytes((ushort)(frame.Remote ? frame.Dlc : frame.Data.Length)), 0, message, 22, 2);
            Array.Copy(frame.Data, 0, message, 32, frame.Data.Length); return message;
        }

        protected override void TransmitNative(CanFrame frame)
        {
            // Single throws when the frame's channel is not in Channels; otherwise the frame goes
            // to that one native channel's bit.
            api.Transmit(port, 1UL << Channels.Single(c => c.Number == frame.Channel).NativeNumber, EncodeFrame(frame));
        }
    }

    /// <summary>
    /// Loads PCAN-Basic lazily and exposes its functions through IPeakCanApi, each call binding the
    /// library first.
    /// </summary>
    internal sealed class PeakNativeApi : IPeakCanApi
    {
        /// <summary>
        /// Shared loader; after a successful load this class never frees the library or rebinds the
        /// delegates.
        /// </summary>
        internal static readonly PeakNativeApi Instance = new PeakNativeApi();
        private IntPtr module; private GetValue get; private SetValue set; private Init init; private Channel uninit, status;
        private Receive read; private Send write; private ErrorText error;
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr LoadLibraryExW(string path, IntPtr file, uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("kernel32.dll")] private static extern bool FreeLibrary(IntPtr module);
        /// <summary>
        /// Resolves one export and wraps it as delegate T; a missing export throws
        /// EntryPointNotFoundException naming it.
        /// </summary>
        private T Bind<T>(string name) where T : class
        {
            IntPtr entry = GetProcAddress(module, name); if (entry == IntPtr.Zero) throw new EntryPointNotFoundException("PCAN-Basic API is missing " + name + ".");
            return (T)(object)Marshal.GetDelegateForFunctionPointer(entry, typeof(T));
        }
        /// <summary>
        /// Loads PCANBasic.dll only from the system folder, at most once, under the shared
        /// discovery lock; later calls return as soon as module is set.
        /// </summary>
        private void Load()
        {
            lock (CanDeviceRegistry.DiscoveryLock)
            {
                if (module != IntPtr.Zero) return;
                string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "PCANBasic.dll");
                module = LoadLibraryExW(path, IntPtr.Zero, 0x8 /*LOAD_LIBRARY_SEARCH_SYSTEM32*/);
                if (module == IntPtr.Zero) throw new DllNotFoundException("Install the PEAK PCAN-Basic API for this application architecture.");
                // If any export is missing, the library is freed and module reset, so the next
                // call retries the whole load.
                try
                {
                    get = Bind<GetValue>("CAN_GetValue"); set = Bind<SetValue>("CAN_SetValue"); init = Bind<Init>("CAN_Initialize"); uninit = Bind<Channel>("CAN_Uninitialize");
                    status = Bind<Channel>("CAN_GetStatus"); read = Bind<Receive>("CAN_Read"); write = Bind<Send>("CAN_Write"); error = Bind<ErrorText>("CAN_GetErrorText");
                }
                catch { FreeLibrary(module); module = IntPtr.Zero; throw; }
            }
        }
        /// <summary>
        /// Delegates use the stdcall convention; Initialize passes zero for every parameter named
        /// unused.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint GetValue(ushort channel, byte parameter, [Out] byte[] buffer, uint length);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint SetValue(ushort channel, byte parameter, ref uint value, uint length);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint Init(ushort channel, ushort baud, byte unused1, uint unused2, ushort unused3);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint Channel(ushort channel);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint Receive(ushort channel, [Out] byte[] message, [Out] byte[] timestamp);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint Send(ushort channel, byte[] message);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)] private delegate uint ErrorText(uint status, ushort language, StringBuilder buffer);
        /// <summary>
        /// Get passes the buffer's own length as the size, so the caller sizes the buffer for the
        /// parameter it asks for.
        /// </summary>
        public uint Get(ushort c, byte p, byte[] b) { Load(); return get(c, p, b, (uint)b.Length); }
        public uint Set(ushort c, byte p, uint v) { Load(); return set(c, p, ref v, 4); }
        public uint Initialize(ushort c, ushort b) { Load(); return init(c, b, 0, 0, 0); }
        public uint Uninitialize(ushort c) { Load(); return uninit(c); }
        public uint Status(ushort c) { Load(); return status(c); }
        public uint Read(ushort c, byte[] m, byte[] t) { Load(); return read(c, m, t); }
        public uint Write(ushort c, byte[] m) { Load(); return write(c, m); }
        /// <summary>
        /// Fetches text for language 0 into a 256-character buffer; when that lookup fails it
        /// returns the status in hex instead, e.g. status 0x4000.
        /// </summary>
        public string Error(uint s) { Load(); var b = new StringBuilder(256); return error(s, 0, b) == 0 ? b.ToString() : "status 0x" + s.ToString("X"); }
    }

    public sealed class PeakCanDevice : CanSession
    {
        public override string ProviderId => "peak";
        private readonly IPeakCanApi api;
        /// <summary>
        /// handle is the PCAN channel number from discovery; clockOrigin and wallOrigin pair the
        /// first received hardware time with the wall clock for timestamping.
        /// </summary>
        private ushort handle; private bool initialized; private double? clockOrigin; private DateTime wallOrigin;
        /// <summary>
        /// Maps each supported bitrate in bit/s to the 16-bit timing value passed to Initialize;
        /// bitrates not listed are rejected.
        /// </summary>
        private static readonly Dictionary<int, ushort> rates = new Dictionary<int, ushort>
        { {1000000,0x0014},{800000,0x0016},{500000,0x001C},{250000,0x011C},{125000,0x031C},{100000,0x432F},{95238,0xC34E},{83333,0x852B},{50000,0x472F},{47619,0x1414},
          {33333,0x8B2F},{20000,0x532F},{10000,0x672F},{5000,0x7F7F} };
        /// <summary>
        /// Returns the keys ascending, from 5000 up to 1000000.
        /// </summary>
        public static int[] SupportedBaudRates { get { return rates.Keys.OrderBy(x => x).ToArray(); } }
        public PeakCanDevice()
            : this(PeakNativeApi.Instance)
        {
        }

        internal PeakCanDevice(IPeakCanApi api)
        {
            this.api = api;
            DeviceDescription = "PEAK PCAN-USB";
        }
        /// <summary>
        /// Turns any nonzero status into an exception carrying the library's text and the hex code.
        /// </summary>
        private void Check(uint status, string operation) { if (status != 0) throw new InvalidOperationException("PEAK " + operation + ": " + api.Error(status) + " (0x" + status.ToString("X") + ")."); }

        public static IList<CanDeviceDescriptor> Discover()
        {
            return Discover(PeakNativeApi.Instance);
        }

        internal static IList<CanDeviceDescriptor> Discover(IPeakCanApi api)
        {
            lock (CanDeviceRegistry.DiscoveryLock)
            {
                const byte USB = 5; const ushort PCAN_NONEBUS = 0; const uint RESERVED = 0x4000, INUSE = 0x8000;
                // Parameter 42 on the none-bus handle gives the attached-channel count; more than
                // 256 is rejected and zero returns an empty list without a second call.
                byte[] countBuffer = new byte[4]; CheckDiscovery(api, api.Get(PCAN_NONEBUS, 42, countBuffer));
                uint count = BitConverter.ToUInt32(countBuffer, 0); if (count > 256) throw new InvalidOperationException("Invalid PEAK attached-channel count.");
                if (count == 0) return new List<CanDeviceDescriptor>();
                // Parameter 43 fills one 52-byte record per channel; checked guards the size
                // arithmetic.
                byte[] infos = new byte[checked((int)count * 52)]; CheckDiscovery(api, api.Get(PCAN_NONEBUS, 43, infos));
                var devices = new List<CanDeviceDescriptor>();
                for (int offset = 0; offset < count * 52; offset += 52)
                {
                    // Only records whose byte 2 equals the USB constant are listed.
                    if (infos[offset + 2] != USB) continue;
                    ushort channel = BitConverter.ToUInt16(infos, offset);
                    byte[] identityBytes = new byte[256]; uint identityStatus = api.Get(channel, 48, identityBytes);
                    string identity;
                    // When the identity query returns RESERVED or INUSE, the identity uses the
                    // value at offset 44 plus byte 3 instead, e.g. peak:deviceid:5:7:0.
                    if (identityStatus == RESERVED || identityStatus == INUSE)
                    {
                        uint explicitId = BitConverter.ToUInt32(infos, offset + 44);
                        identity = "peak:deviceid:5:" + explicitId.ToString(CultureInfo.InvariantCulture) + ":" + infos[offset + 3].ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // Any other nonzero status throws; on success the ASCII text with trailing
                        // NULs removed must parse as a non-empty GUID, giving e.g. peak:<guid>:0.
                        CheckDiscovery(api, identityStatus); Guid guid;
                        try { guid = new Guid(Encoding.ASCII.GetString(identityBytes).TrimEnd((char)0)); }
                        catch (FormatException) { throw new InvalidOperationException("PEAK USB device returned an invalid GUID."); }
                        if (guid == Guid.Empty) throw new InvalidOperationException("PEAK USB device returned an empty GUID.");
                        identity = "peak:" + guid.ToString("D") + ":" + infos[offset + 3].ToString(CultureInfo.InvariantCulture);
                    }
                    // Two channels resolving to one identity could not be told apart when
                    // reopening, so discovery fails instead of listing either.
                    if (devices.Any(d => d.HardwareID == identity)) throw new InvalidOperationException("Ambiguous PEAK USB device identity. Assign distinct device IDs using PEAK Settings before selecting older adapters.");
                    // The name comes from up to 33 ASCII bytes at offset 8 and byte 3 plus one;
                    // each device gets exactly one channel numbered 1 whose native number is the
                    // PCAN handle.
                    string name = "PEAK " + Encoding.ASCII.GetString(infos, offset + 8, 33).TrimEnd((char)0) + " (hardware CAN " + (infos[offset + 3] + 1) + ")";
                    var channels = new List<CanChannelDescriptor> { new CanChannelDescriptor(1, channel, "CAN 1") }.AsReadOnly();
                    devices.Add(new CanDeviceDescriptor("peak", identity, name, channels,
                        () => new PeakCanDevice(api) { HardwareID = identity, DeviceDescription = name, Channels = channels }));
                }
                return devices;
            }
        }

        private static void CheckDiscovery(IPeakCanApi api, uint status) { if (status != 0) throw new InvalidOperationException("PEAK discovery: " + api.Error(status) + ". Install current PEAK drivers and PCAN-Basic API."); }
        /// <summary>
        /// Only checks that the identity is still attached and refreshes channels and description;
        /// no hardware is opened here. ConfigureNative calls it while holding the lock that
        /// Discover takes again, which works because a thread may re-enter a lock it holds.
        /// </summary>
        protected override void OpenNative(string identity)
        {
            var descriptor = Discover(api).SingleOrDefault(d => d.HardwareID == identity);
            if (descriptor == null) throw new InvalidOperationException("Saved PEAK USB channel is not connected.");
            Channels = descriptor.Channels;
            DeviceDescription = descriptor.DeviceDescription;
        }

        protected override void ConfigureNative(IList<CanChannelConfiguration> channels)
        {
            lock (CanDeviceRegistry.DiscoveryLock)
            {
                // Single requires exactly one channel, and checked makes a native number above
                // 65535 throw instead of wrapping.
                OpenNative(HardwareID); handle = checked((ushort)Channels.Single().NativeNumber);
            // Exactly one enabled configuration is required; zero or several make Single throw.
            var configuration = channels.Single(x => x.Enabled);
            ushort timing;
            if (!rates.TryGetValue(configuration.BaudRate, out timing)) throw new ArgumentException("Unsupported PEAK preset bitrate: " + configuration.BaudRate + ".");
            byte[] availability = new byte[4]; Check(api.Get(handle, 13 /*CHANNEL_CONDITION*/, availability), "channel availability");
            // Any condition other than AVAILABLE stops before Initialize, so an occupied channel
            // is not initialized here.
            if (BitConverter.ToUInt32(availability, 0) != 1 /*AVAILABLE*/) throw new InvalidOperationException("PEAK channel is already in use. Disconnect the other application before connecting.");
            // initialized is set right after Initialize succeeds, so a failure enabling echoes
            // still lets CloseNative uninitialize.
            Check(api.Initialize(handle, timing), "initialize channel"); initialized = true;
            Check(api.Set(handle, 44 /*ALLOW_ECHO_FRAMES*/, 1), "enable transmit echoes");
            // Clearing clockOrigin makes the first frame after this connect set a new time origin.
            clockOrigin = null; wallOrigin = DateTime.Now;
            }
        }

        /// <summary>
        /// The bitrate is fixed at Initialize, so changing it means disconnecting and configuring
        /// again.
        /// </summary>
        protected override void SetBaudNative(int channel, int baud) { throw new InvalidOperationException("Disconnect before changing PEAK bitrate."); }
        protected override void CloseNative()
        {
            // The flag is cleared before Uninitialize, so a failing call throws once and is not
            // repeated.
            if (initialized) { initialized = false; Check(api.Uninitialize(handle), "disconnect channel"); }
        }

        internal static CanFrame DecodeFrame(byte[] message, byte[] timestamp)
        {
            if (message == null || message.Length != 16 || timestamp == null || timestamp.Length != 8) throw new ArgumentException("Invalid PEAK classic event layout.");
            byte type = message[4], dlc = message[5]; uint id = BitConverter.ToUInt32(message, 0);
            // Types with bit 0x40 or 0x80 return null, which PollNative counts as an error.
            if ((type & (0x40 | 0x80)) != 0) return null;
            bool extended = (type & 2) != 0, remote = (type & 1) != 0;
            // These checks throw InvalidOperationException, which PollNative does not catch, so a
            // malformed frame ends the poll.
            if ((type & 0x1C) != 0 || dlc > 8 || id > (extended ? 0x1FFFFFFFu : 0x7FFu)) throw new InvalidOperationException("Invalid PEAK classic CAN frame.");
            // Adds the 32-bit value at offset 0, the 16-bit value at offset 4 times 2^32 and the
            // 16-bit value at offset 6 divided by 1000; e.g. 1500, 0 and 250 give 1500.25 ms.
            double t = BitConverter.ToUInt32(timestamp, 0) + 4294967296.0 * BitConverter.ToUInt16(timestamp, 4) + BitConverter.ToUInt16(timestamp, 6) / 1000.0;
            // Channel is always 1, matching the single channel discovery creates; bit 0x20 sets
            // Transmitted.
            return new CanFrame { Channel = 1, Id = id, Extended = extended, Remote = remote, Transmitted = (type & 0x20) != 0,
                Dlc = dlc, Data = remote ? new byte[0] : message.Skip(6).Take(dlc).ToArray(), HardwareMilliseconds = t };
        }

        /// <summary>
        /// Checks channel status once, then reads up to 2048 frames, publishing each with a
        /// wall-clock timestamp derived from its hardware time.
        /// </summary>
        protected override void PollNative()
        {
            const uint BusOff = 0x0010, QueueEmpty = 0x0020, Overrun = 0x0002, QueueOverrun = 0x0040, BusStates = 0x4000C;
            uint hardwareStatus = api.Status(handle);
            if ((hardwareStatus & BusOff) != 0)
                throw new InvalidOperationException("PEAK channel is bus-off. Check wiring, termination and bitrate, then reconnect.");
            // Overrun and bus-state bits are masked out so only other nonzero statuses throw;
            // bus-off was handled just above.
            Check(hardwareStatus & ~(Overrun | BusStates), "bus status");
            for (int read = 0; read < 2048; read++)
            {
                byte[] message = new byte[16], timestamp = new byte[8];
                uint status = api.Read(handle, message, timestamp);
                if ((status & BusOff) != 0) throw new InvalidOperationException("PEAK channel is bus-off. Correct the bus and reconnect.");
                // An overrun counts one error, but the read result is still processed.
                if ((status & (Overrun | QueueOverrun)) != 0) AddErrors(1);
                // An empty queue ends the poll.
                if ((status & QueueEmpty) != 0) break;
                Check(status & ~(Overrun | BusStates | QueueOverrun), "receive");
                var frame = DecodeFrame(message, timestamp);
                if (frame == null)
                {
                    AddErrors(1);
                    continue;
                }
                // The first frame after connecting fixes the origin; e.g. origin 1000 ms and a
                // later frame at 1250 ms gives wallOrigin plus 250 ms.
                if (!clockOrigin.HasValue)
                {
                    clockOrigin = frame.HardwareMilliseconds;
                    wallOrigin = DateTime.Now;
                }
                frame.Timestamp = wallOrigin.AddMilliseconds(frame.HardwareMilliseconds - clockOrigin.Value);
                Publish(frame);
            }
        }

        /// <summary>
        /// Writes the identifier at offset 0, type bits 2 for extended and 1 for remote at offset
        /// 4, length at offset 5 and data from offset 6, the layout DecodeFrame reads.
        /// </summary>
        protected override void TransmitNative(CanFrame frame)
        {
            byte[] message = new byte[16]; Array.Copy(BitConverter.GetBytes(frame.Id), message, 4);
            message[4] = (byte)((frame.Extended ? 2 : 0) | (frame.Remote ? 1 : 0)); message[5] = (byte)(frame.Remote ? frame.Dlc : frame.Data.Length); Array.Copy(frame.Data, 0, message, 6, frame.Data.Length);
            Check(api.Write(handle, message), "queue transmit");
        }
    }
}
