/*
 * Defines Modbus connection settings that are edited in a property grid and checked before use.
 * ModbusSettingsConverter makes every property read-only while Locked is set, and Copy produces an
 * unlocked copy with its own initial-value list. Validate enforces enum, address, unit, timing and
 * serial-line rules in a fixed order, throwing ArgumentException at the first failure.
 * ModbusFramingConverter narrows the framing choices offered for a serial connection.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO.Ports;
using System.Xml.Serialization;

namespace Common_DataTypes;
public enum ModbusConnection { TCP, RS232, RS485 }
public enum ModbusFraming { TCP, RTU, ASCII }
public enum ModbusArea { Coils, DiscreteInputs, HoldingRegisters, InputRegisters }

/// <summary>
/// One seeded table entry; for Coils and DiscreteInputs, Validate accepts only Value 0 or 1.
/// </summary>
public sealed class ModbusInitialValue
{
    public ModbusArea Area { get; set; }
    public int Address { get; set; }
    public ushort Value { get; set; }
}

public sealed class ModbusSettingsConverter:ExpandableObjectConverter
{
    public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext? context, object? value, Attribute[]? attributes)
    {
        // Unlocked settings, or any other object, get the base descriptors unchanged; only a
        // locked ModbusSettings has its descriptors rebuilt.
        var properties=base.GetProperties(context,value,attributes);if(value is not ModbusSettings s||!s.Locked)return properties;
        // Each descriptor is recreated with ReadOnlyAttribute.Yes added, so a property grid shows
        // the value but blocks editing.
        var read=new List<PropertyDescriptor>();foreach(PropertyDescriptor p in properties)read.Add(TypeDescriptor.CreateProperty(typeof(ModbusSettings),p,ReadOnlyAttribute.Yes));
        return new PropertyDescriptorCollection([.. read]);
    }
}

[TypeConverter(typeof(ModbusSettingsConverter))]
public sealed class ModbusSettings
{
    [Browsable(false),XmlIgnore] public bool Locked { get; set; }
    [Category("Connection"),Description("TCP or a serial RS232/RS485 adapter. RS485 requires appropriate external wiring and an adapter with automatic direction control.")] public ModbusConnection Connection { get; set; }
    [Category("Connection"),Description("TCP uses standard MBAP framing. RTU/ASCII use serial framing, or an explicit raw TCP tunnel when Connection is TCP.")] public ModbusFraming Framing { get; set; }
    [Browsable(false)]
    public List<ModbusInitialValue> InitialValues { get; set; } = [];

    [Category("TCP"),Description("Remote host for a client; local bind IP for a server. Use 0.0.0.0 to listen on all interfaces.")] public string Host { get; set; } = "127.0.0.1";
    [Category("TCP")] public int Port { get; set; } = 502;
    [Category("Serial"),DisplayName("COM port")] public string SerialPort { get; set; } = "COM1";
    [Category("Serial"),DisplayName("RTS enable"),Description("Static RTS line level; not software RS485 turnaround. Use an automatic-direction RS485 adapter.")] public bool RtsEnable { get; set; }
    [Category("Serial"),DisplayName("DTR enable")] public bool DtrEnable { get; set; }
    [Category("Serial"),DisplayName("Baud rate")] public int BaudRate { get; set; } = 19200;
    [Category("Serial"),DisplayName("Data bits"),Description("RTU requires 8 data bits. ASCII permits 7 or 8.")] public int DataBits { get; set; } = 8;
    [Category("Serial")] public Parity Parity { get; set; } = Parity.Even;
    [Category("Serial"),DisplayName("Stop bits")] public StopBits StopBits { get; set; } = StopBits.One;
    [Category("Protocol"),DisplayName("Unit ID"),Description("Serial: 1–247; TCP: 0–255. Client serial broadcast writes use unit 0 via the separate Broadcast write option.")] public int UnitId { get; set; } = 1;
    [Category("Protocol"),DisplayName("Timeout (ms)"),Description("Complete request/response deadline in milliseconds.")] public int TimeoutMilliseconds { get; set; } = 1000;
    [Category("Client"),DisplayName("Poll interval (ms)")] public int PollMilliseconds { get; set; } = 1000;
    [Category("Server"),DisplayName("Table size per area"),Description("Number of zero-based addresses in EACH of the four data areas. Editing the value requires disconnecting. Existing values are retained within the new range.")] public int TableSize { get; set; } = 10000;

    /// <summary>
    /// MemberwiseClone alone would share the InitialValues list, so each entry is rebuilt; a null
    /// list becomes empty and Locked is cleared.
    /// </summary>
    public ModbusSettings Copy() { var copy = (ModbusSettings)MemberwiseClone(); copy.Locked = false; copy.InitialValues = InitialValues?.Select(v => new ModbusInitialValue { Area = v.Area, Address = v.Address, Value = v.Value }).ToList() ?? []; return copy; }
    public override string ToString() => Connection + " / " + Framing + " / Unit " + UnitId.ToString(CultureInfo.InvariantCulture);
    public void Validate()
    {
        // Enum-typed properties can hold any integer through a cast, so each is compared against
        // its defined members before the other rules run.
        if (Connection is not (ModbusConnection.TCP or ModbusConnection.RS232 or ModbusConnection.RS485) || Framing is not (ModbusFraming.TCP or ModbusFraming.RTU or ModbusFraming.ASCII) || Parity is not (Parity.None or Parity.Odd or Parity.Even or Parity.Mark or Parity.Space) || StopBits is not (StopBits.None or StopBits.One or StopBits.OnePointFive or StopBits.Two)) throw new ArgumentException("Invalid Modbus connection or serial option.");
        // TCP framing over a serial line is rejected, while RTU or ASCII over TCP is allowed.
        if (Connection != ModbusConnection.TCP && Framing == ModbusFraming.TCP) throw new ArgumentException("Serial connections require RTU or ASCII framing.");
        // Host and Port are checked even for serial connections, so their defaults must stay valid
        // there.
        if (Port is < 1 or > 65535 || string.IsNullOrWhiteSpace(Host)) throw new ArgumentException("Specify a host and TCP port 1–65535.");
        // Bounds depend on the connection: RS485 with UnitId 0 fails the lower bound of 1, while
        // TCP accepts 0 and up to 255.
        if (UnitId < (Connection == ModbusConnection.TCP ? 0 : 1) || UnitId > (Connection == ModbusConnection.TCP ? 255 : 247)) throw new ArgumentException("Unit ID must be 1–247 for serial or 0–255 for TCP.");
        if (TimeoutMilliseconds is < 50 or > 60000 || PollMilliseconds is < 50 or > 3600000) throw new ArgumentException("Timeout must be 50–60000 ms and poll interval 50–3600000 ms.");
        if (TableSize is < 1 or > 65536) throw new ArgumentException("Table size must be 1–65536.");
        // A null list passes. The cap of 262144 is four areas times 65536 addresses. An Area cast
        // below 2 means Coils or DiscreteInputs, so a coil with Value 2 is rejected, and an
        // undefined Area is caught by Enum.IsDefined.
        if (InitialValues != null && (InitialValues.Count > 262144 || InitialValues.Any(v => v == null || !Enum.IsDefined(v.Area) || v.Address is < 0 or > 65535 || ((int)v.Area < 2 && v.Value > 1)))) throw new ArgumentException("Invalid Modbus initial table values.");
        // Only serial connections reach these checks: RTU with 7 data bits fails, ASCII with 7
        // passes, and StopBits.None fails for both framings.
        if (Connection != ModbusConnection.TCP && (string.IsNullOrWhiteSpace(SerialPort) || BaudRate is < 300 or > 4000000 || (Framing == ModbusFraming.RTU ? DataBits != 8 : DataBits is not (7 or 8)) || StopBits == StopBits.None)) throw new ArgumentException("Invalid serial settings: RTU needs 8 data bits; ASCII needs 7 or 8, and at least one stop bit.");
    }
}

public sealed class ModbusFramingConverter : EnumConverter
{
    public ModbusFramingConverter() : base(typeof(ModbusFraming)) { }
    /// <summary>
    /// When the grid's instance is a CommunicationSimulatorSettings with a serial current Modbus
    /// connection, only RTU and ASCII are offered, matching Validate; otherwise all three framings
    /// are listed.
    /// </summary>
    public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext? context)
        => new(context?.Instance is CommunicationSimulatorSettings s && s.CurrentModbusSettings.Connection != ModbusConnection.TCP ? [ModbusFraming.RTU, ModbusFraming.ASCII] : Enum.GetValues<ModbusFraming>());
}
