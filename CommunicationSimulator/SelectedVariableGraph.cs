/*
 * Data holders for a variable graph: an immutable sample with time, value, text and sequence
 * number, and a trace with its samples, a selection flag and counters.
 */
namespace CommunicationSimulator;

internal readonly struct VariableGraphSample(double seconds, double value, DateTime utcTime, string text, long sequence)
{
    public readonly double Seconds = seconds;
    public readonly double Value = value;
    public readonly DateTime UtcTime = utcTime;
    public readonly string Text = text;
    public readonly long Sequence = sequence;
}

internal sealed class VariableGraphTrace
{
    public string Name;
    public bool Selected;
    public long Received, Invalid, Overwritten;
    public VariableGraphSample[] Samples;
}
