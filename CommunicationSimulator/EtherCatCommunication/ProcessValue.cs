/*
 * Pairs a signal with its numeric value and raw text form.
 */
namespace EtherCatCommunication {
#pragma warning disable CS1591
    public sealed record ProcessValue(ProcessSignal Signal, double Value, string RawValue);
#pragma warning restore CS1591
}
