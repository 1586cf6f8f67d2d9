/*
 * Follows a CCP or XCP measurement setup passively by watching master command frames and slave
 * responses on CAN. It turns the acknowledged DAQ lists into DBC-style message descriptors.
 * Observe keeps each master command in pending until the next positive or error response on the
 * slave identifier arrives. CommitCcp or CommitXcp then applies that command to the lists and the
 * DAQ pointer. Publish rebuilds Messages and Status from that state after each change, so only
 * device-acknowledged setup is decoded. Malformed, interleaved or unsupported traffic goes through
 * Invalidate, whose reason stays in Status until Reset clears it.
 */
using System.Globalization;

namespace CanCommunication;

internal sealed class PassiveCalibrationSession
{
    /// <summary>
    /// One DAQ list rebuilt from setup commands. Entries is keyed by odt * 256 + entry index, and
    /// EntryCounts by ODT number, which Publish checks only for XCP. FirstPid stays -1 until a CCP
    /// list-setup response or an XCP start response supplies it, and Publish skips the list until
    /// then.
    /// </summary>
    private sealed class Daq
    {
        internal int OdtCount;
        internal int Mode;
        internal bool Running;
        internal bool Selected;
        internal bool ModeKnown;
        /// <summary>
        /// CAN identifier text the list's packets use; it starts as the A2L per-list identifier or
        /// falls back to the slave identifier.
        /// </summary>
        internal string Id;
        internal int FirstPid = -1;
        internal readonly Dictionary<int, Entry> Entries = [];
        internal readonly Dictionary<int, int> EntryCounts = [];
    }

    private sealed class Entry
    {
        internal uint Address;
        internal byte Extension;
        internal int Size;
    }

    private readonly A2lDescriptor description;
    /// <summary>
    /// Copy of the last master command still awaiting its response; a further command while this is
    /// set counts as interleaving and invalidates the session.
    /// </summary>
    private byte[]? pending;
    private bool connected;
    /// <summary>
    /// Starts from the description and is overwritten by the XCP connect response; Read and Publish
    /// use it for multi-byte values.
    /// </summary>
    private bool bigEndian;
    /// <summary>
    /// For CCP both flags start true; XCP needs the two info responses before Publish maps any
    /// list.
    /// </summary>
    private bool processorKnown;
    private bool resolutionKnown;
    /// <summary>
    /// Cleared by each command that reshapes allocation, so Write cannot place an entry from a
    /// stale pointer.
    /// </summary>
    private bool pointerKnown;
    private int daqPointer;
    private int odtPointer;
    private int entryPointer;
    private string? problem;
    /// <summary>
    /// Keyed by DAQ list number; List caps it at 128 lists.
    /// </summary>
    private readonly Dictionary<int, Daq> lists = [];

    internal PassiveCalibrationSession(A2lDescriptor description)
    {
        this.description = description;
        // Reset runs Publish, so Status and Messages are non-null once construction ends.
        Reset();
    }

    internal string Status { get; private set; }
    internal List<DbcMessageDescriptor> Messages { get; private set; }

    /// <summary>
    /// Unlike Invalidate, this also clears problem and restores the byte order and info flags from
    /// the description.
    /// </summary>
    internal void Reset()
    {
        lists.Clear();
        pending = null;
        connected = false;
        pointerKnown = false;
        bigEndian = description.BigEndian;
        processorKnown = description.Ccp;
        resolutionKnown = description.Ccp;
        problem = null;
        Publish();
    }

    /// <summary>
    /// Builds an unsigned value from size bytes in the session byte order; bytes 0x12 0x34 give
    /// 0x3412 little-endian or 0x1234 big-endian.
    /// </summary>
    private uint Read(byte[] data, int offset, int size)
    {
        uint value = 0;
        for (var i = 0; i < size; i++)
            value |= (uint)data[offset + i] << 8 * (bigEndian ? size - 1 - i : i);
        return value;
    }
    /// <summary>
    /// Creates a missing list on first reference; the FormatException past 128 lists reaches
    /// Observe's catch and invalidates the session.
    /// </summary>
    private Daq List(int number)
    {
        if (!lists.TryGetValue(number, out var list))
        {
            if (lists.Count >= 128)
                throw new FormatException("More than 128 DAQ lists.");
            description.DaqIds.TryGetValue(number, out var id);
            lists.Add(number, list = new Daq { Id = id ?? description.SlaveId });
        }
        return list;
    }

    private void Need(byte[] data, int size)
    {
        if (data.Length < size)
            throw new FormatException("Truncated CCP/XCP setup packet.");
    }

    /// <summary>
    /// Drops all DAQ state and the connection, so decoding stays off until a new connect command is
    /// seen.
    /// </summary>
    private void Invalidate(string reason)
    {
        lists.Clear();
        pointerKnown = false;
        connected = false;
        pending = null;
        problem = reason;
        Publish();
    }

    /// <summary>
    /// Returns true exactly when Publish has rerun and Messages or Status may have changed; frames
    /// that leave published state untouched return false.
    /// </summary>
    internal bool Observe(CanRxMessage frame)
    {
        if (frame.IsRemote || frame.RawBytes is not { Length: > 0 } raw)
            return false;
        var bytes = raw;
        if (frame.MessageId != description.MasterId && frame.MessageId != description.SlaveId)
            return false;
        try
        {
            if (frame.MessageId == description.MasterId)
            {
                // The connect command is 1 for CCP and 255 for XCP; it restarts tracking, and
                // connected becomes true only when its response commits.
                if (bytes[0] == (description.Ccp ? 1 : 255))
                {
                    Reset();
                    pending = (byte[])bytes.Clone();
                    return true;
                }
                // Commands before an acknowledged connect are not tracked.
                if (!connected)
                    return false;
                // The previous command got no response, so its outcome on the device is unknown.
                if (pending != null)
                {
                    Invalidate("Missing response/interleaved commands; restart measurement setup.");
                    return true;
                }
                pending = (byte[])bytes.Clone();
                var code = bytes[0];
                // Any reconfiguration command immediately invalidates the acknowledged
                // start. A later response cannot legitimise device-side interleaving.
                var startSensitive = description.Ccp
                    ? code is 20 or 21 or 22 or 7
                    : code is 227 or 226 or 225 or 224 or 214 or 213 or 212 or 211 or 254 or 242 or 235 or 199 or 197 or 192;
                // These commands stop every list at once, before any response, because the running
                // layout may no longer match what was recorded.
                if (startSensitive)
                {
                    foreach (var list in lists.Values)
                        list.Running = false;
                    Publish();
                    return true;
                }
                return false;
            }
            // Only responses are consumed: 255 is positive, and XCP also uses 254 for errors; data
            // packets and other slave frames fall through.
            if (bytes[0] != 255 && (description.Ccp || bytes[0] != 254))
                return false;
            if (pending == null)
                return false;
            // Pending is cleared before committing, so a throwing commit leaves nothing pending.
            var command = pending;
            pending = null;
            if (description.Ccp)
            {
                // CCP echoes the command counter from command byte 1 in response byte 2.
                Need(bytes, 3); Need(command, 2);
                if (bytes[2] != command[1])
                {
                    Invalidate("CCP response counter mismatch; restart measurement setup.");
                    return true;
                }
                // A nonzero return code means the command was not applied; the pointer is
                // forgotten so further writes need a new pointer command.
                if (bytes[1] != 0)
                {
                    pointerKnown = false;
                    Publish();
                    return true;
                }
                CommitCcp(command, bytes);
            }
            else
            {
                // An XCP error response is handled like a failed CCP command: nothing is committed
                // and the pointer is forgotten.
                if (bytes[0] == 254)
                {
                    pointerKnown = false;
                    Publish();
                    return true;
                }
                CommitXcp(command, bytes);
            }
            Publish();
            return true;
        }
        catch (Exception ex) when (ex is FormatException or OverflowException)
        {
            // Both exception kinds discard all DAQ state, and the exception message becomes the
            // reason shown in Status.
            Invalidate(ex.Message);
            return true;
        }
    }

    /// <summary>
    /// Limits keep a pointer within 252 ODTs and 7 entries per ODT, one classic 8-byte frame minus
    /// the PID byte; List creates the target list if needed.
    /// </summary>
    private void SetPointer(int list, int odt, int entry)
    {
        if (odt > 251 || entry > 6)
            throw new FormatException("DAQ pointer exceeds classic-CAN limits.");
        List(list);
        daqPointer = list;
        odtPointer = odt;
        entryPointer = entry;
        pointerKnown = true;
    }

    /// <summary>
    /// Each write fills the entry under the pointer and then advances it. With the pointer at ODT 2
    /// entry 0, writes of sizes 1, 2 and 4 store keys 512, 513 and 514 and leave entryPointer at 3.
    /// The total across all lists is capped at 4096 entries.
    /// </summary>
    private void Write(int size, byte extension, uint address)
    {
        if (!pointerKnown || entryPointer > 6 || size < 1 || size > 7)
            throw new FormatException("Missing DAQ pointer or unsupported DAQ entry size.");
        if (lists.Values.Sum(l => l.Entries.Count) >= 4096)
            throw new FormatException("DAQ entry limit exceeded.");
        var list = List(daqPointer);
        list.Entries[odtPointer * 256 + entryPointer] = new Entry { Address = address, Extension = extension, Size = size };
        entryPointer++;
    }

    private void CommitXcp(byte[] command, byte[] response)
    {
        if (command[0] == 0xFF)
        {
            // The connect response is rejected unless command byte 1 is 0, response byte 1 has bit
            // 2 set, response byte 2 has bits 1 and 2 clear, and response byte 3 is at least 8;
            // bit 0 of response byte 2 selects big-endian.
            Need(command, 2); Need(response, 8);
            if (command[1] != 0 || (response[2] & 0x06) != 0 || response[3] < 8 || (response[1] & 0x04) == 0)
                throw new FormatException("Only normal XCP DAQ with byte address granularity is supported.");
            bigEndian = (response[2] & 1) != 0; connected = true; return;
        }
        // Any other response before an acknowledged connect is ignored.
        if (!connected) return;
        switch (command[0])
        {
            // This response is accepted only with the top two bits of bytes 1 and 7 clear, and it
            // marks the processor information as known.
            case 0xDA: Need(response, 8); if ((response[7] & 0xC0) != 0 || (response[1] & 0xC0) != 0) throw new FormatException("Relative/overload XCP identification is not supported."); processorKnown = true; break;
            // This response must report 1 in byte 1 before the resolution is known.
            case 0xD9: Need(response, 8); if (response[1] != 1) throw new FormatException("Only byte-granular XCP DAQ entries are supported."); resolutionKnown = true; break;
            // Removes one list whose 16-bit number comes from command bytes 2 and 3.
            case 0xE3: Need(command, 4); lists.Remove((int)Read(command, 2, 2)); pointerKnown = false; break;
            case 0xD6: case 0xD5: lists.Clear(); pointerKnown = false; break;
            // Sets a list's ODT count from byte 4 and discards its entries, entry counts and first
            // PID.
            case 0xD4: Need(command, 5); var b = List((int)Read(command, 2, 2)); b.OdtCount = command[4]; b.Entries.Clear(); b.EntryCounts.Clear(); b.FirstPid = -1; pointerKnown = false; break;
            case 0xD3:
                Need(command, 6); var d = List((int)Read(command, 2, 2));
                if (command[5] > 7)
                    throw new FormatException("Too many classic-CAN ODT entries.");
                // Records the declared entry count for ODT byte 4, up to 7, and drops entries
                // already written to that ODT.
                d.EntryCounts[command[4]] = command[5];
                foreach (var key in d.Entries.Keys.Where(k => k / 256 == command[4]).ToArray()) d.Entries.Remove(key);
                pointerKnown = false;
                break;
            // The list number is in bytes 2–3, the ODT in byte 4 and the entry in byte 5.
            case 0xE2: Need(command, 6); SetPointer((int)Read(command, 2, 2), command[4], command[5]); break;
            // Byte 1 must be 0xFF. Size is byte 2, extension byte 3 and the address bytes 4–7 in
            // session byte order.
            case 0xE1: Need(command, 8); if (command[1] != 0xFF) throw new FormatException("Bitwise XCP DAQ is not supported."); Write(command[2], command[3], Read(command, 4, 4)); break;
            // Mode bits in 0x32 are rejected; ModeKnown is then required before this list can be
            // started.
            case 0xE0: Need(command, 8); if ((command[1] & 0x32) != 0) throw new FormatException("Timestamped, STIM or PID-off DAQ is not supported."); var m = List((int)Read(command, 2, 2)); m.Mode = command[1]; m.ModeKnown = true; break;
            // Mode 0 stops the list, 1 starts it and 2 selects it for a later synchronous command;
            // the first PID comes from response byte 1.
            case 0xDE:
                Need(command, 4); Need(response, 2); var s = List((int)Read(command, 2, 2));
                if (command[1] > 2) throw new FormatException("Unsupported XCP DAQ start mode.");
                if (!s.ModeKnown) throw new FormatException("Missing XCP SET_DAQ_LIST_MODE; restart complete measurement setup.");
                s.FirstPid = response[1]; s.Running = command[1] == 1; s.Selected = command[1] == 2; break;
            // Mode 0 stops every list, 1 starts the selected lists and 2 stops them; selection is
            // cleared for every list either way.
            case 0xDD:
                Need(command, 2);
                if (command[1] > 2)
                    throw new FormatException("Unsupported XCP synchronous start mode.");
                foreach (var l in lists.Values)
                {
                    if (command[1] == 0 || l.Selected)
                        l.Running = command[1] == 1;
                    l.Selected = false;
                }
                break;
            // These XCP commands could change DAQ configuration or memory/layout
            // state. Require a full new acknowledged setup instead of guessing.
            case 0xEB: case 0xF2: case 0xC0: case 0xC5: case 0xC7:
                throw new FormatException("Unsupported XCP layout/page/packed-mode command; restart measurement setup.");
            // This command resets the whole session.
            case 0xFE: Reset(); break;
        }
    }

    private void CommitCcp(byte[] command, byte[] response)
    {
        Need(command, 2);
        // The connect command must carry at least 4 bytes before the session counts as connected.
        if (command[0] == 1)
        {
            Need(command, 4); connected = true; return;
        }
        if (!connected) return;
        switch (command[0])
        {
            case 7: Reset(); break;
            // List number is byte 2; the response gives the ODT count in byte 3 and the first PID
            // in byte 4. The identifier in bytes 4–7 is passed to A2lDescriptor.CanId as decimal
            // text, and one equal to the master identifier is rejected.
            case 20:
                Need(command, 8); Need(response, 5);
                var list = List(command[2]);
                list.Entries.Clear(); list.OdtCount = response[3]; list.FirstPid = response[4];
                list.Id = A2lDescriptor.CanId(Read(command, 4, 4).ToString(CultureInfo.InvariantCulture));
                if (list.Id == description.MasterId)
                    throw new FormatException("CCP DAQ identifier overlaps commands.");
                pointerKnown = false; break;
            // The list is in byte 2, the ODT in byte 3 and the entry in byte 4.
            case 21: Need(command, 5); SetPointer(command[2], command[3], command[4]); break;
            // Size is byte 2, extension byte 3 and the address bytes 4–7.
            case 22: Need(command, 8); Write(command[2], command[3], Read(command, 4, 4)); break;
            // Mode is byte 2, where 0 stops, 1 starts and 2 selects. The list is byte 3 and the
            // last ODT byte 4. The ODT count shrinks to the last ODT plus one, so a count of 5
            // with last ODT 2 becomes 3, and entries in ODTs 3 and 4 count as unmapped.
            case 6:
                Need(command, 8);
                var start = List(command[3]);
                if (command[2] > 2 || command[4] >= start.OdtCount)
                    throw new FormatException("Invalid CCP DAQ start/last ODT.");
                start.OdtCount = command[4] + 1; start.Running = command[2] == 1; start.Selected = command[2] == 2;
                break;
            // Mode 0 stops every list and 1 starts the selected ones; selection is cleared for all
            // lists.
            case 8:
                Need(command, 3);
                if (command[2] > 1)
                    throw new FormatException("Unsupported CCP synchronous start mode.");
                foreach (var l in lists.Values)
                {
                    if (command[2] == 0 || l.Selected)
                        l.Running = command[2] == 1;
                    l.Selected = false;
                }
                break;
            case 17:
                throw new FormatException("CCP calibration-page changes require fresh setup.");
            // These commands are acknowledged without changing tracked state.
            case 18: case 19: break;
        }
    }

    /// <summary>
    /// Rebuilds every descriptor from scratch. Only running lists with a first PID are included,
    /// and for XCP the processor and resolution information must also be known.
    /// </summary>
    private void Publish()
    {
        var messages = new Dictionary<string, DbcMessageDescriptor>();
        var signalCount = 0;
        var unmapped = 0;
        var ids = new HashSet<string>();
        foreach (var pair in lists.OrderBy(p => p.Key))
        {
            var list = pair.Value;
            if (!list.Running || list.FirstPid < 0 || !processorKnown || !resolutionKnown) continue;
            // Identifier conflicts make the complete DAQ/PID mapping ambiguous.
            // Fail closed for every list rather than exposing the first overlap.
            for (var odt = 0; odt < list.OdtCount; odt++)
            {
                // Each ODT uses PID FirstPid + odt. If list 0 has PIDs 0–2 and list 1 on the same
                // identifier starts at 2, PID 2 repeats and Messages is emptied.
                var pid = list.FirstPid + odt;
                if (pid >= 252 || !ids.Add(list.Id + ":" + pid))
                {
                    Messages = [];
                    Status = "A2L: ambiguous/invalid DAQ packet identifiers; restart setup.";
                    return;
                }
            }
            // Entries are grouped per ODT and processed in ascending ODT order.
            foreach (var pair3 in list.Entries.GroupBy(e => e.Key / 256).OrderBy(g => g.Key))
            {
                var odt = pair3.Key;
                var pid = list.FirstPid + odt;
                if (list.OdtCount == 0 || odt >= list.OdtCount || pid >= 252)
                {
                    unmapped++;
                    continue;
                }
                var raw = pair3.OrderBy(e => e.Key % 256).ToList();
                // Fail closed rather than decoding a PID from truncated setup:
                // all declared entries must be present and fit one classic frame.
                if (!description.Ccp
                    && (!list.EntryCounts.TryGetValue(odt, out var expected)
                        || expected != raw.Count))
                {
                    unmapped++;
                    continue;
                }
                // Entry indexes must run 0, 1, 2 and so on without gaps, and their sizes must fit
                // the 7 bytes after the PID byte.
                if (raw.Where((e, i) => e.Key % 256 != i).Any()
                    || raw.Sum(e => e.Value.Size) > 7)
                {
                    unmapped++;
                    continue;
                }
                // Lists sharing an identifier share one 8-byte message.
                if (!messages.TryGetValue(list.Id, out var message))
                    messages[list.Id] = message = new DbcMessageDescriptor { MessageID = list.Id, MessageName = description.Ccp ? "CCP measurements" : "XCP measurements", Dlc = 8 };
                // Byte 0 carries the PID, and each signal below is multiplexed on exactly its
                // ODT's PID.
                var selector = new DbcSignalDescriptor { StartBit = 0, Length = 8, ByteOrder = "LSB", MessageDescriptor = message };
                // Byte offset of the next entry; byte 0 is taken by the PID.
                int ch = 1;
                foreach (var pair2 in raw)
                {
                    var entry = pair2.Value;
                    // An entry may match several measurements, each becoming its own signal at the
                    // same offset; no match counts as unmapped.
                    var matches = description.Find(entry.Address, entry.Extension, entry.Size).ToList();
                    if (matches.Count == 0) unmapped++;
                    foreach (var measurement in matches)
                    {
                        if (signalCount >= 4096)
                        {
                            Messages = [];
                            Status = "A2L: decoded signal limit exceeded (4096); decoding unavailable.";
                            return;
                        }
                        // A measurement's own byte order wins, and the session order applies only
                        // when none is given.
                        var msb = measurement.Order == "MSB_FIRST" || (measurement.Order == null && bigEndian);
                        // MSB signals start at bit 7 of their first byte, LSB signals at bit 0, so
                        // offset 3 gives 31 or 24. Length comes from the measurement, not the
                        // entry size.
                        var signal = new DbcSignalDescriptor
                        {
                            MessageDescriptor = message,
                            SignalName = measurement.Name + " [DAQ " + pair.Key + ", ODT " + odt + "]",
                            StartBit = ch * 8 + (msb ? 7 : 0), Length = measurement.Bytes * 8,
                            ByteOrder = msb ? "MSB" : "LSB", Signed = measurement.Signed,
                            DataType = measurement.Type, Factor = measurement.Factor,
                            Offset = measurement.Offset, Unit = measurement.Unit
                        };
                        signal.MultiplexConditions.Add(new DbcMultiplexCondition { Selector = selector, Ranges = [new DbcMultiplexRange { Minimum = (ulong)pid, Maximum = (ulong)pid }] });
                        message.SignalDescriptors.Add(signal);
                        signalCount++;
                    }
                    // The offset advances by the entry size whether or not anything matched.
                    ch += entry.Size;
                }
            }
        }
        Messages = [.. messages.Values];
        // A stored problem replaces the mapping count in the text, while the unsupported and
        // unmapped counts are still appended.
        Status = "A2L (experimental, real-device verification pending): " + (problem ?? (signalCount == 0 ? "waiting for complete acknowledged CCP/XCP setup and DAQ start; listen before measurement configuration." : signalCount + " measurement mapping(s).")) + (description.Unsupported > 0 || unmapped > 0 ? " Unsupported definitions: " + description.Unsupported + "; unmapped entries/layouts: " + unmapped + "." : "");
    }
}
