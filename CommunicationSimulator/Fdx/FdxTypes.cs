/*
 * Numeric FDX command codes 1 to 11, each stored as a 16-bit unsigned value.
 */
namespace CommunicationSimulator.Fdx;

public enum CommandCode : ushort
{
    Start = 1,
    Stop = 2,
    Key = 3,
    Status = 4,
    DataExchange = 5,
    DataRequest = 6,
    DataError = 7,
    FreeRunningRequest = 8,
    FreeRunningCancel = 9,
    StatusRequest = 10,
    SequenceError = 11
}
