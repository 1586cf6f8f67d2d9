/*
 * Immutable record of one CoE object entry, keyed by station, index and subindex, compared by
 * value.
 */
namespace EtherCatCommunication;

public sealed record CoeObject(
    int Session,
    ushort StationAddress,
    ushort Index,
    byte SubIndex,
    string? Name,
    string? DataType,
    int? BitLength,
    string? ValueHex,
    string ValueSource,
    long Frame,
    long Version);
