namespace EtherCatCommunication;

/// <summary>
/// Describes one EtherCAT slave found on the bus.
/// </summary>
public sealed record EtherCatMasterSlave(
    int Position,
    string Name,
    uint VendorId,
    uint ProductCode,
    uint Revision,
    ushort ConfiguredAddress,
    ushort State,
    ushort AlStatusCode,
    ushort MailboxProtocols);
