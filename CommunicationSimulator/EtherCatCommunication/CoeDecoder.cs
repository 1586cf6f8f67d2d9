/*
 * Reconstructs CANopen-over-EtherCAT (CoE) SDO traffic from captured mailbox reads and writes, and
 * keeps a per-station picture of object dictionary values and descriptions. Observe checks the
 * mailbox and CoE headers, finds the channel for the station, channel byte and CoE number, and
 * drops repeated reads of the same mailbox content. It then steps one SDO transfer, or one SDO
 * Information exchange, through initiate, segment and acknowledge states. Finished transfers go
 * through Commit and Store into the object table. Writes to PDO mapping or assignment objects, and
 * protocol errors, invalidate mapping values and bump a per-station mapping version. Every step is
 * reported through the message callback, and every value or description change is reported through
 * the updated callback.
 */
using System.Buffers.Binary;

namespace EtherCatCommunication;

/// <summary>Decodes captured CoE mailbox traffic into SDO messages and observed object dictionary values.</summary>
public sealed class CoeDecoder
{
    /// <summary>
    /// Correlation state for one mailbox channel: the last request and response seen with their
    /// counters, the pending SDO transfer or Information request, and when the channel was last
    /// active.
    /// </summary>
    sealed class Channel
    {
        internal Transfer? Transfer;
        internal byte[]? LastRequest, LastResponse;
        internal int RequestCounter, ResponseCounter;
        /// <summary>
        /// Set by an SDO Information request and cleared by the next response: Target is the
        /// request opcode, which the response must equal plus one.
        /// </summary>
        internal (int Target, ushort Index, byte Sub)? Info;
        internal DateTime LastActivity;
        internal ulong? LastHardwareNanoseconds;
    }
    /// <summary>
    /// One SDO upload or download in progress. Data collects payload bytes until they reach Size,
    /// and then Commit runs.
    /// </summary>
    sealed class Transfer
    {
        internal ushort Index;
        internal byte Sub;
        /// <summary>
        /// Complete means complete access. Awaiting marks that a segment request (upload) or a
        /// segment not yet acknowledged (download) is outstanding. Initialized is set once the
        /// initiate response has been matched.
        /// </summary>
        internal bool Complete, Upload, Awaiting, Last, Initialized;
        internal int Toggle;
        internal uint? Size;
        internal byte[]? Segment;
        internal readonly List<byte> Data = [];
    }
    /// <summary>
    /// One dictionary entry. Value is null when it has never been seen or has been invalidated, so
    /// an entry can carry a name and type without a value.
    /// </summary>
    sealed class Entry
    {
        internal byte[]? Value;
        internal string Name = "", Type = "", Source = "";
        internal int? Bits;
        internal long Frame;
    }
    readonly Dictionary<(ushort Station, byte Mailbox, int Address), Channel> channels = [];
    readonly Dictionary<(ushort Station, ushort Index, byte Sub), Entry> objects = [];
    /// <summary>
    /// Mapping indices touched by any write, store or error for each station; MappingObserved reads
    /// this set.
    /// </summary>
    readonly HashSet<(ushort Station, ushort Index)> touchedMappings = [];
    /// <summary>
    /// Per-station counter that rises whenever a mapping value may have changed, so callers can
    /// tell a mapping is stale by comparing versions.
    /// </summary>
    readonly Dictionary<ushort, long> mappingVersions = [];
    readonly Action<CoeMessage>? message;
    readonly Action<CoeObject>? updated;
    /// <summary>
    /// Running total of stored value bytes, capped at 8 MiB in Store.
    /// </summary>
    long valueBytes;
    public CoeDecoder(Action<CoeMessage>? message = null, Action<CoeObject>? updated = null) { this.message = message; this.updated = updated; }
    /// <summary>
    /// Rises on every dictionary change and every Reset; each snapshot carries it.
    /// </summary>
    public long Version { get; private set; }
    public long OmittedObjects { get; private set; }
    public long OmittedValueBytes { get; private set; }
    /// <summary>
    /// Version is incremented rather than cleared, so snapshots taken after a reset never share a
    /// version with ones taken before it. The omission counters are kept.
    /// </summary>
    public void Reset()
    {
        channels.Clear(); objects.Clear(); touchedMappings.Clear(); mappingVersions.Clear();
        valueBytes = 0; Version++;
    }
    /// <summary>
    /// Drops only the pending mailbox correlation for the station; dictionary values stay as they
    /// are.
    /// </summary>
    public void InvalidateMailbox(ushort station)
    {
        foreach (var key in channels.Keys.Where(k => k.Station == station).ToArray()) channels.Remove(key);
    }
    /// <summary>
    /// Used when the mailbox stream can no longer be trusted. It nulls every stored mapping-range
    /// value of the station, marks all sixteen 0x1C10–0x1C1F assignment indices as touched, and
    /// bumps the mapping version once.
    /// </summary>
    void LoseMappings(ushort station, int session, long frame)
    {
        foreach (var index in objects.Keys.Where(k => k.Station == station && Mapping(k.Index)).Select(k => k.Index).Distinct().ToArray())
            RemoveValue(station, index, null, session, frame);
        for (ushort index = 0x1C10; index <= 0x1C1F; index++) touchedMappings.Add((station, index));
        mappingVersions[station] = MappingVersion(station) + 1;
        Version++;
    }
    public long MappingVersion(ushort station) => mappingVersions.GetValueOrDefault(station);
    /// <summary>
    /// True once the sync manager's assignment object 0x1C10+sm, or any PDO mapping object of the
    /// station, has been touched.
    /// </summary>
    public bool MappingObserved(ushort station, int sm) => touchedMappings.Any(k => k.Station == station && (k.Index == 0x1C10 + sm || k.Index is >= 0x1600 and <= 0x1BFF));
    /// <summary>
    /// PDO mapping objects 0x1600–0x1BFF and sync manager assignment objects 0x1C10–0x1C1F.
    /// </summary>
    static bool Mapping(ushort index) => index is >= 0x1600 and <= 0x1BFF or >= 0x1C10 and <= 0x1C1F;
    static ushort U16(byte[] b, int p) => FrameDecoder.U16(b, p);
    /// <summary>
    /// Little-endian read of four bytes starting at p.
    /// </summary>
    static uint U32(byte[] b, int p) => (uint)(b[p] | b[p + 1] << 8 | b[p + 2] << 16 | b[p + 3] << 24);
    public byte[]? Value(ushort station, ushort index, byte sub) => objects.GetValueOrDefault((station, index, sub))?.Value;
    public CoeObject? Description(ushort station, ushort index, byte sub, int session) =>
        objects.TryGetValue((station, index, sub), out var e) ? Snapshot(station, index, sub, e, session) : null;
    CoeObject Snapshot(ushort station, ushort index, byte sub, Entry e, int session) => new(
        session, station, index, sub, e.Name, e.Type, e.Bits,
        e.Value is null ? null : Convert.ToHexString(e.Value), e.Source, e.Frame, Version);
    void Notify(ushort station, ushort index, byte sub, Entry e, int session) => updated?.Invoke(
        Snapshot(station, index, sub, e, session));
    /// <summary>
    /// Finds the entry or creates it. At 4096 entries no new key is added: the miss is counted and
    /// null returned, so callers must handle null.
    /// </summary>
    Entry? Find(ushort station, ushort index, byte sub)
    {
        var key = (station, index, sub);
        if (!objects.TryGetValue(key, out var e))
        {
            if (objects.Count >= 4096) { OmittedObjects++; return null; }
            objects[key] = e = new();
        }
        return e;
    }
    /// <summary>
    /// Keeps the entries, nulls their values and marks them invalidated. A null sub selects every
    /// subindex of the index. Each entry gets its own Version bump and notification.
    /// </summary>
    void RemoveValue(ushort station, ushort index, byte? sub, int session, long frame)
    {
        foreach (var key in objects.Keys.Where(k => k.Station == station && k.Index == index && (sub is null || k.Sub == sub)).ToArray())
        {
            var e = objects[key];
            valueBytes -= e.Value?.Length ?? 0;
            e.Value = null;
            e.Source = "Invalidated by observed remap request";
            e.Frame = frame;
            Version++;
            Notify(station, index, key.Sub, e, session);
        }
    }
    /// <summary>
    /// Runs on a download request, before the slave acknowledges it. Only mapping indices are
    /// affected.
    /// </summary>
    void Dirty(ushort station, ushort index, byte sub, bool complete, byte[]? data, int session, long frame)
    {
        if (!Mapping(index)) return;
        touchedMappings.Add((station, index));
        mappingVersions[station] = MappingVersion(station) + 1;
        Version++;
        // A complete-access write, or writing sub 0 with no data or all-zero data (which clears
        // the entry count), can void every subindex. Otherwise only the written sub and the count
        // at sub 0 are voided.
        if (complete || sub == 0 && (data is null || data.Length == 0 || data.All(b => b == 0))) RemoveValue(station, index, null, session, frame);
        else
        {
            RemoveValue(station, index, sub, session, frame);
            if (sub != 0) RemoveValue(station, index, 0, session, frame);
        }
    }
    /// <summary>
    /// Stores one value. Returns false without change when the value is over 4096 bytes, when it
    /// would push the total past 8 MiB (with the old value's bytes subtracted first), or when the
    /// entry table is full.
    /// </summary>
    bool Store(ushort station, ushort index, byte sub, byte[] data, string source, int session, long frame)
    {
        var previous = objects.GetValueOrDefault((station, index, sub));
        if (data.Length > 4096 || valueBytes - (previous?.Value?.Length ?? 0) + data.Length > 8388608)
        {
            OmittedValueBytes += data.Length;
            return false;
        }
        var e = Find(station, index, sub);
        if (e is null) return false;
        // Must be computed before the value is replaced; the mapping version then moves only on
        // real content changes.
        bool mappingChanged = e.Value is null || !e.Value.SequenceEqual(data);
        valueBytes -= e.Value?.Length ?? 0;
        e.Value = (byte[])data.Clone();
        valueBytes += data.Length;
        e.Source = source;
        e.Frame = frame;
        Version++;
        if (Mapping(index))
        {
            touchedMappings.Add((station, index));
            if (mappingChanged) mappingVersions[station] = MappingVersion(station) + 1;
        }
        Notify(station, index, sub, e, session);
        return true;
    }
    /// <summary>
    /// Writes a finished transfer into the dictionary. A single-subindex transfer becomes one
    /// value. A complete-access transfer is split into sub 0 and its entries.
    /// </summary>
    bool Commit(ushort station, Transfer t, string source, int session, long frame)
    {
        var data = t.Data.ToArray();
        // A declared size that the collected bytes do not reach exactly stops the commit.
        if (t.Size is { } expected && data.Length != expected) return false;
        if (!t.Complete) return Store(station, t.Index, t.Sub, data, source, session, frame);
        // Entry width in bytes: 4 for 0x1018 and for mapping entries, 2 for assignment entries.
        // Complete access on any other index is not split and fails.
        int width = t.Index == 0x1018 ? 4 : t.Index is >= 0x1600 and <= 0x1BFF ? 4 :
            t.Index is >= 0x1C10 and <= 0x1C1F ? 2 : 0;
        if (width == 0 || t.Sub > 1) return false;
        int count, start;
        if (t.Sub == 0)
        {
            // Starting at sub 0, byte 0 is the entry count and byte 1 must be zero; entries begin
            // at offset 2.
            if (data.Length < 2 || data[1] != 0) return false;
            count = data[0];
            start = 2;
        }
        else
        {
            // Starting at sub 1, the count must already be known from a stored one-byte sub 0.
            var old = Value(station, t.Index, 0);
            if (old is not { Length: 1 }) return false;
            count = old[0];
            start = 0;
        }
        // The length must match exactly. Example: 0x1C12 from sub 0 with count 2 needs 2 + 2×2 = 6
        // bytes. 0x1018 must carry four entries.
        if (t.Index == 0x1018 && count != 4 || data.Length != start + count * width) return false;
        if (t.Sub == 0)
        {
            var old = Value(station, t.Index, 0);
            // Old subindices are voided unless the stored count and every stored entry already
            // equal the new data. This keeps entries left over from a longer previous list from
            // surviving.
            if (!(old is { Length: 1 } && old[0] == count && Enumerable.Range(0, count)
                .All(i => Value(station, t.Index, (byte)(i + 1))?.SequenceEqual(data.AsSpan(start + i * width, width).ToArray()) == true)))
                RemoveValue(station, t.Index, null, session, frame);
            if (!Store(station, t.Index, 0, [(byte)count], source, session, frame)) return false;
        }
        for (int i = 0; i < count; i++)
            if (!Store(station, t.Index, (byte)(i + 1), data.AsSpan(start + i * width, width).ToArray(), source, session, frame)) return false;
        return true;
    }
    /// <summary>
    /// Feeds one captured datagram. incoming means the datagram read the slave's outgoing mailbox,
    /// whose start address is mailboxStart and whose size mailboxLength bounds the header length.
    /// </summary>
    public void Observe(CaptureFrame frame, Datagram d, int session, ushort mailboxStart, ushort mailboxLength, bool incoming)
    {
        // Accepts only a single-slave answered access (working counter 1) at the mailbox start:
        // command 4 (FPRD) for reads, 5 (FPWR) for writes. The data must be at least six bytes,
        // enough for the mailbox header.
        if (d.WorkingCounter != 1 || d.Command != (incoming ? (byte)4 : (byte)5) || d.Offset != mailboxStart || d.Data.Length < 6) return;
        var b = d.Data;
        // Mailbox header: length in bytes 0–1, routing address in 2–3, channel byte 4, type and
        // counter in 5. The CoE header in bytes 6–7 holds the service in its top four bits and a
        // 9-bit number in its low bits.
        int length = U16(b, 0), service = length >= 2 && b.Length >= 8 ? U16(b, 6) >> 12 : 0;
        int counter = b[5] >> 4 & 7;
        byte mailbox = (byte)(b[4] & 0x3F);
        int address = b.Length >= 8 ? U16(b, 6) & 0x1FF : 0;
        var key = (d.Address, mailbox, address);
        // Reports every outcome, not only errors. The hex dump is clamped to the data actually
        // present and to 512 bytes, because the claimed length may exceed both.
        void Bad(string op, ushort? index = null, byte? sub = null, bool ca = false, uint? abort = null, string evidence = "") =>
            message?.Invoke(new(frame.Sequence, session, d.Address, incoming ? "slave → master" : "master → slave", counter,
                service, op, index, sub, ca, Convert.ToHexString(b.AsSpan(0, Math.Min(b.Length, Math.Min(length + 6, 512)))),
                Math.Min(b.Length, length + 6), abort, evidence, frame.CaptureUtc, frame.HardwareNanoseconds));
        if ((b[5] & 0x0F) != 3) return;
        // Reserved bits set, or a length that cannot fit, means the frame cannot be placed.
        // Correlation for the channel and mapping continuity for the station are both given up.
        if (length < 2 || length + 6 > b.Length || length + 6 > mailboxLength || (b[5] & 0x80) != 0 || (U16(b, 6) & 0xE00) != 0)
        {
            channels.Remove(key);
            LoseMappings(d.Address, session, frame.Sequence);
            Bad("Malformed mailbox", evidence: "Truncated/invalid CoE header; pending correlation and mapping continuity discarded");
            return;
        }
        // Traffic with a routing address is not decoded, and its channel state is dropped.
        if (U16(b, 2) != 0)
        {
            channels.Remove(key);
            Bad("Routed mailbox unresolved", evidence: "Nonzero mailbox routing address; payload retained without dictionary mutation");
            return;
        }
        if (!channels.TryGetValue(key, out var c))
        {
            // New channels stop at 128, so a flood of distinct keys cannot grow state.
            if (channels.Count >= 128) { Bad("Decoder limit", evidence: "128 mailbox channels; no state admitted"); return; }
            channels[key] = c = new();
        }
        var current = d.Data.AsSpan()[..(length + 6)].ToArray();
        var previous = incoming ? c.LastResponse : c.LastRequest;
        int previousCounter = incoming ? c.ResponseCounter : c.RequestCounter;
        // The same mailbox content read again with the same counter is a repeat and is ignored
        // silently.
        if (previous is not null && counter == previousCounter && current.SequenceEqual(previous)) return;
        // Counter 0 is exempt: different content under the same nonzero counter breaks sequencing,
        // so pending state and mapping values are discarded.
        if (previous is not null && counter == previousCounter && counter != 0)
        {
            c.Transfer = null; c.Info = null; LoseMappings(d.Address, session, frame.Sequence);
            Bad("Mailbox counter reuse", evidence: "Counter reused with different content; no transfer mutation accepted");
            return;
        }
        if (incoming) { c.LastResponse = current; c.ResponseCounter = counter; }
        else { c.LastRequest = current; c.RequestCounter = counter; }
        // Hardware timestamps are compared when both frames carry one (30 s = 30_000_000_000 ns).
        // Otherwise capture wall-clock time is used, once the channel has been active before.
        bool stale = frame.HardwareNanoseconds is { } now && c.LastHardwareNanoseconds is { } then
            ? now > then && now - then > 30_000_000_000
            : c.LastActivity != default && frame.CaptureUtc - c.LastActivity > TimeSpan.FromSeconds(30);
        if (stale && (c.Transfer is not null || c.Info is not null))
        {
            c.Transfer = null; c.Info = null;
            Bad("Pending CoE correlation expired", evidence: "More than 30 timestamp-domain seconds since previous mailbox observation");
        }
        c.LastActivity = frame.CaptureUtc; c.LastHardwareNanoseconds = frame.HardwareNanoseconds;
        // SDO bytes start after the 6-byte mailbox header and the 2-byte CoE header.
        var payload = current.AsSpan()[8..].ToArray();
        // Emergency: the error code goes out in the abort slot and the error register in the
        // evidence text.
        if (service == 1 && incoming) { Bad(payload.Length >= 8 ? "Emergency" : "Malformed emergency", abort: payload.Length < 8 ? null : U16(payload, 0), evidence: payload.Length >= 8 ? $"Error register 0x{payload[2]:X2}; manufacturer bytes preserved in original frame" : "Expected 8 emergency bytes"); return; }
        if (service == 8) { Info(payload, incoming, c, d.Address, session, frame.Sequence, Bad); return; }
        if (service != (incoming ? 3u : 2u) || payload.Length == 0) { Bad("Unsupported CoE service", evidence: "Payload preserved; not used as an SDO value"); return; }
        // The top three bits are the command specifier. Index and subindex follow in bytes 1–3
        // when present.
        byte head = payload[0];
        int scs = head >> 5;
        ushort index = payload.Length >= 4 ? U16(payload, 1) : (ushort)0;
        byte sub = payload.Length >= 4 ? payload[3] : (byte)0;
        if (scs == 4)
        {
            c.Transfer = null;
            Bad(payload.Length >= 8 ? "SDO abort" : "Malformed SDO abort", index, sub, abort: payload.Length < 8 ? null : U32(payload, 4));
            return;
        }
        if (scs >= 5)
        {
            // A block download request to a mapping object is treated as replacing the whole
            // object, because its content is not followed.
            if (!incoming && payload.Length >= 4) Dirty(d.Address, index, sub, true, null, session, frame.Sequence);
            c.Transfer = null; Bad("Unsupported block SDO", index, sub, evidence: "Not interpreted as a dictionary value"); return;
        }
        if (!incoming && scs is 1 or 2)
        {
            if (payload.Length < 8)
            {
                c.Transfer = null;
                Bad("Malformed SDO initiate", index, sub);
                return;
            }
            // Upload requests must have a zero low nibble. A normal (non-expedited) download may
            // not carry expedited size bits.
            if (scs == 2 && (head & 0xF) != 0 || scs == 1 && (head & 0b10) == 0 && (head & 0b1100) != 0)
            {
                c.Transfer = null;
                Bad("Invalid SDO command flags", index, sub);
                return;
            }
            if (c.Transfer is not null)
                Bad("Pending SDO replaced", c.Transfer.Index, c.Transfer.Sub,
                    evidence: "New initiate request replaced an unfinished transfer");
            // Bit 4 is the complete-access flag.
            var t = new Transfer { Index = index, Sub = sub, Complete = (head & 0x10) != 0, Upload = scs == 2 };
            if (scs == 1)
            {
                if ((head & 2) != 0)
                {
                    if ((head & 1) == 0) { Bad("Unresolved expedited size", index, sub); c.Transfer = null; return; }
                    // Expedited: bits 2–3 count the unused bytes of the four data bytes. Example:
                    // head 0x2F gives 3 unused, so 1 byte is kept.
                    t.Data.AddRange(payload.AsSpan(4, 4 - (head >> 2 & 3)).ToArray()); t.Size = (uint)t.Data.Count;
                }
                else
                {
                    // Normal initiate: a 32-bit size at bytes 4–7, capped at 64 KiB, with any data
                    // after byte 8 as the first part.
                    if ((head & 1) == 0 || U32(payload, 4) > 65536) { Bad("Unresolved SDO size", index, sub); c.Transfer = null; return; }
                    t.Size = U32(payload, 4); t.Data.AddRange(payload.AsSpan(8));
                }
                // Mapping values are voided when the download is requested, even if the slave
                // later aborts it.
                Dirty(d.Address, index, sub, t.Complete, t.Data.ToArray(), session, frame.Sequence);
            }
            c.Transfer = t;
            Bad(scs == 2 ? "SDO upload request" : "SDO download request", index, sub, t.Complete);
            return;
        }
        var x = c.Transfer;
        if (incoming && scs is 2 or 3)
        {
            // The response must match the pending transfer's index, subindex and direction: scs 2
            // answers an upload, scs 3 a download.
            if (payload.Length < 8 || x is null || x.Index != index || x.Sub != sub || x.Upload != (scs == 2))
            { c.Transfer = null; Bad("Unmatched SDO response", index, sub); return; }
            if (scs == 2)
            {
                // A response may not claim complete access that was not requested, and may not set
                // size bits on a normal transfer.
                if ((head & 0x10) != 0 && !x.Complete || (head & 2) == 0 && (head & 0b1100) != 0)
                { c.Transfer = null; Bad("Invalid SDO response flags", index, sub); return; }
                if ((head & 2) != 0)
                {
                    if ((head & 1) == 0) { c.Transfer = null; Bad("Unresolved expedited size", index, sub); return; }
                    x.Data.AddRange(payload.AsSpan(4, 4 - (head >> 2 & 3))); x.Size = (uint)x.Data.Count;
                }
                else
                {
                    if ((head & 1) == 0 || U32(payload, 4) > 65536) { c.Transfer = null; Bad("Unresolved SDO size", index, sub); return; }
                    x.Size = U32(payload, 4); x.Data.AddRange(payload.AsSpan()[8..]);
                }
            }
            // The lifted comparison is false while Size is null. A download answer adds no bytes,
            // so its check uses the data collected from the request.
            if (x.Data.Count > x.Size) { c.Transfer = null; Bad("SDO length mismatch", index, sub); return; }
            if (x.Data.Count == x.Size)
            {
                bool saved = Commit(d.Address, x, x.Upload ? "Observed upload" : "Acknowledged download", session, frame.Sequence);
                c.Transfer = null;
                Bad(saved ? "SDO completed" : "Unresolved dictionary layout/retention", index, sub, x.Complete, evidence: $"Transferred {x.Data.Count} bytes");
            }
            else Bad("SDO segmented transfer", index, sub, x.Complete, evidence: "Awaiting remaining bytes");
            // Segments are accepted only after this point, which ensures the initiate exchange was
            // seen in both directions.
            x.Initialized = true;
            return;
        }
        // A segment with no matched initiate has nothing to attach to.
        if (x is null || !x.Initialized) { c.Transfer = null; Bad("Unmatched SDO segment", evidence: "Initial request/response not observed"); return; }
        int toggle = head >> 4 & 1;
        // The master asks for the next upload segment. The toggle must alternate, and only one
        // request may be outstanding.
        if (!incoming && x.Upload && scs == 3)
        {
            if (toggle != x.Toggle || x.Awaiting) { c.Transfer = null; Bad("SDO toggle/order mismatch", x.Index, x.Sub); return; }
            x.Awaiting = true; Bad("SDO upload segment request", x.Index, x.Sub); return;
        }
        if (x.Upload ? incoming && scs == 0 : !incoming && scs == 0)
        {
            // Upload segments must answer an outstanding request. Download segments must not
            // arrive while the previous one is still unacknowledged.
            if (payload.Length < 8 || toggle != x.Toggle || (x.Upload && !x.Awaiting || !x.Upload && x.Awaiting))
            { c.Transfer = null; Bad("SDO toggle/order mismatch", x.Index, x.Sub); return; }
            bool last = (head & 1) != 0;
            int unused = head >> 1 & 7;
            // Unused-byte counts are valid only on the last segment, and only in the minimum
            // 8-byte payload.
            if (!last && unused != 0 || payload.Length > 8 && unused != 0)
            { c.Transfer = null; Bad("Invalid SDO segment padding", x.Index, x.Sub); return; }
            // Example: an 8-byte payload with 3 unused bytes keeps 4 data bytes; longer payloads
            // keep all bytes after the command byte.
            var data = payload.AsSpan(1, payload.Length - 1 - (payload.Length == 8 ? unused : 0)).ToArray();
            if (x.Data.Count + data.Length > 65536 || x.Size is { } total && x.Data.Count + data.Length > total)
            { c.Transfer = null; Bad("SDO length mismatch", x.Index, x.Sub); return; }
            x.Last = last;
            // A download segment is held in Segment and joins Data only when the slave's
            // acknowledgment with the same toggle arrives.
            if (x.Upload) { x.Data.AddRange(data); x.Awaiting = false; }
            else { x.Segment = data; x.Awaiting = true; Bad("SDO download segment request", x.Index, x.Sub); return; }
        }
        else if (incoming && !x.Upload && scs == 1 && x.Awaiting && toggle == x.Toggle)
        { x.Data.AddRange(x.Segment!); x.Segment = null; x.Awaiting = false; }
        else { c.Transfer = null; Bad("Unmatched SDO segment", x.Index, x.Sub); return; }
        // Last is set from the final segment itself. For downloads the commit therefore waits for
        // that segment's acknowledgment.
        if (x.Last)
        {
            bool saved = Commit(d.Address, x, x.Upload ? "Observed upload" : "Acknowledged download", session, frame.Sequence);
            c.Transfer = null;
            Bad(saved ? "SDO completed" : "SDO length/layout/retention unresolved", x.Index, x.Sub, x.Complete, evidence: $"Transferred {x.Data.Count} bytes");
            return;
        }
        // The toggle flips only after a non-final segment is fully accepted.
        x.Toggle ^= 1; Bad("SDO segment accepted", x.Index, x.Sub);
    }
    /// <summary>
    /// Handles SDO Information: byte 0 is the opcode plus an incomplete flag, byte 1 is reserved,
    /// and bytes 2–3 count the fragments left.
    /// </summary>
    void Info(byte[] p, bool incoming, Channel c, ushort station, int session, long frame, Action<string, ushort?, byte?, bool, uint?, string> emit)
    {
        if (p.Length < 4) { c.Info = null; emit("Malformed SDO Information", null, null, false, null, ""); return; }
        if (p[1] != 0) { c.Info = null; emit("Malformed SDO Information reserved byte", null, null, false, null, ""); return; }
        int op = p[0] & 0x7F;
        // A set incomplete bit or a nonzero fragment count both mean the message spans several
        // mailboxes. Such messages are not reassembled.
        bool fragment = (p[0] & 0x80) != 0 || U16(p, 2) != 0;
        if (!incoming && op is 1 or 3 or 5)
        {
            if (fragment) { c.Info = null; emit("Fragmented SDO Information request unresolved", null, null, false, null, ""); return; }
            if (p.Length < (op == 5 ? 8 : 6)) { c.Info = null; emit("Malformed SDO Information request", null, null, false, null, ""); return; }
            // Remembers which object list, object or entry was asked for. The first two opcodes
            // need 6 bytes and the entry request needs 8.
            c.Info = (op, U16(p, 4), op == 5 ? p[6] : (byte)0);
            emit("SDO Information request", op == 1 ? null : U16(p, 4), op == 5 ? p[6] : null, false, null, "");
            return;
        }
        if (!incoming) { emit("Unsupported SDO Information", null, null, false, null, ""); return; }
        if (op == 7) { c.Info = null; emit("SDO Information error", null, null, false, p.Length >= 8 ? U32(p, 4) : null, ""); return; }
        if (fragment) { c.Info = null; emit("Fragmented SDO Information unresolved", null, null, false, null, "Payload retained; names not inferred from partial description"); return; }
        var expected = c.Info;
        c.Info = null;
        // A response consumes the pending request either way. Object-list answers are not checked
        // by index, while entry answers must also match the subindex and carry the 14-byte fixed
        // part.
        if (expected is null || op != expected.Value.Target + 1 || p.Length < 6 || (op != 2 && U16(p, 4) != expected.Value.Index ||
            (op == 6 && (p.Length < 14 || p[6] != expected.Value.Sub))))
        { emit("Unmatched SDO Information response", null, null, false, null, ""); return; }
        if (op == 4 && p.Length >= 10)
        {
            // An object description's name starts at byte 10 and is kept on the sub 0 entry.
            var e = Find(station, U16(p, 4), 0);
            if (e is not null)
            {
                e.Name = Text(p, 10);
                e.Frame = frame;
                Version++;
                Notify(station, U16(p, 4), 0, e, session);
            }
        }
        else if (op == 6)
        {
            // Bit 3 of value info adds 4 bytes; bits 4–6 each add one value of the entry's byte
            // width. Example: 16 bits with 0x38 gives 4 + 2 + 2 = 6, so the name starts at 20.
            int bits = U16(p, 10), optional = (p[7] & 8) != 0 ? 4 : 0, bytes = (bits + 7) / 8;
            foreach (int bit in new[] { 0x10, 0x20, 0x40 })
                if ((p[7] & bit) != 0) optional += bytes;
            if (14 + optional > p.Length)
            {
                emit("Malformed SDO Information optional values", U16(p, 4), p[6], false, null, "");
                return;
            }
            var e = Find(station, U16(p, 4), p[6]);
            if (e is not null)
            {
                e.Name = Text(p, 14 + optional);
                e.Type = TypeName(U16(p, 8));
                e.Bits = bits;
                e.Frame = frame;
                Version++;
                Notify(station, U16(p, 4), p[6], e, session);
            }
        }
        emit("SDO Information response", op == 2 ? null : U16(p, 4), op == 6 ? p[6] : null, false, null, "");
    }
    /// <summary>
    /// Decodes at most 512 bytes as UTF-8 and cuts at the first NUL.
    /// </summary>
    static string Text(byte[] data, int start)
    {
        var s = System.Text.Encoding.UTF8.GetString(data, start, Math.Min(512, data.Length - start));
        int zero = s.IndexOf('\0');
        return zero < 0 ? s : s[..zero];
    }
    /// <summary>
    /// Names the basic CoE data type codes; any other code is shown as its hex value.
    /// </summary>
    public static string TypeName(ushort type) => type switch
    {
        0x0001 => "BOOL",
        0x0002 => "SINT",
        0x0003 => "INT",
        0x0004 => "DINT",
        0x0005 => "USINT",
        0x0006 => "UINT",
        0x0007 => "UDINT",
        0x0008 => "REAL",
        0x0011 => "LREAL",
        0x0015 => "LINT",
        0x001B => "ULINT",
        _ => $"CoE type 0x{type:X4}"
    };
}
