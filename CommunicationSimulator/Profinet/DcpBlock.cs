namespace CommunicationSimulator.Profinet;

/// <summary>One DCP block: option, suboption and its data (without the alignment byte).</summary>
public sealed record DcpBlock(byte Option, byte Suboption, byte[] Data);
