namespace EtherCatCommunication;

/// <summary>EtherCAT datagram command codes as they stand on the wire.</summary>
public enum EtherCatCommand : byte
{
    APRD = 1, APWR = 2, APRW = 3, FPRD = 4, FPWR = 5, FPRW = 6, BRD = 7, BWR = 8, BRW = 9, LRD = 10, LWR = 11, LRW = 12
}
