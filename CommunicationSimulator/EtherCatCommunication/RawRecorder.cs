/*
 * Records captured frames to a PCAP file without blocking the capture path. Append copies each
 * frame into a bounded queue, and one background thread drains it into the archive and, when
 * splitting is enabled, into per-session segment files. Exceeding the backlog ends recording for
 * good. StopAsync lets the thread finish the queued frames before it closes the files.
 */
using System.IO;
using System.Text.Json;

namespace EtherCatCommunication;

/// <summary>
/// Bounded, non-blocking raw PCAP recorder. Frames are copied on arrival and written on a background thread.
/// </summary>
public sealed class RawRecorder : IDisposable {
  /// <summary>
  /// The backlog limit counts each queued frame as its length plus 64 bytes.
  /// </summary>
  const long Capacity = 64 * 1024 * 1024;
  readonly BinaryWriter writer; readonly Action<string>? report; readonly bool splitSessions; readonly Action<string>? segmentStarted; long pending; bool stopping; string? recordingFailure;
  public string Path { get; }
  readonly object gate = new(); readonly Queue<CaptureFrame> queue = new(); readonly TaskCompletionSource<bool> done = new(TaskCreationOptions.RunContinuationsAsynchronously);
  public RawRecorder(string path, Action<string>? report, bool splitSessions = false, Action<string>? segmentStarted = null) {
    Path = path; this.report = report; this.splitSessions = splitSessions; this.segmentStarted = segmentStarted;
    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
    writer = PcapOutput.Create(path);
    new Thread(Run) { IsBackground = true, Name = "EtherCAT raw recorder" }.Start();
  }
  public bool Append(CaptureFrame f) {
    lock (gate) { if (stopping) return false;
      // An oversized frame or a full backlog stops recording permanently. The message is reported
      // after the lock is released.
      if (f.Raw.Length > ushort.MaxValue || pending + f.Raw.Length + 64 > Capacity) { recordingFailure = "Capture backlog or record-size limit exceeded; recording is incomplete"; stopping = true; Monitor.PulseAll(gate); }
      else { queue.Enqueue(new CaptureFrame { Raw = (byte[])f.Raw.Clone(), CaptureUtc = f.CaptureUtc }); pending += f.Raw.Length + 64; Monitor.PulseAll(gate); return true; } }
    Report("EtherCAT raw recording stopped: capture backlog or frame size exceeded its limit; the recording is incomplete."); return false;
  }
  void Report(string s) { try { report?.Invoke(s); } catch { } }
  void Run() {
    RecordingSegments? segments = null; string? failure = null;
    try { if (splitSessions) segments = new(Path, segmentStarted);
      // After stopping, the loop keeps dequeuing until the queue is empty, so frames accepted
      // before StopAsync are still written.
      while (true) { CaptureFrame f; lock (gate) { while (queue.Count == 0 && !stopping) Monitor.Wait(gate); if (queue.Count == 0) break; f = queue.Dequeue(); pending -= f.Raw.Length + 64; }
        PcapOutput.WriteFrame(writer, f); segments?.Append(f);
      }
      // Picks up a backlog failure so that the segment index records it.
      lock (gate) failure = recordingFailure;
    } catch (Exception ex) { failure = ex.Message; Report("EtherCAT raw recording failed; file may be incomplete: " + ex.Message); }
    finally { lock (gate) { stopping = true; queue.Clear(); pending = 0; }
      try { writer.Dispose(); } catch (Exception ex) { failure = ex.Message; Report("EtherCAT raw recording flush failed: " + ex.Message); }
      try { segments?.Finish(failure); } catch (Exception ex) { Report("EtherCAT segment/index finalization failed: " + ex.Message); }
      done.TrySetResult(true); }
  }
  /// <summary>
  /// The returned task completes only after the thread has closed the files. Dispose blocks on it.
  /// </summary>
  public Task StopAsync() { lock (gate) { stopping = true; Monitor.PulseAll(gate); } return done.Task; }
  public void Dispose() => StopAsync().GetAwaiter().GetResult();
}
