/*
 * Holds PROFINET device settings: transport, adapter, UDP test port, station name, and vendor and
 * device IDs.
 */
using System.Xml.Serialization;

namespace Common_DataTypes;

public enum ProfinetTransport
{
    Local_Test_UDP,
    Ethernet
}

public sealed class ProfinetSettings
{
    [XmlIgnore] public bool Locked { get; set; }
    public ProfinetTransport Transport { get; set; }
    public string Adapter { get; set; } = "";
    public int TestPort { get; set; } = 34964;
    public string StationName { get; set; } = "simulator-device";
    public ushort VendorId { get; set; }
    public ushort DeviceId { get; set; } = 1;
    /// <summary>
    /// Members are values or strings, so the copy is independent; Locked is copied unchanged.
    /// </summary>
    public ProfinetSettings Copy() => (ProfinetSettings)MemberwiseClone();
}
