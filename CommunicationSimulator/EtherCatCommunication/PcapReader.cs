/*
 * Reads and writes classic PCAP files and splits a live recording into per-session PCAP files.
 * CaptureFile.Read decodes each stored record through FrameDecoder. PcapOutput writes
 * nanosecond-resolution files. RecordingSegments passes re-decoded frames through an
 * OrderedSessionTracker and starts a new session file whenever that tracker reports a boundary.
 * Alongside the segments it keeps a JSON index of segment statistics next to the archive.
 */
using System.Text.Json;

namespace EtherCatCommunication;

public static class CaptureFile {
  /// <summary>
  /// This is a lazy iterator. The file opens on first enumeration, and bad headers or records throw
  /// during enumeration, after earlier frames have already been yielded.
  /// </summary>
  public static IEnumerable<CaptureFrame> Read(string path) {
    using var r = new BinaryReader(File.OpenRead(path));
    uint magic = r.ReadUInt32();
    // BinaryReader reads little-endian, so only files whose magic matches in that order are
    // accepted. The nanosecond magic changes how frac is scaled below.
    bool ns = magic == 0xa1b23c4d;
    if (!ns && magic != 0xa1b2c3d4) throw new InvalidDataException("Only little-endian Ethernet PCAP is supported by this reader");
    if (r.ReadUInt16() != 2 || r.ReadUInt16() != 4) throw new InvalidDataException("Unsupported PCAP version");
    // Skips the time-zone and accuracy fields and keeps the snapshot length.
    r.ReadInt32(); r.ReadUInt32(); uint snap = r.ReadUInt32();
    // Link type 1 is Ethernet.
    if (r.ReadUInt32() != 1 || snap == 0 || snap > 65535) throw new InvalidDataException("Unsupported PCAP link type/snapshot length");
    long sequence = 0;
    while (r.BaseStream.Position < r.BaseStream.Length) {
      uint sec = r.ReadUInt32(), frac = r.ReadUInt32(), included = r.ReadUInt32(), original = r.ReadUInt32();
      if (included > snap || original < included || frac >= (ns ? 1_000_000_000u : 1_000_000u)) throw new InvalidDataException("Invalid PCAP record");
      var bytes = r.ReadBytes((int)included); if (bytes.Length != included) throw new EndOfStreamException("Truncated PCAP record");
      // A tick is 100 ns. For example, frac 1500 is 15,000 ticks in a microsecond file but 15
      // ticks in a nanosecond file.
      var t = DateTime.UnixEpoch.AddSeconds(sec).AddTicks(ns ? frac / 100 : frac * 10L);
      // Sequence numbers start at 1, in file order.
      var frame = FrameDecoder.Decode(bytes, t, ++sequence);
      // Overrides any decode error, because the bytes are only a prefix of the wire frame.
      if (original != included) frame.Error = "Capture truncated original frame";
      yield return frame;
    }
  }
  /// <summary>Orders a complete capture by ET2000 hardware TAI cycle counter, preserving PCAP order as a deterministic tie-break.</summary>
  public static IEnumerable<CaptureFrame> HardwareOrder(IEnumerable<CaptureFrame> frames) {
    // Buffers the whole sequence, so this needs a finite capture and reads it completely before
    // yielding anything.
    var list = frames.ToList();
    if (list.Any(f => f.HardwareNanoseconds == null)) throw new InvalidDataException("Hardware ordering requires ET2000 timestamps on every frame");
    return list.OrderBy(f => f.HardwareNanoseconds!.Value).ThenBy(f => f.Sequence);
  }
}

internal static class PcapOutput {
  /// <summary>
  /// CreateNew makes this throw if the file already exists. The header is the nanosecond magic,
  /// version 2.4, snapshot 65535 and Ethernet link type.
  /// </summary>
  internal static BinaryWriter Create(string path) { var w = new BinaryWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read));
    try { w.Write(0xa1b23c4du); w.Write((ushort)2); w.Write((ushort)4); w.Write(0); w.Write(0u); w.Write(65535u); w.Write(1u); w.Flush(); return w; } catch { w.Dispose(); throw; } }
  /// <summary>
  /// Splits the Unix-epoch ticks into seconds and nanoseconds. For example, 15,000,000 ticks gives
  /// 1 second and 5,000,000 × 100 = 500,000,000 ns. Both length fields get the full raw length.
  /// </summary>
  internal static void WriteFrame(BinaryWriter writer, CaptureFrame f) { long ticks = f.CaptureUtc.Ticks - DateTime.UnixEpoch.Ticks; if (ticks < 0 || ticks / 10_000_000 > uint.MaxValue) throw new InvalidDataException("PCAP capture time out of range");
    writer.Write((uint)(ticks / 10_000_000)); writer.Write((uint)(ticks % 10_000_000 * 100)); writer.Write((uint)f.Raw.Length); writer.Write((uint)f.Raw.Length); writer.Write(f.Raw); }
}

/// <summary>
/// Holds per-session file statistics. The sequence fields are archive positions assigned by
/// RecordingSegments.Append, not PCAP record numbers.
/// </summary>
public sealed class RecordingSegment { public int Session { get; set; } public string File { get; set; } public string StartEvidence { get; set; } public bool PartialInitial { get; set; } public bool Completed { get; set; } public long Frames { get; set; } public long FirstArchiveSequence { get; set; } public long LastArchiveSequence { get; set; } public DateTime? FirstCaptureUtc { get; set; } public DateTime? LastCaptureUtc { get; set; } public long AmbiguousFrames { get; set; } }
public sealed class RecordingIndex { public int FormatVersion { get; set; } = 1; public string ArchiveFile { get; set; } public string Semantics { get; set; } = "Continuous archive is capture-arrival order. Session PCAPs use bounded hardware ordering when available; ambiguous late/mixed-clock frames stay in the currently open segment. Boundary is inferred INIT evidence, not proof of a whole-network restart. No capture-driver completeness guarantee."; public bool Completed { get; set; } public string? Failure { get; set; } public long LateFrames { get; set; } public long MixedClockFrames { get; set; } public List<RecordingSegment> Segments { get; set; } = []; }

internal sealed class RecordingSegments {
  readonly string archivePath, indexPath; readonly RecordingIndex index; readonly OrderedSessionTracker order; readonly Action<string>? started; BinaryWriter? writer; RecordingSegment? current; long sequence;
  /// <summary>
  /// Ordered frames go to WriteOrdered. Late or mixed-clock frames skip session tracking and go
  /// straight into whichever segment is open, counted as ambiguous. Session 0 opens at once as a
  /// partial segment; if that fails, the writer is disposed before rethrowing.
  /// </summary>
  internal RecordingSegments(string archivePath, Action<string>? started) { this.archivePath = archivePath; this.started = started; indexPath = archivePath + ".index.json"; index = new RecordingIndex { ArchiveFile = Path.GetFileName(archivePath) }; order = new(null, WriteOrdered, (f, _) => Write(f, true)); try { Open(0, "Capture began; preceding startup not observed", true); } catch { writer?.Dispose(); throw; } }
  /// <summary>
  /// Closes the previous segment and marks it completed before starting the next file, named after
  /// the archive with a four-digit session number (session 12 becomes .session-0012.pcap). Errors
  /// from the started callback are swallowed.
  /// </summary>
  void Open(int session, string evidence, bool partial) { if (index.Segments.Count >= 10000) throw new InvalidDataException("Recording reached 10000 session segments; restart recording"); writer?.Dispose(); writer = null; if (current != null) current.Completed = true; var file = Path.Combine(Path.GetDirectoryName(archivePath)!, Path.GetFileNameWithoutExtension(archivePath) + ".session-" + session.ToString("D4") + ".pcap"); writer = PcapOutput.Create(file); current = new RecordingSegment { Session = session, File = Path.GetFileName(file), StartEvidence = evidence, PartialInitial = partial }; index.Segments.Add(current); SaveIndex(); try { started?.Invoke(file); } catch { } }
  internal void Append(CaptureFrame frame) {
    // Decodes again from the raw bytes, which rebuilds the datagrams and probe fields. It numbers
    // frames by archive position starting at 1.
    var clone = FrameDecoder.Decode(frame.Raw, frame.CaptureUtc, ++sequence); order.Observe(clone);
  }
  /// <summary>
  /// The new file opens before the write, so the frame carrying the boundary is the first frame of
  /// its session file.
  /// </summary>
  void WriteOrdered(CaptureFrame frame, SessionBoundary? boundary) { if (boundary != null) Open(boundary.Session, boundary.Evidence, false); Write(frame, false); }
  void Write(CaptureFrame f, bool ambiguous) { PcapOutput.WriteFrame(writer!, f); var s = current!; if (s.Frames++ == 0) { current.FirstArchiveSequence = f.Sequence; current.FirstCaptureUtc = f.CaptureUtc; } current.LastArchiveSequence = f.Sequence; current.LastCaptureUtc = f.CaptureUtc; if (ambiguous) current.AmbiguousFrames++; }
  /// <summary>
  /// The JSON is written whole to a temporary file and then moved over the index. The index is
  /// saved only when a segment opens and at Finish.
  /// </summary>
  void SaveIndex() { index.LateFrames = order.LateFrames; index.MixedClockFrames = order.MixedClockFrames; var tmp = indexPath + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(index, new JsonSerializerOptions { WriteIndented = true })); File.Move(tmp, indexPath, true); }
  internal void Finish(string? failure) {
    // Frames still held for reordering are written before the files close. Only the first error
    // message is kept.
    try { order.Flush(); } catch (Exception ex) { failure ??= ex.Message; }
    try { writer?.Dispose(); } catch (Exception ex) { failure ??= ex.Message; }
    if (current != null) current.Completed = failure == null;
    // The index is saved even on failure, and the failure is thrown afterwards as an IOException.
    index.Completed = failure == null; index.Failure = failure; index.LateFrames = order.LateFrames; index.MixedClockFrames = order.MixedClockFrames; SaveIndex(); if (failure != null) throw new IOException(failure);
  }
}
