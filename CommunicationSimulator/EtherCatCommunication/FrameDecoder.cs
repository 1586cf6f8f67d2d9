/*
 * Turns one captured Ethernet byte array into a CaptureFrame. It strips an optional 16-byte probe
 * trailer, passes over up to two VLAN tags, checks the EtherCAT header and splits the payload into
 * datagrams. Malformed content is not thrown: decoding stops at the first problem and writes the
 * reason to Error, keeping any datagrams already parsed.
 */
namespace EtherCatCommunication;

public static class FrameDecoder {
  static readonly byte[] Esl = [1, 1, 5, 16, 0, 0];
  /// <summary>
  /// Reads a little-endian 16-bit value at p, the byte order used by every EtherCAT header field
  /// read here.
  /// </summary>
  internal static ushort U16(byte[] b, int p) => (ushort)(b[p] | (b[p + 1] << 8));
  public static CaptureFrame Decode(byte[] bytes, DateTime captureUtc, long sequence = 0) {
    if (bytes == null) throw new ArgumentNullException(nameof(bytes));
    var f = new CaptureFrame { Raw = (byte[])bytes.Clone(), CaptureUtc = captureUtc.ToUniversalTime(), Sequence = sequence };
    int n = bytes.Length;
    // A trailer is the last 16 bytes: the six Esl bytes, a port byte, a flag byte and an 8-byte
    // little-endian counter. The 30-byte minimum leaves room for the trailer plus a 14-byte
    // Ethernet header.
    if (n >= 30 && Esl.SequenceEqual(bytes.Skip(n - 16).Take(6))) {
      int t = n - 16;
      f.ProbePort = bytes[t + 6];
      f.ProbeFlags = bytes[t + 7];
      ulong hw = 0;
      for (int i = 0; i < 8; i++) hw |= (ulong)bytes[t + 8 + i] << (8 * i);
      f.HardwareNanoseconds = hw;
      n = t;
      if (f.ProbePort > 7) { f.Error = "Unsupported ESL port"; return f; }
      // When the alignment flag is set, the end of the frame moves back one more byte before
      // parsing.
      if (f.AlignmentError && n > 0) n--;
    }
    if (n < 16) { f.Error = "Truncated Ethernet header"; return f; }
    int link = (bytes[12] << 8) | bytes[13], off = 14, vlan = 0;
    // Accepts at most two stacked tags. A third tag, or a tag running past n, ends decoding.
    while (link is 0x8100 or 0x88a8) {
      if (++vlan > 2 || off + 4 > n) { f.Error = "Invalid VLAN header"; return f; }
      link = (bytes[off + 2] << 8) | bytes[off + 3]; off += 4;
    }
    if (link != 0x88a4) { f.Error = "Not an EtherCAT Ethernet frame"; return f; }
    if (off + 2 > n) { f.Error = "Truncated EtherCAT header"; return f; }
    ushort header = U16(bytes, off);
    // The top four bits must hold type 1 and bit 11 must be clear. The low 11 bits give the
    // payload length, so 0x1020 means 32 payload bytes.
    if (header >> 12 != 1 || (header & 0x0800) != 0) { f.Error = "Unsupported EtherCAT frame type/header"; return f; }
    int dend = off + 2 + (header & 0x07ff); if (dend > n) { f.Error = "Truncated EtherCAT payload"; return f; }
    int p = off + 2;
    if (p == dend) { f.Error = "Empty EtherCAT datagram list"; return f; }
    while (p < dend) {
      if (dend - p < 12) { f.Error = "Truncated datagram header/counter"; break; }
      // Each datagram is a 10-byte header, then len data bytes, then a 2-byte working counter. Bit
      // 15 of this length word marks that another datagram follows.
      ushort link2 = U16(bytes, p + 6); int len = link2 & 0x07ff, next = p + 12 + len;
      if (next > dend) { f.Error = "Truncated datagram data"; break; }
      f.Datagrams.Add(new Datagram {
        Command = bytes[p], Index = bytes[p + 1], Address = U16(bytes, p + 2), Offset = U16(bytes, p + 4),
        WorkingCounter = U16(bytes, p + 10 + len), Data = [.. bytes.Skip(p + 10).Take(len)]
      });
      // The datagram above stays in the list even when its follow bit disagrees with whether bytes
      // remain before dend.
      if (((link2 & 0x8000) != 0) != (next < dend)) { f.Error = "Inconsistent datagram continuation flag"; break; }
      p = next;
    }
    return f;
  }
}
