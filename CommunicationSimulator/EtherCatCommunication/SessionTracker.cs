/*
 * Infers restarts of the EtherCAT slave state machine from successful AL Control writes and AL
 * Status reads. OrderedSessionTracker first puts hardware-timestamped frames into timestamp order
 * using a bounded window, then feeds them to SessionTracker and passes each frame, with any
 * boundary, to callbacks.
 */
namespace EtherCatCommunication;

public sealed class SessionBoundary {
  public int Session { get; internal set; }
  public long Sequence { get; internal set; }
  public string Evidence { get; internal set; }
}

public sealed class SessionTracker {
  bool seenNonInit;
  public int Session { get; private set; }
  public SessionBoundary? Observe(CaptureFrame frame) {
    if (!frame.IsValid) return null;
    SessionBoundary? boundary = null;
    foreach (var d in frame.Datagrams) {
      // A zero working counter means no slave processed the datagram, so it is no evidence.
      if (d.WorkingCounter == 0) continue;
      // Commands 2, 3, 5, 6, 8 and 9 write register 0x0120 (AL Control). Commands 1, 4 and 7 read
      // register 0x0130 (AL Status).
      bool control = d.Offset == 0x0120 && d.Command is 2 or 3 or 5 or 6 or 8 or 9;
      bool status = d.Offset == 0x0130 && d.Command is 1 or 4 or 7;
      if ((control || status) && d.Data.Length >= 1) {
        int state = d.Data[0] & 0x0f;
        // A status read with error bit 0x10 set does not count. Repeated INIT after INIT adds no
        // session until OP, a logical command, or PREOP/SAFEOP before session 1 is seen. If a
        // frame holds several boundaries, only the last is returned.
        if (state == 0x01 && (control || (d.Data[0] & 0x10) == 0) && (seenNonInit || Session == 0)) {
          Session++; seenNonInit = false;
          // A successful INIT control or INIT slave status is the protocol state-machine restart event.
          // Subsequent INIT status readbacks are logically the same restart, not another session.
          boundary = new SessionBoundary { Session = Session, Sequence = frame.Sequence, Evidence = (control ? "Successful AL Control INIT" : "Observed AL Status INIT") + " at 0x" + d.Address.ToString("X4") };
        } else if (state == 0x08 || (Session == 0 && state is 0x2 or 0x4)) seenNonInit = true;
      }
      // Commands 10 to 12 are logical reads and writes, which count as non-INIT traffic.
      if (d.Command is 10 or 11 or 12) seenNonInit = true;
    }
    return boundary;
  }
}

public sealed class OrderedSessionTracker {
  readonly Action<SessionBoundary>? boundary; readonly Action<CaptureFrame, SessionBoundary?>? orderedFrame; readonly Action<CaptureFrame, string>? unclassifiedFrame;
  ulong latest, emitted; bool hasEmitted; bool? hardwareClock;
  public long LateFrames { get; private set; }
  public long MixedClockFrames { get; private set; }
  readonly PriorityQueue<CaptureFrame, (ulong, long)> pending = new(); readonly SessionTracker tracker = new();
  public OrderedSessionTracker(Action<SessionBoundary>? boundary, Action<CaptureFrame, SessionBoundary?>? orderedFrame = null, Action<CaptureFrame, string>? unclassifiedFrame = null) {
    this.boundary = boundary; this.orderedFrame = orderedFrame; this.unclassifiedFrame = unclassifiedFrame;
  }
  public void Observe(CaptureFrame frame) {
    bool hardware = frame.HardwareNanoseconds.HasValue;
    // The first frame fixes whether this stream is hardware-timed. Frames of the other kind are
    // counted and bypass ordering.
    hardwareClock ??= hardware;
    if (hardwareClock != hardware) { MixedClockFrames++; unclassifiedFrame?.Invoke(frame, "Mixed timestamp sources"); return; }
    if (!hardware) { Emit(frame); return; }
    ulong t = frame.HardwareNanoseconds!.Value;
    // A frame older than the last emitted timestamp can no longer be placed in order.
    if (hasEmitted && t < emitted) { LateFrames++; unclassifiedFrame?.Invoke(frame, "Late hardware timestamp or probe clock restart"); return; }
    latest = Math.Max(latest, t);
    pending.Enqueue(frame, (t, frame.Sequence));
    while (pending.Count > 0 && (pending.Count > 4096 || latest - pending.Peek().HardwareNanoseconds!.Value >= 5_000_000)) EmitNext();
  }
  public void Flush() { while (pending.Count > 0) EmitNext(); }
  void EmitNext() { var f = pending.Dequeue(); emitted = f.HardwareNanoseconds!.Value; hasEmitted = true; Emit(f); }
  /// <summary>
  /// The boundary callback runs before the frame callback for the same frame.
  /// </summary>
  void Emit(CaptureFrame frame) {
    var b = tracker.Observe(frame);
    if (b != null) boundary?.Invoke(b);
    orderedFrame?.Invoke(frame, b);
  }
}
