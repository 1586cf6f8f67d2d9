/*
 * Builds and parses little-endian FDX 1.0 datagrams: a 16-byte header followed by commands, each
 * made of a length word, a code word and a body. The factory methods lay out command bodies, and
 * Encode packs those commands behind the header with a sequence number. Decode reverses this,
 * checking the header, each command length and, through Validate, the body size of each listed
 * command code. Both directions cap a datagram at MaximumDatagram bytes and 1024 commands.
 */
using System.Buffers.Binary;

namespace CommunicationSimulator.Fdx;
/// <summary>One decoded/encoded FDX command. The body is byte exact in protocol order.</summary>
public sealed record Command(ushort Code, byte[] Body);
/// <summary>One complete FDX datagram with its sequence number.</summary>
public sealed record Datagram(ushort Sequence, IReadOnlyList<Command> Commands);

/// <summary>Little endian FDX 1.0 codec.</summary>
public static class Protocol
{
  public const int MaximumDatagram = 65507;
  public static ushort Word(byte[] data, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset, 2));
  public static uint Dword(byte[] data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset, 4));
  public static void Put(byte[] data, int offset, ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(offset, 2), value);
  public static Command Make(CommandCode code, byte[]? body = null) => new((ushort)code, body ?? []);
  /// <summary>
  /// The body is just the two-byte id. The checked casts here and in Exchange and Error throw
  /// OverflowException for ids outside 0 to 65535 rather than wrapping.
  /// </summary>
  public static Command Group(CommandCode code, int id) { var body = new byte[2]; Put(body, 0, checked((ushort)id)); return Make(code, body); }
  /// <summary>
  /// The body is the id, the value length, then the value, so a 3-byte value gives a 7-byte body.
  /// Validate checks exactly this 4 + length relation on decode.
  /// </summary>
  public static Command Exchange(int id, byte[] value) { var body = new byte[4 + value.Length]; Put(body, 0, checked((ushort)id)); Put(body, 2, checked((ushort)value.Length)); value.CopyTo(body, 4); return Make(CommandCode.DataExchange, body); }
  public static Command Error(int id, ushort code) { var body = new byte[4]; Put(body, 0, checked((ushort)id)); Put(body, 2, code); return Make(CommandCode.DataError, body); }
  public static Command Cyclic(int id, int milliseconds)
  {
    // The range keeps the nanosecond product inside uint: 4000 ms becomes 4,000,000,000, which is
    // below 4,294,967,295.
    if (milliseconds is < 10 or > 4000) throw new ArgumentOutOfRangeException(nameof(milliseconds));
    // The body holds the id, the word 4, then the period in nanoseconds at offset 4. Bytes 8 to 11
    // stay zero, filling the 12 bytes Validate expects for this code.
    var body = new byte[12]; Put(body, 0, checked((ushort)id)); Put(body, 2, 4); BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(4), checked((uint)milliseconds * 1_000_000));
    return Make(CommandCode.FreeRunningRequest, body);
  }
  public static byte[] Encode(ushort sequence, params Command[] commands)
  {
    // Each command costs four header bytes plus its body, so two commands with empty and 4-byte
    // bodies give 16 + 4 + 8 = 28 bytes.
    int size = 16 + commands.Sum(c => 4 + c.Body.Length);
    if (size > MaximumDatagram || commands.Length > 1024) throw new ArgumentException("FDX datagram too large.");
    // The signature fills bytes 0 to 7, version 1 goes at byte 8, the count at 10 and the sequence
    // at 12. Bytes 9, 14 and 15 stay zero, as Decode demands.
    var data = new byte[size]; "CANoeFDX"u8.CopyTo(data); data[8] = 1; Put(data, 10, checked((ushort)commands.Length)); Put(data, 12, sequence);
    int o = 16;
    foreach (var c in commands) { Put(data, o, checked((ushort)(4+ c.Body.Length))); Put(data, o+2, c.Code); c.Body.CopyTo(data, o+4); o += 4 + c.Body.Length; }
    return data;
  }
  public static Datagram Decode(byte[] b)
  {
    if (b == null || b.Length < 16 || b.Length > MaximumDatagram || !b.AsSpan(0,8).SequenceEqual("CANoeFDX"u8) || b[8] != 1 || b[9] != 0 || Word(b,14)!=0) throw new InvalidDataException("Invalid/unsupported FDX 1.0 header.");
    int total = Word(b,10), o = 16;
    if (total > 1024) throw new InvalidDataException("Too many FDX commands.");
    List<Command> commands = new();
    for (int i=0;i<total;i++) {
      if (o + 4 > b.Length) throw new InvalidDataException("Truncated FDX command.");
      int size = Word(b,o);
      var code = Word(b,o+2);
      // A size below 4 could not hold its own length and code words. The end check keeps the body
      // slice inside the buffer.
      if (size < 4 || o + size > b.Length) throw new InvalidDataException("Invalid FDX command length.");
      byte[] body = b.AsSpan(o+4,size-4).ToArray(); Validate(code, body); commands.Add(new Command(code, body)); o += size;
    }
    // Every byte must belong to a counted command; leftovers reject the datagram.
    if (o != b.Length) throw new InvalidDataException("Unexpected trailing FDX bytes.");
    return new Datagram(Word(b,12), commands);
  }
  /// <summary>Fixed-length command bodies defined by FDX 1.0 and data exchange lengths are checked; other bodies are accepted as they are.</summary>
  private static void Validate(ushort code, byte[] b)
  {
    // An exchange body shorter than 4 bytes maps to -1, which no length equals, so it is rejected.
    // Unlisted codes compare with their own length and always pass.
    int expected = (CommandCode)code switch { CommandCode.Start or CommandCode.Stop or CommandCode.StatusRequest => 0, CommandCode.Key or CommandCode.DataError or CommandCode.SequenceError => 4, CommandCode.Status or CommandCode.FreeRunningRequest => 12, CommandCode.DataRequest or CommandCode.FreeRunningCancel => 2, CommandCode.DataExchange => b.Length>=4 ? 4+Word(b,2) : -1, _ => b.Length };
    if (expected != b.Length) throw new InvalidDataException("Invalid FDX command body length.");
  }
}
