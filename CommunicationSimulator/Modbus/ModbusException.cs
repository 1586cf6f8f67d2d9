/*
 * Builds, parses and checks Modbus frames in TCP, RTU and ASCII framing, and serves requests from
 * an in-memory register store. Protocol.Request builds a PDU, Encode wraps it for the chosen
 * framing, and Read pulls one whole frame off a stream; ValidateResponse then checks the reply
 * against the request it answers. DataStore.Execute answers a request PDU under one lock, turning
 * ModbusException codes into exception replies. DeadlineStream puts a single time budget on all
 * the reads of one frame, and SerialStream lets a serial port be used as the Stream that Read
 * expects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;

using Common_DataTypes;

namespace CommunicationSimulator.Modbus
{
    /// <summary>
    /// Carries a Modbus exception code, either from an exception reply or raised by DataStore to be
    /// sent back as one.
    /// </summary>
    public sealed class ModbusException(byte code) : IOException($"Modbus exception 0x{code:X2}")
    {
        public byte Code { get; } = code;
    }

    public static class Protocol
    {
        /// <summary>
        /// Modbus fields are big-endian, so the high byte comes first: bytes {0x01, 0x2C} read as
        /// 300.
        /// </summary>
        public static int Word(byte[] bytes, int offset) => bytes[offset] << 8 | bytes[offset + 1];
        public static void Put(byte[] bytes, int offset, int value) { bytes[offset] = (byte)(value >> 8); bytes[offset + 1] = (byte)value; }

        /// <summary>
        /// CRC-16 as used by Modbus RTU, with start value 0xFFFF and reflected polynomial 0xA001.
        /// The sender appends the result low byte first, so running the CRC over a whole frame, CRC
        /// included, gives 0.
        /// </summary>
        public static ushort Crc(byte[] bytes, int count)
        {
            ushort crc = 0xffff;
            for (int i = 0; i < count; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++) crc = (ushort)((crc & 1) != 0 ? crc >> 1 ^ 0xa001 : crc >> 1);
            }
            return crc;
        }

        public static byte[] Encode(ModbusFraming framing, ushort transaction, byte unit, byte[] pdu)
        {
            // 253 bytes is the largest PDU that fits the 256-byte RTU frame, which also needs the
            // unit byte and the two CRC bytes.
            if (pdu.Length < 1 || pdu.Length > 253) throw new ArgumentException("PDU length must be 1–253 bytes.");
            switch (framing)
            {
                case ModbusFraming.TCP:
                    {
                        // The MBAP header is transaction, protocol id (left 0), length and unit.
                        // The length field counts the unit byte plus the PDU, so a 5-byte read PDU
                        // gives a 12-byte frame with length 6.
                        var bytes = new byte[pdu.Length + 7]; Put(bytes, 0, transaction); Put(bytes, 4, pdu.Length + 1); bytes[6] = unit; pdu.CopyTo(bytes, 7); return bytes;
                    }
                case ModbusFraming.RTU:
                    {
                        var bytes = new byte[pdu.Length + 3]; bytes[0] = unit; pdu.CopyTo(bytes, 1); ushort crc = Crc(bytes, pdu.Length + 1); bytes[^2] = (byte)crc; bytes[^1] = (byte)(crc >> 8); return bytes;
                    }
                default:
                    {
                        // Every framing other than TCP and RTU falls through to ASCII: unit, PDU
                        // and LRC, written as hex between ':' and CRLF.
                        var raw = new byte[pdu.Length + 3]; raw[0] = unit; pdu.CopyTo(raw, 1);
                        int sum = 0; for (int i = 0; i < pdu.Length + 1; i++) sum += raw[i];
                        // The LRC is the two's complement of the byte sum, so unit, PDU and LRC
                        // together add up to 0 mod 256, which is what Read checks.
                        raw[pdu.Length + 1] = (byte)-sum; return System.Text.Encoding.ASCII.GetBytes(":" + Convert.ToHexString(raw, 0, pdu.Length + 2) + "\r\n");
                    }
            }
        }

        /// <summary>
        /// Blocks until one full frame has been read; response selects how RTU frame lengths are
        /// inferred. Errors from stream.ReadExactly, such as end of stream or a timeout from
        /// DeadlineStream, pass through unchanged.
        /// </summary>
        public static Frame Read(Stream stream, ModbusFraming framing, bool response)
        {
            byte[] ReadExact(int count) { var value = new byte[count]; stream.ReadExactly(value); return value; }
            if (framing == ModbusFraming.TCP)
            {
                var head = ReadExact(7);
                int length = Word(head, 4);
                // Header length 6 means one unit byte plus a 5-byte PDU, so length - 1 bytes are
                // read next. Lengths under 2 would leave no function byte.
                if (Word(head, 2) != 0 || length < 2 || length > 254) throw new IOException("Invalid Modbus MBAP protocol/length.");
                return new Frame((ushort)Word(head, 0), head[6], ReadExact(length - 1));
            }
            if (framing == ModbusFraming.ASCII)
            {
                if (ReadExact(1)[0] != ':') throw new IOException("ASCII frame must start with a colon.");
                var hex = new List<byte>(); while (true)
                {
                    byte value = ReadExact(1)[0];
                    if (value == '\r') { if (ReadExact(1)[0] != '\n') throw new IOException("ASCII frame needs CRLF."); break; }
                    // 510 hex characters decode to 255 bytes, the largest raw frame allowed below.
                    if (hex.Count >= 510) throw new IOException("ASCII frame too long."); hex.Add(value);
                }
                byte[] raw; try { raw = Convert.FromHexString(System.Text.Encoding.ASCII.GetString(hex.ToArray())); } catch (FormatException ex) { throw new IOException("Invalid ASCII hexadecimal frame.", ex); }
                if (raw.Length < 3 || raw.Length > 255 || (raw.Sum(b => b) & 255) != 0) throw new IOException("Invalid ASCII length or LRC.");
                // Drops the unit byte and the trailing LRC byte.
                return new Frame(0, raw[0], [.. raw.Skip(1).Take(raw.Length - 2)]);
            }
            // RTU has no length field, so the frame size is worked out from the unit and function
            // bytes and the direction. Each branch reads the rest of the frame, including the 2
            // CRC bytes.
            var data = new List<byte>(ReadExact(2));
            byte function = data[1];
            // Exception reply: exception code plus CRC.
            if (response && (function & 0x80) != 0) data.AddRange(ReadExact(3));
            else if (response && function is >= 0x01 and <= 0x04 or 0x17) { data.AddRange(ReadExact(1)); int count = data[2]; if (count > 250) throw new IOException("RTU byte count too large."); data.AddRange(ReadExact(count + 2)); }
            else if (response && function is 0x05 or 0x06 or 0x0f or 0x10) data.AddRange(ReadExact(6));
            else if (function is 0x0f or 0x10 or 0x17) { int before = function == 0x17 ? 9 : 5; data.AddRange(ReadExact(before)); int count = data[^1]; if (count > 246) throw new IOException("RTU byte count too large."); data.AddRange(ReadExact(count + 2)); }
            else if (function == 0x16) data.AddRange(ReadExact(8));
            else if (function is >= 0x01 and <= 0x06) data.AddRange(ReadExact(6));
            else throw new IOException("Unsupported RTU function; cannot infer frame length.");
            byte[] rtu = data.ToArray(); if (Crc(rtu, rtu.Length) != 0) throw new IOException("RTU CRC mismatch.");
            // Drops the unit byte at the front and the two CRC bytes at the end.
            return new Frame(0, rtu[0], [.. rtu.Skip(1).Take(rtu.Length - 3)]);
        }

        /// <summary>
        /// For 0x17, address and quantity describe the read range, while writeAddress and values
        /// describe the write.
        /// </summary>
        public static byte[] Request(byte function, int address, int quantity, ushort[]? values = null, int writeAddress = 0)
        {
            if (address is < 0 or > 0xffff) throw new ArgumentException("Address must be zero-based 0–65535.");
            // These are the spec per-function limits: 2000 bits for bit reads, 1968 coils and 123
            // registers for multiple writes, 125 registers otherwise. For 0x17 the 125 applies to
            // the read quantity.
            int limit = function is 1 or 2 ? 2000 : function == 16 ? 123 : function == 15 ? 1968 : 125;
            // Caller quantity is ignored for single writes and mask write, and for 15/16 it is
            // replaced by the number of values.
            if (function is 5 or 6 or 0x16) quantity = 1; if (function is 0x0f or 0x10) quantity = values?.Length ?? 0;
            if (quantity < 1 || quantity > limit || address + quantity > 65536) throw new ArgumentException("Quantity or end address exceeds the function limit.");
            // Read request: function, start address, quantity.
            if (function is >= 1 and <= 4) { byte[] req = [function, 0, 0, 0, 0]; Put(req, 1, address); Put(req, 3, quantity); return req; }
            if (values is not { Length: > 0 }) throw new ArgumentException("Enter write values.");
            if (function is 5 or 6)
            {
                if (values.Length != 1 || function == 5 && values[0] > 1) throw new ArgumentException("Single writes need one value; coils use 0 or 1.");
                // A coil write sends 0xFF00 for on and 0x0000 for off.
                byte[] req = [function, 0, 0, 0, 0]; Put(req, 1, address); Put(req, 3, function == 5 ? values[0] == 1 ? 0xff00 : 0 : values[0]); return req;
            }
            if (function == 0x16)
            {
                if (values.Length != 2) throw new ArgumentException("Mask write needs AND mask, OR mask.");
                byte[] req = new byte[7]; req[0] = function; Put(req, 1, address); Put(req, 3, values[0]); Put(req, 5, values[1]); return req;
            }
            if (function is not 15 and not 16 and not 0x17) throw new ArgumentException("Unsupported function.");
            int maxValues = function == 0x17 ? 121 : function == 15 ? 1968 : 123; if (values.Length > maxValues || (function == 0x17 ? writeAddress : address) < 0 || (function == 0x17 ? writeAddress : address) + values.Length > 65536 || (function == 15 && values.Any(v => v > 1))) throw new ArgumentException("Invalid write count/address or coil value.");
            // Coils pack 8 to a byte, so 10 coils take (10+7)/8 = 2 data bytes; registers take 2
            // bytes each.
            int headerBytes = function == 0x17 ? 9 : 5; int dataBytes = function == 15 ? (values.Length + 7) / 8 : values.Length * 2;
            var bytes = new byte[headerBytes + dataBytes + 1]; bytes[0] = function; Put(bytes, 1, address); Put(bytes, 3, function == 0x17 ? quantity : values.Length);
            if (function == 0x17) { Put(bytes, 5, writeAddress); Put(bytes, 7, values.Length); }
            bytes[headerBytes] = (byte)dataBytes;
            // Coil i goes to bit i%8 of byte i/8, so coil 9 is bit 1 of the second data byte.
            for (int i = 0; i < values.Length; i++) if (function == 15) bytes[headerBytes + 1 + i / 8] |= (byte)(values[i] << i % 8); else Put(bytes, headerBytes + 1 + i * 2, values[i]);
            return bytes;
        }

        /// <summary>
        /// Returns read values unpacked to one ushort per coil or register, or an empty array for
        /// writes once the echo matches.
        /// </summary>
        public static ushort[] ValidateResponse(byte[] request, byte[] response)
        {
            // An exception reply is exactly the function with its high bit set plus one code byte.
            if (response.Length == 2 && response[0] == (request[0] | 0x80)) throw new ModbusException(response[1]);
            if (response.Length < 2 || response[0] != request[0]) throw new IOException("Response function mismatch.");
            byte function = request[0];
            if (function is >= 1 and <= 4 or 0x17)
            {
                // The expected byte count comes from the quantity in the request (at offset 3), so
                // a reply of the wrong size is rejected before it is unpacked.
                int count = Word(request, 3); int bytes = function <= 2 ? (count + 7) / 8 : count * 2; if (response.Length != bytes + 2 || response[1] != bytes) throw new IOException("Response byte count mismatch.");
                return Enumerable.Range(0, count).Select(i => function <= 2 ? (ushort)(response[2 + i / 8] >> i % 8 & 1) : (ushort)Word(response, 2 + i * 2)).ToArray();
            }
            // Replies to 15 and 16 echo only function, address and quantity; other writes echo the
            // whole request.
            byte[] expected = function is 0x0f or 0x10 ? [.. request.Take(5)] : request;
            if (!expected.AsSpan().SequenceEqual(response)) throw new IOException("Write acknowledgement mismatch.");
            return [];
        }
    }

    public sealed record Frame(ushort Transaction, byte Unit, byte[] Pdu);

    /// <summary>
    /// Holds four arrays of equal length, indexed by ModbusArea and used by Execute as coils (0),
    /// discrete inputs (1), holding registers (2) and input registers (3). All access goes through
    /// gate.
    /// </summary>
    public sealed class DataStore
    {
        private readonly object gate = new(); private ushort[][] areas; public int Size { get { lock (gate) return areas[0].Length; } }
        public DataStore(int size) => Resize(size);
        public void Resize(int size)
        {
            if (size is < 1 or > 65536) throw new ArgumentOutOfRangeException(nameof(size));
            lock (gate)
            {
                var next = Enumerable.Range(0, 4).Select(_ => new ushort[size]).ToArray();
                // Keeps the overlapping prefix of each area, so growing pads with zeros and
                // shrinking cuts off the top addresses.
                if (areas is not null) for (int i = 0; i < 4; i++) Array.Copy(areas[i], next[i], Math.Min(size, areas[i].Length));
                areas = next;
            }
        }
        public ushort[] Snapshot(ModbusArea area, int start, int count)
        { lock (gate) { Range(start, count); return areas[(int)area].Skip(start).Take(count).ToArray(); } }
        public void Set(ModbusArea area, int address, ushort value)
        { lock (gate) { Range(address, 1); if ((int)area < 2 && value > 1) throw new ArgumentException("Bits must be 0 or 1."); areas[(int)area][address] = value; } }
        /// <summary>
        /// Raises Modbus exception 2 (illegal data address), so Snapshot and Set report a bad range
        /// the same way a request would.
        /// </summary>
        private void Range(int address, int count) { if (count < 1 || address < 0 || address + count > areas[0].Length) throw new ModbusException(2); }
        public byte[] Execute(byte[] pdu)
        {
            byte function = pdu.Length == 0 ? (byte)0 : pdu[0];
            // The function byte is read before the lock, so an exception reply can still be built
            // when the PDU is empty.
            try { lock (gate) return ExecuteCore(pdu); }
            catch (ModbusException ex) { return [(byte)(function | 0x80), ex.Code]; }
        }
        private byte[] ExecuteCore(byte[] p)
        {
            void Length(int size) { if (p.Length != size) throw new ModbusException(3); }
            void Quantity(int quantity, int max) { if (quantity < 1 || quantity > max) throw new ModbusException(3); }
            byte function = p.Length == 0 ? (byte)0 : p[0];
            // Patterns bind as "< 1 or (> 6 and not those codes)", so 1–6 plus 15, 16, 0x16 and
            // 0x17 get through; anything else is exception 1.
            if (function is < 1 or > 6 and not (15 or 16 or 0x16 or 0x17)) throw new ModbusException(1);
            if (p.Length is < 5 or > 253) throw new ModbusException(3);
            int address = Protocol.Word(p, 1), quantity = Protocol.Word(p, 3);
            if (function is >= 1 and <= 4)
            {
                // Each check comes before the data is touched, so a bad request leaves the store
                // unchanged.
                Length(5); Quantity(quantity, function <= 2 ? 2000 : 125); Range(address, quantity);
                // Only coils and holding registers can be written; discrete inputs and input
                // registers change only through Set.
                var source = areas[function switch { 1 => 0, 2 => 1, 3 => 2, _ => 3 }];
                var result = new byte[2 + (function <= 2 ? (quantity + 7) / 8 : quantity * 2)];
                result[0] = function; result[1] = (byte)(result.Length - 2);
                for (int i = 0; i < quantity; i++) if (function <= 2) result[2 + i / 8] |= (byte)(source[address + i] << i % 8); else Protocol.Put(result, 2 + i * 2, source[address + i]);
                return result;
            }
            if (function is 5 or 6)
            {
                // For coils the value field (read into quantity) must be 0xFF00 or 0.
                Length(5); if (function == 5 && quantity is not 0 and not 0xff00) throw new ModbusException(3); Range(address, 1);
                areas[function == 5 ? 0 : 2][address] = (ushort)(function == 5 ? quantity != 0 ? 1 : 0 : quantity);
                return (byte[])p.Clone();
            }
            if (function == 0x16)
            {
                // The new value is (current AND and) OR (or AND NOT and). With current 0x12, AND
                // 0xF2 and OR 0x25, that is 0x12 | 0x05 = 0x17.
                Length(7); Range(address, 1); int and = quantity, or = Protocol.Word(p, 5); areas[2][address] = (ushort)(areas[2][address] & and | or & ~and); return (byte[])p.Clone();
            }
            if (function is 15 or 16)
            {
                if (p.Length < 6) throw new ModbusException(3);
                Quantity(quantity, function == 15 ? 1968 : 123); int dataBytes = function == 15 ? (quantity + 7) / 8 : quantity * 2; Length(6 + dataBytes); if (p[5] != dataBytes) throw new ModbusException(3); Range(address, quantity);
                for (int i = 0; i < quantity; i++) areas[function == 15 ? 0 : 2][address + i] = function == 15 ? (ushort)(p[6 + i / 8] >> i % 8 & 1) : (ushort)Protocol.Word(p, 6 + i * 2);
                return [.. p.Take(5)];
            }
            // Read/write multiple registers: read range at offset 1, write range at offset 5, byte
            // count at 9. Both ranges are checked before anything is written.
            if (p.Length < 10) throw new ModbusException(3); int writeAddress = Protocol.Word(p, 5), writeQuantity = Protocol.Word(p, 7); Quantity(quantity, 125); Quantity(writeQuantity, 121); Length(10 + writeQuantity * 2); if (p[9] != writeQuantity * 2) throw new ModbusException(3); Range(address, quantity); Range(writeAddress, writeQuantity);
            // The write happens before the read, so overlapping addresses return the new values.
            for (int i = 0; i < writeQuantity; i++) areas[2][writeAddress + i] = (ushort)Protocol.Word(p, 10 + i * 2);
            var read = new byte[2 + quantity * 2]; read[0] = 0x17; read[1] = (byte)(quantity * 2);
            for (int i = 0; i < quantity; i++) Protocol.Put(read, 2 + i * 2, areas[2][address + i]);
            return read;
        }
    }

    /// <summary>
    /// One instance covers one frame. The deadline is fixed at construction, and each Read lowers
    /// the inner ReadTimeout to the time left, so several small reads can't stretch past the total.
    /// </summary>
    internal sealed class DeadlineStream(Stream inner, int milliseconds) : Stream
    {
        private readonly long deadline = Environment.TickCount64 + milliseconds;
        /// <summary>
        /// Min guards the int cast; once the time is used up, TimeoutException is thrown without
        /// touching the stream.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) { long left = deadline - Environment.TickCount64; if (left <= 0) throw new TimeoutException("Modbus frame deadline expired."); inner.ReadTimeout = (int)Math.Min(left, int.MaxValue); return inner.Read(buffer, offset, count); }
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
        public override bool CanRead => true; public override bool CanWrite => true; public override bool CanSeek => false; public override long Length => throw new NotSupportedException(); public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush(); public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException(); public override void SetLength(long value) => throw new NotSupportedException();
    }
    internal sealed class SerialStream(CommunicationsHandlerSystem.SerialPort port) : Stream
    {
        public override int ReadTimeout { get => port.ReadTimeout; set => port.ReadTimeout = value; } public override int WriteTimeout { get => port.WriteTimeout; set => port.WriteTimeout = value; }
        public override int Read(byte[] buffer, int offset, int count) => port.Read(buffer, offset, count); public override void Write(byte[] buffer, int offset, int count) => port.Write(buffer, offset, count);
        public override bool CanRead => true; public override bool CanWrite => true; public override bool CanSeek => false; public override long Length => throw new NotSupportedException(); public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { } public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException(); public override void SetLength(long value) => throw new NotSupportedException();
    }
}
