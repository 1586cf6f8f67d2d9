namespace EtherCatCommunication;

public sealed class CaptureFrame {
  /// <summary>Ethernet frame bytes as captured, including any probe trailer.</summary>
  public byte[] Raw { get; internal set; }
  public DateTime CaptureUtc { get; internal set; }
  public long Sequence { get; internal set; }
  /// <summary>Present only when an ET2000 probe trailer is present.</summary>
  public ulong? HardwareNanoseconds { get; internal set; }
  public byte? ProbePort { get; internal set; }
  public byte ProbeFlags { get; internal set; }
  public bool CrcError => (ProbeFlags & 0x10) != 0;
  public bool AlignmentError => (ProbeFlags & 0x08) != 0;
  /// <summary>Reason the frame could not be fully decoded, or null.</summary>
  public string? Error { get; internal set; }
  /// <summary>
  /// A frame counts only if it was fully decoded and the probe reported no CRC or alignment error.
  /// SessionTracker ignores all other frames.
  /// </summary>
  public bool IsValid => Error == null && !CrcError && !AlignmentError;
  public List<Datagram> Datagrams { get; } = [];
}

public sealed class Datagram {
  public byte Command { get; internal set; }
  public byte Index { get; internal set; }
  public ushort Address { get; internal set; }
  public ushort Offset { get; internal set; }
  /// <summary>Logical Read/Write logical address is octets 2..5 in datagram order.</summary>
  public uint LogicalAddress => Address | ((uint)Offset << 16);
  public ushort WorkingCounter { get; internal set; }
  public byte[] Data { get; internal set; }
}
