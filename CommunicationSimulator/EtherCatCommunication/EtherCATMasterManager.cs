/*
 * Wraps a native EtherCAT master library behind one process-wide lock, with a static owner field
 * so at most one instance holds the open session at a time. The library is loaded on first use
 * from the application directory, and its exports become delegates that are reused for the life of
 * the process. The expected order is GetAdapters, then Connect to open an adapter and list its
 * slaves, then PrepareIo to map the process image into channels, optionally labelled from an ESI
 * catalog. After that come StartIo, repeated ReadIo and WriteChannel calls, StopIo, and finally
 * Disconnect or Dispose. The session methods check ownership under the same lock before calling
 * into native code.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace EtherCatCommunication;

/// <summary>Optional native EtherCAT master client. Distribution requires the upstream free master agreement.</summary>
public sealed class EtherCatMaster : IDisposable
{
    public const string UpstreamVersion = "SOEM 1.4.0 abbf0d42e38d6cfbaa4c1e9e8e07ace651c386fd";
    public const string NativeFileName = "CommunicationSimulator.EtherCatMaster.dll";
    /// <summary>
    /// Guards owner, api and every native call made through this class; Monitor locks are
    /// reentrant, so nested calls such as Dispose into Disconnect do not deadlock.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// The instance whose Connect succeeded, or null when no session is open; IsConnected and
    /// RequireConnected compare against it by reference.
    /// </summary>
    private static EtherCatMaster? owner;
    /// <summary>
    /// Created once by the Api property and kept for the process lifetime; it is never released
    /// here.
    /// </summary>
    private static NativeApi? api;
    /// <summary>
    /// Result of the last PrepareIo; WriteChannel looks up channel ids here, and Disconnect resets
    /// it to empty.
    /// </summary>
    private EtherCatMasterChannel[] channels = Array.Empty<EtherCatMasterChannel>();
    private bool disposed;
    /// <summary>
    /// Slave count returned by the native open; valid slave positions run from 1 to this value.
    /// </summary>
    private int slaveCount;
    /// <summary>
    /// Base time reset by PrepareIo and StartIo; ReadIo adds the snapshot's elapsed cycle seconds
    /// to it to stamp each snapshot.
    /// </summary>
    private DateTime operationUtc = DateTime.UtcNow;

    public IReadOnlyList<EtherCatMasterChannel> Channels => channels;
    public bool IsConnected { get { lock (Gate) return ReferenceEquals(owner, this); } }
    public static string BackendVersion { get { lock (Gate) return Api.Version(); } }

    /// <summary>True when a packet driver for raw EtherCAT frames is available.</summary>
    public static bool PacketDriverAvailable { get { lock (Gate) return Api.Driver() == 1; } }
    /// <summary>
    /// Lazy load through ??= is not atomic, which is why every caller holds Gate; if construction
    /// throws, api stays null and the next access tries again.
    /// </summary>
    private static NativeApi Api => api ??= new(Path.Combine(AppContext.BaseDirectory, NativeFileName));

    public static IReadOnlyList<EtherCatMasterAdapter> GetAdapters()
    {
        lock (Gate)
        {
            // The builder's 64 KiB capacity is passed to native code as the most it may write.
            var buffer = new System.Text.StringBuilder(64 * 1024);
            var count = Api.Adapters(buffer, buffer.Capacity);
            // Any negative result is a failure; -2 specifically means raw Ethernet access is
            // unavailable, and other values are reported with their number.
            if (count < 0) throw new InvalidOperationException(count == -2
                ? "EtherCAT requires raw Ethernet access. Install a compatible packet driver, for example Npcap from https://npcap.com, separately under its license and installation limits. No driver is bundled."
                : $"Could not enumerate packet adapters (native result {count}).");
            // Native output has one adapter per newline, with the identifier optionally followed
            // by a tab and a description; for example "A\tB" gives ("A", "B") and "A" gives ("A",
            // ""). Only the first tab splits, and blank lines are dropped.
            return buffer.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line =>
            {
                var separator = line.IndexOf('\t');
                return new EtherCatMasterAdapter(separator < 0 ? line : line[..separator], separator < 0 ? "" : line[(separator + 1)..]);
            }).ToArray();
        }
    }

    public IReadOnlyList<EtherCatMasterSlave> Connect(string adapterIdentifier, bool masterAgreementObtained)
    {
        // Both checks run before the lock, so bad input fails without touching native state; the
        // identifier must be non-blank, shorter than 128 characters, start with the NPF device
        // prefix and hold no control characters.
        if (!masterAgreementObtained) throw new InvalidOperationException("Obtain the free EtherCAT master license agreement before operating a master. Freeware status does not replace this agreement.");
        if (string.IsNullOrWhiteSpace(adapterIdentifier) || adapterIdentifier.Length >= 128 || !adapterIdentifier.StartsWith(@"\Device\NPF_", StringComparison.Ordinal) || adapterIdentifier.Any(char.IsControl))
            throw new ArgumentException("Select a local NPF adapter identifier.", nameof(adapterIdentifier));
        lock (Gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Because owner is static, a second instance is refused here even when it is a
            // different object from the current owner.
            if (owner is not null) throw new InvalidOperationException("Only one EtherCAT master session is supported per process.");
            try
            {
                // The native open returns the slave count; zero or a negative value is treated as
                // failure and reported with the native error text.
                slaveCount = Api.Open(adapterIdentifier);
                if (slaveCount <= 0) throw new InvalidOperationException(Api.Error());
                // Owner must be set before GetSlaves, because GetSlaves calls RequireConnected; if
                // GetSlaves then throws, the catch below undoes the session.
                owner = this;
                return GetSlaves();
            }
            catch
            {
                // Close runs even when Open itself failed, and its result is not checked, so that
                // owner and slaveCount are always reset and a later Connect can try again.
                Api.Close();
                owner = null;
                slaveCount = 0;
                throw;
            }
        }
    }

    public IReadOnlyList<EtherCatMasterSlave> GetSlaves()
    {
        lock (Gate)
        {
            RequireConnected();
            // The native state is refreshed once before the per-slave reads; a negative result
            // aborts the whole listing.
            if (Api.Refresh() < 0) throw new InvalidOperationException("Could not read slave states.");
            var result = new List<EtherCatMasterSlave>();
            for (var slave = 1; slave <= slaveCount; slave++)
            {
                // Of the seven values, the first three pass to the slave record as full uint and
                // the last four are cast to ushort, which keeps only their low 16 bits.
                var values = new uint[7];
                var name = new System.Text.StringBuilder(128);
                if (Api.Slave(slave, values, values.Length, name, name.Capacity) != 1)
                    throw new InvalidOperationException($"Could not read slave {slave}.");
                result.Add(new EtherCatMasterSlave(slave, name.ToString(), values[0], values[1], values[2], (ushort)values[3], (ushort)values[4], (ushort)values[5], (ushort)values[6]));
            }
            return result;
        }
    }

    /// <summary>Read an ordinary CoE SDO only when explicitly requested, without expedite size assumptions.</summary>
    public byte[] ReadSdo(int slave, ushort index, byte subindex, int maximumBytes = 4096, int timeoutMilliseconds = 700)
    {
        // Both limits are checked before locking; the timeout is later multiplied by 1000, so the
        // default 700 reaches native code as 700000.
        if (maximumBytes is < 1 or > 65536) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        if (timeoutMilliseconds is < 1 or > 2000) throw new ArgumentOutOfRangeException(nameof(timeoutMilliseconds));
        lock (Gate)
        {
            RequireConnected();
            if (slave < 1 || slave > slaveCount) throw new ArgumentOutOfRangeException(nameof(slave));
            var data = new byte[maximumBytes];
            var count = Api.ReadSdo(slave, index, subindex, data, data.Length, timeoutMilliseconds * 1000);
            if (count < 0) throw new InvalidOperationException(Api.Error());
            // Only the first count bytes are returned, so a 4-byte answer into the 4096-byte
            // buffer yields a 4-byte array.
            return data.AsSpan()[..count].ToArray();
        }
    }

    public IReadOnlyList<EtherCatMasterChannel> PrepareIo(EsiCatalog? catalog)
    {
        lock (Gate)
        {
            RequireConnected();
            // Slaves are re-read first so the timeout uses current identities and each mapped
            // channel can be matched to its slave by position.
            var slaves = GetSlaves();
            var count = Api.Prepare(PreparationTimeout(slaves, catalog));
            if (count < 0) throw new InvalidOperationException(Api.Error());
            var result = new List<EtherCatMasterChannel>();
            for (var i = 0; i < count; i++)
            {
                // The code reads fields[0] as slave position, fields[1] == 1 as output, fields[6]
                // as data type and fields[8] == 1 as live CoE assignment; it casts fields[4] to
                // ushort and fields[5] to byte.
                var fields = new uint[9];
                var name = new System.Text.StringBuilder(128);
                if (Api.Channel(i, fields, fields.Length, name, name.Capacity) != 1) throw new InvalidOperationException("Could not read the mapped channel.");
                // Single throws if no slave, or more than one, has the reported position.
                var slave = slaves.Single(s => s.Position == fields[0]);
                var output = fields[1] == 1;
                var native = name.ToString();
                var dataType = (ushort)fields[6];
                var assignment = fields[8] == 1 ? "Live CoE assignment" : "Active SII PDO";
                result.Add(DescribeChannel(new EtherCatMasterChannel(i, slave, output, (int)fields[2], (int)fields[3], (ushort)fields[4], (byte)fields[5], dataType, (int)fields[7], native, assignment), catalog));
            }
            // Channel ids are the loop indices 0 to count-1, so the id WriteChannel passes to the
            // native write is the same index used by the native channel read here.
            channels = result.ToArray();
            operationUtc = DateTime.UtcNow;
            return channels;
        }
    }

    /// <summary>Uses the exact-revision maximum transition timeout; never shorter than the backend default.</summary>
    public static int PreparationTimeout(IEnumerable<EtherCatMasterSlave> slaves, EsiCatalog? catalog)
        => slaves.SelectMany(slave => catalog?.Devices.Where(d => d.Vendor == slave.VendorId && d.Product == slave.ProductCode && d.Revision == slave.Revision) ?? Enumerable.Empty<EsiDevice>())
            .Select(d => Math.Clamp(d.SafeOpTimeoutMilliseconds, 500, 30000)).DefaultIfEmpty(500).Max();

    /// <summary>
    /// Finds catalog PDO entries whose device matches the slave's vendor, product and revision
    /// exactly, whose PDO direction matches the channel, and whose index, subindex and bit length
    /// all match. The result is a copy with a refined name, type and evidence text; ambiguous or
    /// absent declarations leave those unchanged.
    /// </summary>
    public static EtherCatMasterChannel DescribeChannel(EtherCatMasterChannel channel, EsiCatalog? catalog)
    {
        var slave = channel.Slave;
        var output = channel.IsOutput;
        var name = channel.Name;
        var evidence = channel.MappingEvidence;
        var dataType = channel.DataType;
        // With a null catalog this is null, the pattern below does not match, and only the untyped
        // note at the end can apply.
        var declarations = catalog?.Devices
            .Where(d => d.Vendor == slave.VendorId && d.Product == slave.ProductCode && d.Revision == slave.Revision)
            .SelectMany(d => d.Pdos).Where(p => p.Direction == (output ? "master → slave" : "slave → master"))
            .SelectMany(p => p.Entries.Where(e => e.Index == channel.Index && e.SubIndex == channel.SubIndex && e.BitLength == channel.BitLength)
                .Select(e => new { Entry = e, PdoName = p.Name })).ToArray();
        if (declarations is { Length: > 0 })
        {
            // If matching entries disagree on data type, ignoring case, no ESI detail is applied,
            // because there is no single answer to pick.
            var types = declarations.Select(e => e.Entry.DataType).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            if (types == 1)
            {
                var d = declarations[0];
                // The name changes only when the entry has one, prefixed with the PDO name when
                // that is present, for example "Inputs / Status".
                if (!string.IsNullOrWhiteSpace(d.Entry.Name)) name = string.IsNullOrWhiteSpace(d.PdoName) ? d.Entry.Name : $"{d.PdoName} / {d.Entry.Name}";
                var esiType = EtherCatMasterChannel.TypeFromEsi(d.Entry.DataType);
                // A live type of 0 takes the ESI type. A non-zero mismatch throws, except for a
                // 1-bit channel whose ESI type is 1.
                if (dataType == 0) dataType = esiType;
                else if (esiType != 0 && dataType != esiType)
                    if (!(channel.BitLength == 1 && esiType == 1))
                        throw new InvalidDataException($"ESI type conflicts with the live dictionary for {channel.DisplayName}.");
                evidence += " + exact-revision ESI declaration";
            }
        }
        var described = channel with { Name = name, DataType = dataType, MappingEvidence = evidence };
        // When HasKnownType is false after refinement, the evidence text records that writes and
        // scaling are unavailable.
        return described.HasKnownType ? described : described with { MappingEvidence = evidence + "; untyped: writes/scaling unavailable" };
    }

    public void StartIo(int cycleMilliseconds = 10)
    {
        // Only cycle times from 2 to 20 ms are accepted, checked before locking.
        if (cycleMilliseconds is < 2 or > 20) throw new ArgumentOutOfRangeException(nameof(cycleMilliseconds));
        lock (Gate)
        {
            RequireConnected();
            if (Api.Start(cycleMilliseconds) < 0) throw new InvalidOperationException(Api.Error());
            // Resetting the base time here makes ReadIo timestamps count from the start of
            // cycling.
            operationUtc = DateTime.UtcNow;
        }
    }
    public void StopIo()
    {
        // Stopping keeps the session and mapped channels, so StartIo can resume without calling
        // PrepareIo again.
        lock (Gate) { RequireConnected(); if (Api.Stop() < 0) throw new InvalidOperationException(Api.Error()); }
    }

    public EtherCatMasterSnapshot ReadIo()
    {
        lock (Gate)
        {
            RequireConnected();
            // Fixed buffers of 64 KiB of process image and ten statistic slots; the native call
            // returns the image length in bytes.
            var data = new byte[64 * 1024];
            var stats = new ulong[10];
            var bytes = Api.Snapshot(data, data.Length, stats, stats.Length);
            if (bytes < 0) throw new InvalidOperationException("Map the process image before reading cyclic I/O.");
            // stats[8] is treated as microseconds, so 2,500,000 becomes 2.5 seconds, added to
            // operationUtc for the timestamp.
            var cycle = stats[8] / 1_000_000.0;
            return new EtherCatMasterSnapshot(data.AsSpan()[..bytes].ToArray(), stats[0] != 0, (int)stats[1], stats[2], (int)stats[3], (int)stats[4], stats[5], stats[6], stats[7], cycle, operationUtc.AddSeconds(cycle));
        }
    }

    public void WriteChannel(int id, string value, EtherCatEngineeringScale? scale = null)
    {
        lock (Gate)
        {
            RequireConnected();
            // Ids come from the last PrepareIo, so an unknown id, or any id after Disconnect,
            // throws here.
            var channel = channels.SingleOrDefault(c => c.Id == id) ?? throw new ArgumentOutOfRangeException(nameof(id));
            if (!channel.IsOutput) throw new InvalidOperationException("Input channels are read-only.");
            // Without a scale, the channel encodes the text itself; otherwise the scale converts
            // engineering units to the raw ulong.
            var raw = scale is null ? channel.Encode(value) : scale.Encode(channel, value);
            // Any negative native result is reported as a rejected output.
            if (Api.Write(id, raw) < 0) throw new InvalidOperationException("Output rejected: enter OP with healthy working counters first. Faults require Stop and explicit re-entry to OP.");
        }
    }

    /// <summary>
    /// Callers already hold Gate; the check covers both disposal and ownership by this instance.
    /// </summary>
    private void RequireConnected()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!ReferenceEquals(owner, this)) throw new InvalidOperationException("The master is not connected.");
    }

    /// <summary>Closes the process-wide SOEM port; only the owning client closes it.</summary>
    public void Disconnect()
    {
        lock (Gate)
        {
            // A non-owner only clears its own fields; if the native close fails, the exception
            // leaves owner, slaveCount and channels unchanged.
            if (ReferenceEquals(owner, this))
            {
                if (Api.Close() < 0) throw new InvalidOperationException(Api.Error());
                owner = null;
            }
            slaveCount = 0; channels = Array.Empty<EtherCatMasterChannel>();
        }
    }

    /// <summary>
    /// If Disconnect throws, disposed stays false, so Dispose can be retried.
    /// </summary>
    public void Dispose() { lock (Gate) { Disconnect(); disposed = true; } }

    /// <summary>
    /// Resolves each native export once into a Cdecl delegate and rejects libraries whose ABI
    /// number or version string does not match.
    /// </summary>
    private sealed class NativeApi
    {
        internal readonly AdaptersFn Adapters;
        internal readonly OpenFn Open;
        internal readonly CloseFn Close;
        internal readonly SlaveFn Slave;
        internal readonly ReadFn ReadSdo;
        internal readonly SlaveFn Channel;
        internal readonly StartFn Start;
        internal readonly SnapshotFn Snapshot;
        internal readonly WriteFn Write;
        private readonly TextFn version, error;
        private readonly DriverFn driver, refresh, prepare, stop;
        /// <summary>
        /// Optional export; it stays null when the library lacks a timed prepare.
        /// </summary>
        private readonly StartFn? prepareTimed;

        internal string Version() => Marshal.PtrToStringAnsi(version()) ?? "";
        internal string Error() => Marshal.PtrToStringAnsi(error()) ?? "Native master failed.";
        internal int Driver() => driver();
        internal int Refresh() => refresh();
        /// <summary>
        /// Uses the timed export when present. Otherwise only the 500 ms default is accepted, since
        /// the untimed prepare cannot take a timeout.
        /// </summary>
        internal int Prepare(int milliseconds)
        {
            if (prepareTimed is not null) return prepareTimed(milliseconds);
            if (milliseconds != 500) throw new InvalidOperationException("The EtherCAT native backend needs an update to honor the ESI transition timeout.");
            return prepare();
        }
        internal int Stop() => stop();

        internal NativeApi(string path)
        {
            // The platform is checked before the file, so unsupported systems fail with
            // PlatformNotSupportedException.
            if (!OperatingSystem.IsWindows() || !Environment.Is64BitProcess) throw new PlatformNotSupportedException("The EtherCAT master backend requires Windows x64.");
            if (!File.Exists(path)) throw new InvalidOperationException("The optional EtherCAT master backend is not included in this package. Distribution requires the free EtherCAT master agreement.");
            // The handle is freed only on failure; on success it stays loaded, because the
            // delegates point into it.
            var handle = NativeLibrary.Load(path);
            try
            {
                version = T<TextFn>("cs_ec_version"); error = T<TextFn>("cs_ec_error");
                // Both the ABI number and the exact version string must match UpstreamVersion
                // before any further export is bound.
                if (T<AbiFn>("cs_ec_abi")() != 2 || Version() != UpstreamVersion) throw new InvalidOperationException("Unreviewed EtherCAT master backend version. Only the pinned SOEM 1.4.0 backend is supported.");
                driver = T<DriverFn>("cs_ec_driver");
                Adapters = T<AdaptersFn>("cs_ec_adapters"); refresh = T<DriverFn>("cs_ec_refresh");
                Open = T<OpenFn>("cs_ec_open"); Close = T<CloseFn>("cs_ec_close"); Slave = T<SlaveFn>("cs_ec_slave"); ReadSdo = T<ReadFn>("cs_ec_sdo_read"); prepare = T<DriverFn>("cs_ec_prepare");
                // TryGetExport is used here so that a missing timed prepare is not an error.
                if (NativeLibrary.TryGetExport(handle, "cs_ec_prepare_with_timeout", out var timeout)) prepareTimed = Marshal.GetDelegateForFunctionPointer<StartFn>(timeout);
                stop = T<DriverFn>("cs_ec_stop"); Channel = T<SlaveFn>("cs_ec_channel"); Start = T<StartFn>("cs_ec_start");
                Snapshot = T<SnapshotFn>("cs_ec_snapshot"); Write = T<WriteFn>("cs_ec_write");
            }
            catch { NativeLibrary.Free(handle); throw; }
            // GetExport throws when a name is missing, which reaches the catch above and frees the
            // library.
            TDelegate T<TDelegate>(string name) where TDelegate : Delegate => Marshal.GetDelegateForFunctionPointer<TDelegate>(NativeLibrary.GetExport(handle, name));
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr TextFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint AbiFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DriverFn();
        /// <summary>
        /// With the Ansi charset, native code writes narrow text into the builder, limited by the
        /// capacity argument.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] internal delegate int AdaptersFn(System.Text.StringBuilder buffer, int capacity);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] internal delegate int OpenFn(string adapter);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int CloseFn();
        /// <summary>
        /// Shared by Slave and Channel, both of which fill a uint array and a name buffer for one
        /// position.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] internal delegate int SlaveFn(int position, [Out] uint[] values, int count, System.Text.StringBuilder name, int capacity);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int ReadFn(int slave, ushort index, byte subindex, [Out] byte[] data, int capacity, int timeout);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int StartFn(int milliseconds);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int SnapshotFn([Out] byte[] data, int capacity, [Out] ulong[] stats, int count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int WriteFn(int id, ulong value);
    }
}
