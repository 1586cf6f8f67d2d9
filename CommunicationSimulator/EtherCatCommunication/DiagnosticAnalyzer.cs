/*
 * Declares one timestamped diagnostic value, with optional raw text, session and mapping tags.
 */
namespace EtherCatCommunication;

public sealed record DiagnosticSample(double Seconds, DateTime CaptureUtc, double Value, long Sequence,
  string? RawValue = null, int? Session = null, string? MappingId = null);
