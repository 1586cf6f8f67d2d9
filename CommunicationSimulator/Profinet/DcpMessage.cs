namespace CommunicationSimulator.Profinet;

/// <summary>One PROFINET DCP PDU: frame ID, service ID and type, transaction (XID), response delay and its blocks.</summary>
public sealed record DcpMessage(ushort FrameId, byte Service, byte Type, uint Transaction, ushort ResponseDelay, IReadOnlyList<DcpBlock> Blocks);
