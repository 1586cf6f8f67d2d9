/*
 * Immutable records pair recorded events or frames with seconds and session numbers.
 */
namespace EtherCatCommunication;

public sealed record RecordingEvent(long Frame, double Seconds, int Session, string Kind, string Evidence);

public sealed record RecordingFrame(long Sequence, double Seconds, int Session, CaptureFrame Frame);
