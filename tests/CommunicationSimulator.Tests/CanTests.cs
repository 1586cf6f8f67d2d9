using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using CanCommunication;
using Common;
using CommunicationsHandlerSystem;

namespace CommunicationSimulator.Tests;

// CAN: devices through the registry and their driver seams, DBC and A2L decoding through CanBus.
public class CanTests
{
    static bool Until(Func<bool> condition) { for (int i = 0; i < 500 && !condition(); i++) Thread.Sleep(10); return condition(); }

    static CanRxMessage Frame(string channel, string id, params byte[] data) => CanFrame.Parse(channel, id, data).ToMessage();

    static string Write(string name, string text)
    {
        string path = Path.Combine(Path.GetTempPath(), "cantest-" + Guid.NewGuid().ToString("N") + "-" + name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void KvaserStandInIsDiscoveredAndItsTwoChannelsSeeEachOther()
    {
        var found = CanDeviceRegistry.Discover();
        var kvaser = Assert.Single(found.Devices, d => d.ProviderId == "kvaser");
        Assert.Equal(new[] { 1, 2 }, kvaser.Channels.Select(c => c.Number));
        Assert.Contains(found.Errors, e => e.StartsWith("IXXAT: ")); // absent drivers are reported, not thrown
        var bus = new CanBus();
        var handler = new CommunicationsHandler { CANBus = bus };
        using var statisticsWindow = new CanStatisticsDockableWindow { CanBus = new CanBus() }; // as the main window: first bus, then each new one
        statisticsWindow.Show();
        statisticsWindow.CanBus = bus;
        handler.CAN_SetupCommunications(kvaser.HardwareID, "500000", "", "500000", "");
        Assert.True(handler.OpenCommunications());
        try
        {
            handler.CanDevice.TransmitMessage("1", "291", [1, 2, 3]);
            handler.CanDevice.TransmitMessage("2", "4660x", [4]);
            Assert.True(Until(() => { handler.CanDevice.ReadMessages(); return bus.CanMessages.Count == 4; }));
            var received = bus.CanMessages.Single(m => m.ChannelNumber == "2" && m.MessageId == "291");
            Assert.Equal(("Rx", "01-02-03"), (received.TxRx, BitConverter.ToString(received.RawBytes)));
            Assert.Equal("Tx", bus.CanMessages.Single(m => m.ChannelNumber == "1" && m.MessageId == "291").TxRx);
            Assert.Equal("Rx", bus.CanMessages.Single(m => m.ChannelNumber == "1" && m.MessageId == "4660x").TxRx);
            Assert.Equal((2, 2), (bus.CanBusStatistics.GetStatisticAsInt("Messages Rx Total"), bus.CanBusStatistics.GetStatisticAsInt("Messages Tx Total")));
            Assert.Contains(statisticsWindow.DataGridView.Rows.Cast<DataGridViewRow>(), r => "Messages Rx Total".Equals(r.Cells[0].Value) && 2L.Equals(r.Cells[1].Value));
        }
        finally { handler.CloseCommunications(); }
        Assert.False(handler.CanDevice.IsOpen);
    }

    [Fact]
    public void DbcFileDecodesIntelMotorolaMultiplexedAndValueTableSignals()
    {
        var bus = new CanBus();
        bus.Channel1CanBusDescriptorFile.LoadFile(Write("engine.dbc", """
            VERSION ""
            BO_ 256 Engine: 8 ECU
             SG_ Rpm : 0|16@1+ (0.25,0) [0|16000] "rpm" Dash
             SG_ Torque : 23|12@0+ (1,0) [0|4095] "Nm" Dash
             SG_ Mode M : 32|8@1+ (1,0) [0|3] "" Dash
             SG_ Pressure m1 : 40|16@1+ (0.1,0) [0|6553.5] "kPa" Dash
             SG_ Level m2 : 40|8@1+ (1,0) [0|255] "%" Dash
            VAL_ 256 Mode 0 "Off" 1 "Run" 2 "Idle" ;
            VAL_ IgnitionSwitch 0 "Off" 1 "On" ;
            """));
        Assert.Equal("", bus.Channel1CanBusDescriptorFile.LastError);
        bus.AddOrUpdateCanMessage(Frame("1", "256", 0x10, 0x27, 0x12, 0x30, 0x01, 0xE8, 0x03, 0x00));
        var signals = bus.CanMessages.Single().Signals;
        Assert.Equal(new[] { "2500 rpm", "291 Nm", "1 (Run)", "100 kPa", "Inactive" }, signals.Select(s => s.Value));
        Assert.Equal("Inactive", signals[4].Status);
        Assert.Equal("UInt16", bus.Channel1CanBusDescriptorFile.GetSignalInfo("256", "Rpm").RenderDataTypeStr);
    }

    [Fact]
    public void MalformedDbcAndUndefinedMessageIdAreReported()
    {
        var bus = new CanBus();
        bus.Channel1CanBusDescriptorFile.LoadFile(Write("bad.dbc", "BO_ 256 Engine: 8 ECU\n SG_ Rpm : 0|16@1+ (0.25,0) [0|16000 \"rpm\" Dash\n"));
        Assert.EndsWith("bad.dbc: Line 2: Malformed SG_ signal definition.", bus.Channel1CanBusDescriptorFile.LastError);
        bus.Channel2CanBusDescriptorFile.LoadFile(Write("unknown.dbc", "BO_ 256 Engine: 8 ECU\n SG_ Rpm : 0|16@1+ (1,0) [0|65535] \"rpm\" Dash\nVAL_ 512 Rpm 0 \"Stop\" ;\n"));
        Assert.EndsWith("Line 3: Metadata references an undefined message.", bus.Channel2CanBusDescriptorFile.LastError);
        bus.AddOrUpdateCanMessage(Frame("1", "256", 1, 2));
        Assert.Equal(bus.Channel1CanBusDescriptorFile.LastError, bus.CanMessages.Single().Notes); // the receive window's Notes show it
        Assert.Empty(bus.CanMessages.Single().Signals);
        Assert.Contains("Standard IDs are 0-2047", Assert.Throws<ArgumentException>(() => CanFrame.Parse("1", "2048", [])).Message); // sending an ID out of range
    }

    [Fact]
    public void NotesFilterHidesTheRowsWhoseNotesDoNotMatchTheFirstRowToo()
    {
        var bus = new CanBus();
        foreach (string id in new[] { "100", "101", "102" }) bus.AddOrUpdateCanMessage(Frame("1", id, 1));
        bus.CanMessages[2].Notes = "brake";
        using var window = new CanReceiveDockableWindow { CanBus = bus };
        window.DataGridView.DataSource = bus.CanMessages;
        window.Show();
        window.Controls.OfType<ToolStrip>().SelectMany(t => t.Items.OfType<ToolStripTextBox>()).Single(b => b.Name == "notesFilter").Text = "BRAKE";
        Assert.Equal(new[] { false, false, true }, window.DataGridView.Rows.Cast<DataGridViewRow>().Select(r => r.Visible));
    }

    [Fact]
    public void CcpDaqFrameIsDecodedByTheA2lFile()
    {
        var bus = new CanBus();
        var a2l = bus.Channel1CanBusDescriptorFile;
        a2l.LoadFile(Write("ecu.a2l", """
            /begin PROJECT P "" /begin MODULE M ""
              /begin MOD_COMMON "" BYTE_ORDER MSB_LAST /end MOD_COMMON
              /begin IF_DATA ASAP1B_CCP /begin TP_BLOB 0x201 0x202 0x700 0x701 0x0 1 /end TP_BLOB /end IF_DATA
              /begin COMPU_METHOD Speed "" LINEAR "%6.1" "km/h" COEFFS_LINEAR 0.5 -10 /end COMPU_METHOD
              /begin MEASUREMENT VehicleSpeed "speed" UWORD Speed 0 0 0 300 ECU_ADDRESS 0x2000 /end MEASUREMENT
              /begin MEASUREMENT Gear "" UBYTE NO_COMPU_METHOD 0 0 0 8 ECU_ADDRESS 0x2002 /end MEASUREMENT
              /begin MEASUREMENT Map "" UWORD Table 0 0 0 8 ECU_ADDRESS 0x3000 /end MEASUREMENT /* no such conversion */
            /end MODULE /end PROJECT
            """));
        Assert.Equal("", a2l.LastError);
        Assert.True(a2l.IsA2l);
        // master (CRO 0x700) command and slave (DTO 0x701) response pairs: CONNECT, GET_DAQ_SIZE (DAQ on 0x701),
        // SET_DAQ_PTR, two WRITE_DAQ entries (0x2000 2 bytes, 0x2002 1 byte), START_STOP.
        byte[][] commands = [[0x01, 1, 0, 0], [0x14, 2, 0, 0, 0x01, 0x07, 0, 0], [0x15, 3, 0, 0, 0], [0x16, 4, 2, 0, 0x00, 0x20, 0, 0],
            [0x16, 5, 1, 0, 0x02, 0x20, 0, 0], [0x06, 6, 1, 0, 0, 0, 0, 1]];
        foreach (var command in commands)
        {
            bus.AddOrUpdateCanMessage(Frame("1", "1792", command));
            bus.AddOrUpdateCanMessage(Frame("1", "1793", 0xFF, 0, command[1], 1, 0));
        }
        bus.AddOrUpdateCanMessage(Frame("1", "1793", 0x00, 0xC8, 0x00, 0x03));
        var signals = bus.CanMessages.Single(m => m.MessageId == "1793").Signals;
        Assert.Equal(new[] { "VehicleSpeed [DAQ 0, ODT 0]", "Gear [DAQ 0, ODT 0]" }, signals.Select(s => s.SignalName));
        Assert.Equal(new[] { "90 km/h", "3" }, signals.Select(s => s.Value));
        Assert.Contains("2 measurement mapping(s). Unsupported definitions: 1", a2l.CalibrationStatus);
    }

    [Fact]
    public void EveryWindowsDataTypeNameMapsToTheRenderersName()
    {
        Assert.Equal(new[] { "Default", "RawHex", "RawDec", "RawBin", "RawBit", "SInt8", "SInt16", "SInt32", "SInt64", "UInt8", "UInt16", "UInt32", "UInt64", "Float32", "Float64", "Ascii" },
            Enum.GetValues(typeof(CanBusDataType)).Cast<CanBusDataType>().Distinct().Select(t => t.ToString()));
        Assert.Equal(new[] { CanBusDataType.RawHex, CanBusDataType.RawDec, CanBusDataType.RawBit, CanBusDataType.SInt8, CanBusDataType.UInt8, CanBusDataType.Float64, CanBusDataType.Ascii },
            new[] { CanBusDataType.HEX, CanBusDataType.Decimal, CanBusDataType.Binary_Editable, CanBusDataType.SByte, CanBusDataType.Byte, CanBusDataType.SIGNED_FLOAT, CanBusDataType.STRING });
        Assert.Equal(("MSB", "LSB"), (CanBusByteOrder.MotorolaMSB.ToString(), CanBusByteOrder.Little.ToString()));
        Assert.Equal(CommunicationType.CAN, CommunicationType.CAN_Bus);
    }

    sealed class FakeVector : IVectorCanApi
    {
        public readonly ConcurrentQueue<byte[]> Events = new();
        public readonly List<(ulong mask, uint rate)> Bitrates = [];
        public void OpenDriver() { }
        public void CloseDriver() { }
        public byte[] GetConfiguration()
        {
            var data = new byte[14576]; data[4] = 2; // two VN1630A channels, serial 1234
            for (int i = 0; i < 2; i++)
            {
                int o = 48 + i * 227; data[o + 32] = 57; data[o + 34] = (byte)i; data[o + 41] = (byte)i; data[o + 42] = (byte)(1 << i); data[o + 56] = 1; data[o + 147] = 0xD2; data[o + 148] = 4;
            }
            return data;
        }
        public int OpenPort(ulong mask, out ulong permission) { permission = mask; return 7; }
        public void ClosePort(int port) { }
        public void SetBitrate(int port, ulong mask, uint rate) => Bitrates.Add((mask, rate));
        public void SetMode(int port, ulong mask) { }
        public void Activate(int port, ulong mask) { }
        public void Deactivate(int port, ulong mask) { }
        public int Receive(int port, byte[] message) { if (!Events.TryDequeue(out var e)) return 0; e.CopyTo(message, 0); return 1; }
        public ulong Time(int port) => 0;
        public void Transmit(int port, ulong mask, byte[] message) { var e = (byte[])message.Clone(); e[0] = 1; e[1] = (byte)(mask == 1 ? 1 : 0); Events.Enqueue(e); } // the other channel receives it
    }

    sealed class FakePeak : IPeakCanApi
    {
        public readonly ConcurrentQueue<byte[]> Frames = new();
        public ushort Timing;
        public uint Get(ushort channel, byte parameter, byte[] buffer)
        {
            if (parameter == 42) buffer[0] = 1; // attached channels
            if (parameter == 43) { buffer[0] = 0x51; buffer[2] = 5; Encoding.ASCII.GetBytes("PCAN-USB").CopyTo(buffer, 8); }
            if (parameter == 48) Encoding.ASCII.GetBytes("6f1e2d3c-0000-4000-8000-00000000abcd").CopyTo(buffer, 0);
            if (parameter == 13) buffer[0] = 1; // available
            return 0;
        }
        public uint Set(ushort channel, byte parameter, uint value) => 0;
        public uint Initialize(ushort channel, ushort baud) { Timing = baud; return 0; }
        public uint Uninitialize(ushort channel) => 0;
        public uint Status(ushort channel) => 0;
        public uint Read(ushort channel, byte[] message, byte[] timestamp) { if (!Frames.TryDequeue(out var f)) return 0x20; f.CopyTo(message, 0); return 0; }
        public uint Write(ushort channel, byte[] message) { var echo = (byte[])message.Clone(); echo[4] |= 0x20; Frames.Enqueue(echo); return 0; }
        public string Error(uint status) => "error " + status;
    }

    static CanBus SendAndRead(CanDeviceDescriptor device, CanChannelConfiguration[] channels, string channel, string id, byte[] data)
    {
        var bus = new CanBus();
        var session = device.CreateSession();
        session.CanBus = bus;
        session.Open(device.HardwareID);
        try
        {
            session.Configure(channels);
            session.TransmitMessage(channel, id, data);
            Assert.True(Until(() => { session.ReadMessages(); return bus.CanMessages.Count == 1; }));
        }
        finally { session.Close(); }
        return bus;
    }

    [Fact]
    public void VectorAndPeakDevicesWorkThroughTheirDriverSeams()
    {
        var vector = new FakeVector();
        var pair = Assert.Single(VectorCanDevice.Discover(vector));
        Assert.Equal(("vector:57:1234:1", 2), (pair.HardwareID, pair.Channels.Count));
        var bus = SendAndRead(pair, [new() { Number = 1, BaudRate = 500000, Enabled = true }, new() { Number = 2, BaudRate = 250000, Enabled = true }], "1", "536870911x", [9, 8]);
        Assert.Equal(new[] { (1UL, 500000u), (2UL, 250000u) }, vector.Bitrates);
        var frame = bus.CanMessages.Single();
        Assert.Equal(("2", "536870911x", "Rx", "09-08"), (frame.ChannelNumber, frame.MessageId, frame.TxRx, BitConverter.ToString(frame.RawBytes)));

        var peak = new FakePeak();
        var usb = Assert.Single(PeakCanDevice.Discover(peak));
        Assert.Equal("peak:6f1e2d3c-0000-4000-8000-00000000abcd:0", usb.HardwareID);
        frame = SendAndRead(usb, [new() { Number = 1, BaudRate = 500000, Enabled = true }], "1", "291", [7]).CanMessages.Single();
        Assert.Equal((0x001C, "291", "Tx", "07"), ((int)peak.Timing, frame.MessageId, frame.TxRx, BitConverter.ToString(frame.RawBytes)));
    }
}
