/*
 * Rebuilds Modbus request/reply pairs from passively captured TCP segments or serial bytes, and
 * keeps the latest coil and register values seen per flow session. FeedTcp reassembles each TCP
 * direction in sequence order and AppendTcp cuts MBAP frames from it. FeedSerial buffers bytes for
 * ParseAscii or ParseRtu. Every frame reaches Observe, which pairs requests with replies through
 * the flow's Pending table and updates values through Set and Mark. Invalidate and Gap relabel
 * values and raise NaN samples. All state sits under one lock; each feed calls Tick first for
 * expiry, and after Stop every feed returns at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Common;
using Common_DataTypes;
using CommunicationSimulator.Modbus;

namespace CommunicationSimulator.Sniffing
{
    /// <summary>
    /// Passive Modbus observer. It never emits frames and uses only supplied raw captured bytes/timestamps.
    /// Missing traffic is represented as gaps (its Sample event supplies non-finite points).
    /// Values are latest observations keyed by flow session/unit/area/address and are deliberately bounded.
    /// </summary>
    public sealed class ModbusPassiveDecoder : IPassiveCaptureDecoder
    {
        /// <summary>
        /// MaxBuffer caps both a direction's contiguous byte buffer and the total bytes held in its
        /// out-of-order queue.
        /// </summary>
        public const int MaxFlows = 128, MaxValues = 4096, MaxTransactions = 10000, MaxBuffer = 65536;
        /// <summary>
        /// gate is a Monitor lock, which is reentrant, so FeedTcp and FeedSerial can call Tick
        /// while already holding it. values keys have the form "name #session/unit/area/address".
        /// </summary>
        readonly object gate = new(); readonly Dictionary<string, Flow> flows = new(); readonly Dictionary<string, SniffValue> values = new();
        /// <summary>
        /// valueOrder keeps value keys in first-insertion order, so eviction in Set removes the
        /// oldest address entry.
        /// </summary>
        readonly Queue<string> valueOrder = new(); readonly Queue<SniffTransaction> transactions = new(); readonly Queue<string> messages = new();
        readonly EthernetDecodeProtocol ethernet; readonly SerialDecodeProtocol serial; readonly int port, clientChannel; readonly string serverIp;
        /// <summary>
        /// session is static, so session numbers are unique across every decoder in the process;
        /// each increment goes through Interlocked.
        /// </summary>
        static long session; long droppedMessages; bool stopped;
        public event Action<SniffSample> Sample;
        public ModbusPassiveDecoder(EthernetDecodeProtocol ethernet, SerialDecodeProtocol serial, int port = 502, string serverIp = "", int clientChannel = 1)
        {
            // The serial channel is restricted to 1 or 2 because FeedSerial reads the matching
            // channel as requests and any other channel as replies.
            if (port < 1 || port > 65535 || clientChannel is not (1 or 2)) throw new ArgumentException("Use TCP port 1–65535 and client serial channel 1 or 2.");
            if (!string.IsNullOrWhiteSpace(serverIp) && !IPAddress.TryParse(serverIp, out _)) throw new ArgumentException("Server IP must be empty or an IP address.");
            // A server IP is parsed and formatted again so it can be compared as text with the
            // addresses in captured chunks; empty matches any server.
            this.ethernet = ethernet; this.serial = serial; this.port = port; this.serverIp = string.IsNullOrWhiteSpace(serverIp) ? "" : IPAddress.Parse(serverIp).ToString(); this.clientChannel = clientChannel;
        }
        public SniffValue[] Values { get { lock (gate) return values.Values.ToArray(); } }
        public SniffTransaction[] Transactions { get { lock (gate) return transactions.ToArray(); } }
        public int FlowCount { get { lock (gate) return flows.Count; } }
        /// <summary>
        /// Drains and clears the queue. If Note dropped entries, a single count line goes first and
        /// the counter is reset.
        /// </summary>
        public string[] DrainMessages() { lock (gate) { var r = messages.ToList(); messages.Clear(); if (droppedMessages > 0) { r.Insert(0, "Modbus sniffer: " + droppedMessages + " activity messages omitted by bounded display queue."); droppedMessages = 0; } return r.ToArray(); } }
        /// <summary>
        /// Caller must hold gate. At 1024 queued entries the oldest is dropped and counted, so the
        /// display queue never grows beyond that.
        /// </summary>
        void Note(string text) { if (messages.Count == 1024) { messages.Dequeue(); droppedMessages++; } messages.Enqueue("Modbus sniffer: " + text); }
        /// <summary>
        /// History is capped at MaxTransactions by dropping the oldest record. Serial frames pass
        /// tid -1, which leaves the TID text out.
        /// </summary>
        void Transaction(Flow f, byte unit, int tid, byte fc, string result, string detail, DateTime utc)
        {
            var t = new SniffTransaction(utc, f.Name + " #" + f.Session, unit, tid, fc, result, detail);
            if (transactions.Count == MaxTransactions) transactions.Dequeue(); transactions.Enqueue(t);
            Note(t.Utc.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + t.Flow + " unit " + unit + (tid < 0 ? "" : " TID " + tid) + " FC " + fc.ToString("X2") + " " + result + " " + detail);
        }
        /// <summary>
        /// At MaxFlows the flow with the oldest Last time is invalidated and removed before the new
        /// one is added. Each new flow takes a fresh session number, and Last is refreshed on every
        /// call.
        /// </summary>
        Flow Get(string key, DateTime utc)
        {
            if (!flows.TryGetValue(key, out var f)) { if (flows.Count == MaxFlows) { var old = flows.OrderBy(x => x.Value.Last).First(); Invalidate(old.Value, "flow evicted", utc); flows.Remove(old.Key); }
                f = new Flow { Name = key, Session = Interlocked.Increment(ref session) }; flows.Add(key, f); }
            f.Last = utc; return f;
        }
        /// <summary>
        /// Expiry rules: pending requests time out after 5 s, an out-of-order gap unfilled for 2 s
        /// resets that direction, serial partial frames idle 1 s are discarded, and flows idle 2
        /// min are removed.
        /// </summary>
        public void Tick(DateTime utc)
        {
            lock (gate)
            {
                if (stopped) return;
                // Iterates over copies because flows and Pending are changed inside the loops.
                foreach (var e in flows.ToArray())
                {
                    var f = e.Value;
                    foreach (var p in f.Pending.ToArray()) if (utc - p.Value.Utc > TimeSpan.FromSeconds(5)) { Mark(f, p.Value, "timeout", utc); Transaction(f, p.Value.Unit, p.Value.Tid, p.Value.Pdu[0], "timeout", "No captured reply", utc); f.Pending.Remove(p.Key); }
                    // Clearing Next lets the next segment in that direction re-anchor the stream
                    // at its own sequence number.
                    foreach (var d in new[] { f.Client, f.Server }) if (d.Waiting.Count > 0 && utc - d.Gap > TimeSpan.FromSeconds(2)) { Invalidate(f, "TCP gap", utc); d.Waiting.Clear(); d.Buffer.Clear(); d.Next = null; }
                    // Only the serial flow is keyed "Serial"; TCP flow keys always contain " -> ".
                    if (serial != SerialDecodeProtocol.Raw && e.Key == "Serial")
                        foreach (var d in new[] { f.Client, f.Server }) if (d.Buffer.Count > 0 && utc - d.Last > TimeSpan.FromSeconds(1)) { d.Buffer.Clear(); Invalidate(f, "serial partial frame expired", utc); }
                    if (utc - f.Last > TimeSpan.FromMinutes(2)) { Invalidate(f, "idle flow expired", utc); flows.Remove(e.Key); }
                }
            }
        }
        /// <summary>
        /// Idempotent. Once stopped, Tick, FeedTcp and FeedSerial all return without doing
        /// anything.
        /// </summary>
        public void Stop(DateTime utc) { lock (gate) { if (stopped) return; stopped = true; foreach (var f in flows.Values) Invalidate(f, "capture stopped", utc); flows.Clear(); } }
        /// <summary>
        /// Ends every pending request with the given quality, then relabels all values of the
        /// flow's current session and sends NaN samples so plots show a gap.
        /// </summary>
        void Invalidate(Flow f, string quality, DateTime utc)
        {
            foreach (var r in f.Pending.Values) Mark(f, r, quality, utc);
            f.Pending.Clear();
            // Values are matched on "name #session", so entries from earlier sessions with the
            // same flow name keep their labels.
            foreach (var x in values.Where(x => x.Value.Flow == f.Name + " #" + f.Session).ToArray()) { values[x.Key] = x.Value with { Quality = quality }; Gap(x.Value, utc); }
            Note(f.Name + ": " + quality);
        }
        /// <summary>
        /// A NaN is sent only for a side that has held a value.
        /// </summary>
        void Gap(SniffValue v, DateTime utc) { if (v.Client != null) Sample?.Invoke(new(Channel(v, "client"), double.NaN, utc)); if (v.Server != null) Sample?.Invoke(new(Channel(v, "server"), double.NaN, utc)); }
        public static string Channel(SniffValue v, string side) => "Modbus/" + v.Flow + "/unit" + v.Unit + "/" + v.Area + "/" + v.Address + "/" + side;

        public void FeedTcp(PassiveCaptureChunk chunk)
        {
            if (ethernet != EthernetDecodeProtocol.Modbus_TCP) return;
            lock (gate)
            {
                if (stopped) return;
                // Expiry runs before the new chunk, so stale gaps and timeouts are handled first.
                Tick(chunk.Utc);
                bool toServer = chunk.DestinationPort == port && (serverIp == "" || chunk.Destination == serverIp);
                bool fromServer = chunk.SourcePort == port && (serverIp == "" || chunk.Source == serverIp);
                // A chunk that matches both directions or neither (for example both ports equal to
                // port while serverIp is empty) is ignored.
                if (toServer == fromServer) return;
                string server = toServer ? chunk.Destination : chunk.Source, client = toServer ? chunk.Source : chunk.Destination;
                int endpoint = toServer ? chunk.SourcePort : chunk.DestinationPort;
                // The key joins the client endpoint and the server endpoint, so both directions of
                // one connection share one Flow.
                var f = Get(client + ":" + endpoint + " -> " + server + ":" + port, chunk.Utc);
                // A client SYN carrying a new initial sequence number starts a new session and
                // resets both directions. A retransmitted SYN with the same sequence matches f.Syn
                // and resets nothing.
                if (chunk.Syn && toServer && f.Syn != chunk.Sequence) { Invalidate(f, "new TCP session", chunk.Utc); f.Session = Interlocked.Increment(ref session); f.Client.Next = f.Server.Next = null; f.Client.Buffer.Clear(); f.Server.Buffer.Clear(); f.Client.Waiting.Clear(); f.Server.Waiting.Clear(); f.Syn = chunk.Sequence; }
                // SYN uses up one sequence number, so payload in a SYN segment starts at Sequence
                // + 1.
                var d = toServer ? f.Client : f.Server; uint seq = chunk.Sequence + (uint)(chunk.Syn ? 1 : 0);
                var bytes = chunk.CopyBytes();
                // The first segment seen in a direction anchors the expected sequence number.
                d.Next ??= seq;
                if (bytes.Length > 0)
                {
                    foreach (var old in d.Waiting)
                    {
                        // Unsigned subtraction cast to int gives signed distances across 32-bit
                        // wraparound. Example: queued segment at 1010 with 5 bytes and new data at
                        // 1000 with 20 bytes gives offset 10, so bytes[10..15) are compared with
                        // old.Data[0..5).
                        var offset = (int)(old.Sequence - seq); var start = Math.Max(0, offset); var end = Math.Min(bytes.Length, offset + old.Data.Length);
                        for (int i = start; i < end; i++) if (bytes[i] != old.Data[i - offset]) { Invalidate(f, "conflicting TCP overlap", chunk.Utc); d.Waiting.Clear(); d.Buffer.Clear(); d.Next = null; return; }
                    }
                    // delta is the distance from the next expected byte: negative means
                    // retransmitted data, positive means a hole before this segment.
                    int delta = (int)(seq - d.Next.Value);
                    if (delta < 0)
                    {
                        // Drops the already-consumed prefix. Example: Next 1000, seq 990, 30
                        // bytes: drop 10, seq becomes 1000, delta 0, and 20 bytes are appended. A
                        // segment that is entirely old ends up empty.
                        int drop = (int)Math.Min(bytes.Length, -delta);
                        bytes = bytes.Skip(drop).ToArray();
                        seq += (uint)drop;
                        delta = (int)(seq - d.Next.Value);
                    }
                    if (bytes.Length > 0 && delta > 0)
                    {
                        // Any of three limits resets the direction: a hole over MaxBuffer, 32
                        // queued segments, or queued bytes over MaxBuffer.
                        if (delta > MaxBuffer || d.Waiting.Count >= 32 || d.Waiting.Sum(s => s.Data.Length) + bytes.Length > MaxBuffer) { Invalidate(f, "TCP reorder limit", chunk.Utc); d.Waiting.Clear(); d.Buffer.Clear(); d.Next = null; return; }
                        // The first queued segment starts the 2 s gap timer checked in Tick.
                        if (d.Waiting.Count == 0) d.Gap = chunk.Utc;
                        if (!d.Waiting.Any(s => s.Sequence == seq && s.Data.SequenceEqual(bytes))) d.Waiting.Add((seq, bytes));
                    }
                    else if (bytes.Length > 0)
                    {
                        AppendTcp(f, d, toServer, bytes, chunk.Utc);
                        // After in-order data, queued segments that now start at or before Next
                        // are appended with their consumed prefix trimmed. The scan restarts after
                        // each one because Next and Waiting have both changed.
                        bool moved; do
                        {
                            moved = false; foreach (var s in d.Waiting.ToArray())
                            {
                                var skip = (int)(d.Next.Value - s.Sequence);
                                // A negative skip means this segment still lies beyond the hole.
                                if (skip < 0) continue;
                                d.Waiting.Remove(s);
                                if (skip < s.Data.Length) AppendTcp(f, d, toServer, s.Data.Skip(skip).ToArray(), chunk.Utc);
                                moved = true; break;
                            }
                        } while (moved);
                    }
                }
                if (chunk.Fin) if (toServer) f.ClientFin = true; else f.ServerFin = true;
                // A reset, or FIN seen from both sides, closes the session; the flow is removed,
                // and later traffic on the same endpoints creates a new flow with a new session.
                if (chunk.Reset || (f.ClientFin && f.ServerFin)) { Invalidate(f, chunk.Reset ? "TCP reset" : "TCP closed", chunk.Utc); flows.Remove(f.Name); }
            }
        }
        void AppendTcp(Flow f, Direction d, bool request, byte[] bytes, DateTime utc)
        {
            // Next advances even when the buffer overflows below, so sequence tracking stays
            // aligned with the stream.
            d.Next = d.Next + (uint)bytes.Length;
            if (d.Buffer.Count + bytes.Length > MaxBuffer) { Invalidate(f, "TCP buffer limit", utc); d.Buffer.Clear(); return; }
            d.Buffer.AddRange(bytes);
            int skipped = 0;
            while (d.Buffer.Count >= 7)
            {
                // MBAP header: TID (2 bytes), protocol id (2, must be zero), length (2, counting
                // unit plus PDU), unit. Example: len 6 gives total 12 bytes, with a 5-byte PDU
                // after the unit byte.
                int len = d.Buffer[4] << 8 | d.Buffer[5], total = len + 6;
                // A bad header is resynchronized one byte at a time; the bytes skipped are
                // reported once a valid frame follows or the loop ends.
                if (d.Buffer[2] != 0 || d.Buffer[3] != 0 || len < 2 || len > 254) { d.Buffer.RemoveAt(0); skipped++; continue; }
                if (d.Buffer.Count < total) break;
                if (skipped > 0) { Invalidate(f, "invalid MBAP / resynchronizing", utc); Note(skipped + " invalid TCP framing bytes skipped"); skipped = 0; }
                int tid = d.Buffer[0] << 8 | d.Buffer[1];
                byte unit = d.Buffer[6]; var pdu = d.Buffer.Skip(7).Take(len - 1).ToArray(); d.Buffer.RemoveRange(0, total);
                Observe(f, unit, tid, pdu, request, utc);
            }
            if (skipped > 0) { Invalidate(f, "invalid MBAP / resynchronizing", utc); Note(skipped + " invalid TCP framing bytes skipped"); }
        }
        /// <summary>
        /// Serial traffic always shares one flow named "Serial". d.Last feeds the partial-frame
        /// expiry in Tick, and a buffer that would go over MaxBuffer is discarded whole.
        /// </summary>
        public void FeedSerial(int channel, byte[] bytes, DateTime utc) { if (serial == SerialDecodeProtocol.Raw) return; lock (gate) { if (stopped) return; Tick(utc); var f = Get("Serial", utc); bool req = channel == clientChannel; var d = req ? f.Client : f.Server; if (d.Buffer.Count + bytes.Length > MaxBuffer) { Invalidate(f, "serial buffer limit", utc); d.Buffer.Clear(); return; } d.Last = utc; d.Buffer.AddRange(bytes); if (serial == SerialDecodeProtocol.Modbus_ASCII) ParseAscii(f, d, req, utc); else ParseRtu(f, d, req, utc); } }
        /// <summary>
        /// Frames are ':' followed by hex pairs and CR LF. Bytes before ':' are discarded, an
        /// unfinished frame waits unless it is over 513 bytes, and a second ':' before the LF
        /// abandons the earlier start.
        /// </summary>
        void ParseAscii(Flow f, Direction d, bool request, DateTime utc)
        {
            while (d.Buffer.Count > 0)
            {
                int start = d.Buffer.IndexOf((byte)':'); if (start < 0) { d.Buffer.Clear(); Note("ASCII noise skipped"); return; } if (start > 0) d.Buffer.RemoveRange(0, start);
                int end = d.Buffer.IndexOf((byte)'\n'); if (end < 0) { if (d.Buffer.Count > 513) { d.Buffer.Clear(); Invalidate(f, "ASCII frame too long", utc); } return; }
                // buffer[0] is ':' here, so a result above zero means a later frame start before
                // this LF.
                int second = d.Buffer.LastIndexOf((byte)':', end); if (second > 0) { d.Buffer.RemoveRange(0, second); Invalidate(f, "ASCII frame restarted", utc); continue; }
                var raw = d.Buffer.Take(end + 1).ToArray(); d.Buffer.RemoveRange(0, end + 1);
                // The minimum of 9 bytes is ':' plus three hex pairs (unit, function, LRC) plus CR
                // LF; the hex part must have an even length.
                if (raw.Length < 9 || raw[^2] != '\r' || (raw.Length - 3) % 2 != 0 || raw.Length > 513) { Invalidate(f, "invalid ASCII frame", utc); continue; }
                var b = new List<byte>(); bool ok = true;
                for (int i = 1; i < raw.Length - 2; i += 2) if (!byte.TryParse(Encoding.ASCII.GetString(raw, i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var x)) { ok = false; break; } else b.Add(x);
                // The sum of all decoded bytes including the LRC must be zero mod 256. Unit
                // addresses above 247 are rejected.
                if (!ok || b.Sum(x => (int)x) % 256 != 0 || b[0] > 247) { Invalidate(f, "ASCII hex/LRC error", utc); continue; }
                // The PDU excludes the unit byte and the trailing LRC.
                Observe(f, b[0], -1, b.Skip(1).Take(b.Count - 2).ToArray(), request, utc);
            }
        }
        /// <summary>
        /// Returns the whole RTU frame length including unit and the two CRC bytes, 0 when more
        /// bytes are needed to know it, and -1 for a function code it cannot size. Example: FC16
        /// request with byte count 4 gives 9 + 4 = 13; an FC3 reply with count 6 gives 5 + 6 = 11.
        /// </summary>
        static int RtuLength(List<byte> b, bool request)
        {
            if (b.Count < 2) return 0;
            int fc = b[1];
            // An exception reply is unit, function with the high bit set, code and CRC: 5 bytes.
            if (!request && (fc & 0x80) != 0) return 5;
            if (request)
            {
                if (fc is >= 1 and <= 6) return 8;
                if (fc is 15 or 16) return b.Count >= 7 ? 9 + b[6] : 0;
            }
            else
            {
                if (fc is >= 1 and <= 4) return b.Count >= 3 ? 5 + b[2] : 0;
                if (fc is 5 or 6 or 15 or 16) return 8;
            }
            return -1;
        }
        /// <summary>
        /// Finds the first offset from 1 at which a complete frame starts with a sizable function,
        /// unit ≤ 247 and a zero CRC remainder, and returns it; returns 0 when there is none.
        /// </summary>
        static int RtuRecovery(List<byte> buffer, bool request)
        {
            for (int s = 1; s < Math.Min(buffer.Count - 3, 256); s++)
            {
                var c = buffer.Skip(s).Take(256).ToList(); int len = RtuLength(c, request);
                if (len >= 4 && len <= c.Count && len <= 256 && c[0] <= 247 && Protocol.Crc(c.Take(len).ToArray(), len) == 0) return s;
            }
            return 0;
        }
        /// <summary>
        /// Runs the Modbus CRC-16 (init 0xFFFF, reflected polynomial 0xA001) over up to 256 bytes.
        /// The remainder over a frame plus its appended CRC is zero, so the first zero at 4 or more
        /// bytes is taken as the frame length.
        /// </summary>
        static int CrcPrefixLength(List<byte> buffer)
        {
            ushort crc = 0xffff; int n = Math.Min(256, buffer.Count);
            for (int i = 0; i < n; i++)
            {
                crc ^= buffer[i];
                for (int j = 0; j < 8; j++) crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xa001) : (ushort)(crc >> 1);
                if (i >= 3 && crc == 0) return i + 1;
            }
            return 0;
        }
        void ParseRtu(Flow f, Direction d, bool request, DateTime utc)
        {
            int skipped = 0;
            while (d.Buffer.Count >= 4)
            {
                int len = RtuLength(d.Buffer, request);
                if (len == 0) break;
                // For unknown function codes the length is guessed from the CRC. If that fails,
                // the parser tries recovery, then drops one byte once 256 bytes have piled up, and
                // otherwise waits for more data.
                if (len == -1)
                {
                    len = CrcPrefixLength(d.Buffer);
                    if (len == 0)
                    {
                        int recover = RtuRecovery(d.Buffer, request);
                        if (recover > 0) { d.Buffer.RemoveRange(0, recover); skipped += recover; continue; }
                        if (d.Buffer.Count >= 256) { d.Buffer.RemoveAt(0); skipped++; continue; }
                        break;
                    }
                }
                if (len > 256 || d.Buffer[0] > 247) { d.Buffer.RemoveAt(0); skipped++; continue; }
                // The length field may be corrupt, so before waiting it tries to find a valid
                // frame later in the buffer.
                if (d.Buffer.Count < len)
                {
                    int recover = RtuRecovery(d.Buffer, request);
                    if (recover <= 0) break; d.Buffer.RemoveRange(0, recover); skipped += recover; continue;
                }
                if (skipped > 0) { Invalidate(f, "RTU CRC/framing error (" + skipped + " bytes skipped)", utc); skipped = 0; }
                var raw = d.Buffer.Take(len).ToArray();
                // A CRC mismatch drops one byte and retries from the next position.
                if (Protocol.Crc(raw, len) != 0) { d.Buffer.RemoveAt(0); skipped++; continue; }
                d.Buffer.RemoveRange(0, len);
                // The PDU excludes the unit byte and the two CRC bytes.
                Observe(f, raw[0], -1, raw.Skip(1).Take(len - 3).ToArray(), request, utc);
            }
            if (skipped > 0) Invalidate(f, "RTU CRC/framing error (" + skipped + " bytes skipped)", utc);
        }
        static int W(byte[] p, int o) => Protocol.Word(p, o);
        /// <summary>
        /// FC 1, 5 and 15 map to Coils, 2 to Discrete Inputs, 4 to Input Registers, and the rest
        /// (3, 6, 16) to Holding Registers.
        /// </summary>
        static string Area(byte fc) => fc is 1 or 5 or 15 ? "Coils" : fc is 4 ? "Input Registers" : fc is 2 ? "Discrete Inputs" : "Holding Registers";
        /// <summary>
        /// Checks the PDU layout. Reads allow at most 2000 bits or 125 registers within the
        /// 65536-address space. FC5 needs 0x0000 or 0xFF00. For FC15 and FC16 the byte count must
        /// match the quantity (10 coils give 2 bytes, 3 registers give 6) and the PDU length must
        /// be exactly 6 plus that count.
        /// </summary>
        static bool RequestValid(byte[] p)
        {
            if (p.Length < 5) return false;
            int fc = p[0], first = W(p, 1), quantity = W(p, 3);
            if (fc is >= 1 and <= 4) return p.Length == 5 && quantity > 0 && quantity <= (fc <= 2 ? 2000 : 125) && first + quantity <= 65536;
            if (fc == 5) return p.Length == 5 && quantity is 0 or 0xff00;
            if (fc == 6) return p.Length == 5;
            if (fc is 15 or 16) return p.Length >= 6 && quantity > 0 && quantity <= (fc == 15 ? 0x7b0 : 0x7b) && first + quantity <= 65536 && p[5] == (fc == 15 ? (quantity + 7) / 8 : quantity * 2) && p.Length == 6 + p[5];
            return false;
        }
        void Observe(Flow f, byte unit, int tid, byte[] p, bool request, DateTime utc)
        {
            if (p.Length < 1) return;
            byte fc = p[0];
            // Serial frames key on the unit alone, so each unit has one outstanding request. TCP
            // adds the TID: unit 1, TID 5 gives 65541.
            int key = tid < 0 ? unit : unit << 16 | tid;
            if (request)
            {
                if (serial != SerialDecodeProtocol.Raw && tid < 0 && unit == 0 && fc is >= 1 and <= 4) { Transaction(f, unit, tid, fc, "invalid broadcast read", "Serial broadcasts must be writes", utc); return; }
                if (!RequestValid(p)) { Transaction(f, unit, tid, fc, "unsupported/invalid request", "Supported functions: 01–06, 0F, 10", utc); return; }
                var ambiguous = f.Pending.TryGetValue(key, out var previous);
                // The new request is flagged ambiguous, so its reply is discarded instead of being
                // paired with either request.
                if (ambiguous) { Mark(f, previous!, "request replaced / ambiguous", utc); Transaction(f, unit, tid, fc, "request replaced", "Previous request unresolved; replies cannot be assigned safely", utc); }
                // Each flow holds at most 256 pending requests; the oldest is evicted first.
                if (f.Pending.Count >= 256) { var old = f.Pending.OrderBy(x => x.Value.Utc).First(); Mark(f, old.Value, "pending limit", utc); Transaction(f, old.Value.Unit, old.Value.Tid, old.Value.Pdu[0], "pending limit", "Oldest unresolved request evicted", utc); f.Pending.Remove(old.Key); }
                var r = new Request { Pdu = p, Unit = unit, Tid = tid, Utc = utc, Ambiguous = ambiguous };
                // Serial broadcasts expect no reply, so they are never stored as pending.
                if (serial == SerialDecodeProtocol.Raw || tid >= 0 || unit != 0) f.Pending[key] = r;
                if (fc is 5 or 6) Set(f, r, W(p, 1), fc == 5 ? (W(p, 3) != 0 ? 1 : 0) : W(p, 3), true, "requested", utc);
                // FC15 packs coil bits starting at the least significant bit of p[6]; for example
                // coil i = 9 is bit 1 of p[7].
                if (fc is 15 or 16) for (int i = 0; i < W(p,3); i++) Set(f, r, W(p,1)+i, fc==15 ? ((p[6+i/8]>>(i%8))&1) : W(p,6+i*2), true, "requested", utc);
                Transaction(f, unit, tid, fc, serial != SerialDecodeProtocol.Raw && tid < 0 && unit == 0 ? "broadcast request" : "request", "address " + W(p,1) + (fc is 5 or 6 ? "" : " count " + W(p,3)) + " PDU=" + Convert.ToHexString(p), utc);
            }
            else
            {
                if (serial != SerialDecodeProtocol.Raw && tid < 0 && unit == 0) { Transaction(f, unit, tid, fc, "invalid broadcast reply", "No reply is expected", utc); return; }
                if (!f.Pending.TryGetValue(key, out var r)) { Transaction(f, unit, tid, fc, "orphan reply", "No captured request; addresses unknown", utc); return; }
                if (r.Ambiguous) { f.Pending.Remove(key); Mark(f, r, "ambiguous reply", utc); Transaction(f, unit, tid, fc, "ambiguous reply", "Overlapping requests; server values not assigned", utc); return; }
                // A different function keeps the request pending so that a later matching reply
                // can still pair with it.
                if ((fc & 0x7f) != r.Pdu[0]) { Transaction(f, unit, tid, fc, "unmatched function", "Pending request retained", utc); return; }
                if ((fc & 0x80) != 0) { if (p.Length != 2) { Transaction(f, unit, tid, fc, "invalid exception", "", utc); return; } f.Pending.Remove(key); Mark(f, r, "exception " + p[1], utc); Transaction(f, unit, tid, fc, "exception", p[1].ToString(), utc); return; }
                int qty = W(r.Pdu, 3);
                if (fc <= 4)
                {
                    // Example: 3 registers need 6 data bytes, so the reply PDU must be 8 bytes
                    // with p[1] = 6. Values are set on the server side only after that check
                    // passes.
                    int bytes = fc <= 2 ? (qty + 7) / 8 : qty * 2; bool ok = p.Length == 2 + bytes && p[1] == bytes;
                    if (ok) for (int i = 0; i < qty; i++) Set(f, r, W(r.Pdu,1)+i, fc<=2 ? (p[2+i/8]>>(i%8))&1 : W(p,2+i*2), false, "observed", utc);
                    if (!ok) { Transaction(f, unit, tid, fc, "invalid response", "Length/count/echo mismatch; request retained", utc); return; }
                }
                else
                {
                    // A write reply must repeat the first five PDU bytes of the request: function,
                    // address, and quantity or value.
                    bool ok = p.Length == 5 && p.Take(5).SequenceEqual(r.Pdu.Take(5));
                    if (!ok) { Transaction(f, unit, tid, fc, "invalid response", "Length/count/echo mismatch; request retained", utc); return; }
                    // This quality skips Gap in Mark, so the requested client values stay plotted.
                    Mark(f, r, "write acknowledged (not read-back)", utc);
                }
                f.Pending.Remove(key); Transaction(f, unit, tid, fc, "response", (fc <= 4 ? "observed " + qty + " values at address " + W(r.Pdu,1) : "write acknowledged; no read-back inferred") + " PDU=" + Convert.ToHexString(p), utc);
            }
        }
        /// <summary>
        /// Creates the entry on first sight, evicting the oldest-inserted address with a gap sample
        /// when the table holds MaxValues. Then it updates one side, its time, quality and
        /// function, and sends the sample.
        /// </summary>
        void Set(Flow f, Request r, int address, int value, bool client, string quality, DateTime utc)
        {
            string flow = f.Name + " #" + f.Session; string area = Area(r.Pdu[0]); string key = flow + "/" + r.Unit + "/" + area + "/" + address;
            if (!values.TryGetValue(key, out var v)) { if (values.Count == MaxValues) { var old = valueOrder.Dequeue(); Gap(values[old], utc); values.Remove(old); Note("latest-value limit reached (" + MaxValues + "); oldest address entry evicted"); } valueOrder.Enqueue(key); v = new SniffValue(key, flow, r.Unit, area, address, null, null, null, null, quality, r.Pdu[0]); }
            v = client ? v with { Client = value, ClientUtc = utc, Quality = quality, Function = r.Pdu[0] } : v with { Server = value, ServerUtc = utc, Quality = quality, Function = r.Pdu[0] };
            values[key] = v; Sample?.Invoke(new(Channel(v, client ? "client" : "server"), value, utc));
        }
        void Mark(Flow f, Request r, string quality, DateTime utc)
        {
            // FC5 and FC6 cover one address; every other function uses the quantity word.
            string flow = f.Name + " #" + f.Session, area = Area(r.Pdu[0]); int first = W(r.Pdu,1), count = r.Pdu[0] is 5 or 6 ? 1 : W(r.Pdu,3);
            foreach (var x in values.Where(x => x.Value.Flow == flow && x.Value.Unit == r.Unit && x.Value.Area == area && x.Value.Address >= first && x.Value.Address < first + count).ToArray()) { values[x.Key] = x.Value with { Quality = quality }; if (quality != "write acknowledged (not read-back)") Gap(x.Value, utc); }
        }

        /// <summary>
        /// Next is the expected sequence number (null until anchored), Gap is when the current hole
        /// opened, Last is the last serial data time, and Waiting holds out-of-order segments.
        /// </summary>
        sealed class Direction { public uint? Next; public DateTime Gap, Last; public readonly List<byte> Buffer = new(); public readonly List<(uint Sequence, byte[] Data)> Waiting = new(); }
        sealed class Request { public byte[] Pdu; public DateTime Utc; public byte Unit; public int Tid; public bool Ambiguous; }
        /// <summary>
        /// Syn keeps the client's initial sequence number so a retransmitted SYN is not read as a
        /// new session, and Pending uses the keys built in Observe.
        /// </summary>
        sealed class Flow { public string Name; public long Session; public DateTime Last; public uint? Syn; public bool ClientFin, ServerFin; public readonly Direction Client = new(), Server = new(); public readonly Dictionary<int, Request> Pending = new(); }
    }
}
