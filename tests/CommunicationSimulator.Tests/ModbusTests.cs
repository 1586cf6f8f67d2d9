using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using Common;
using Common_DataTypes;
using CommunicationSimulator.Modbus;
using CommunicationSimulator.Sniffing;
using CommunicationsHandlerSystem;
using SharpPcap.LibPcap;

namespace CommunicationSimulator.Tests;

[Collection("Loopback capture")]
public class ModbusTests
{
    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }

    static bool Until(Func<bool> condition) { for (int i = 0; i < 500 && !condition(); i++) Thread.Sleep(10); return condition(); }

    sealed class Pty : IDisposable
    {
        public readonly string A = Path.Combine(Path.GetTempPath(), "modbus-pty-a-" + Guid.NewGuid().ToString("N")), B;
        readonly Process socat;
        public Pty()
        {
            B = A.Replace("-a-", "-b-");
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={A} pty,raw,echo=0,link={B}") { UseShellExecute = false });
            Until(() => File.Exists(A) && File.Exists(B));
        }
        public void Dispose() { socat.Kill(); socat.Dispose(); }
    }

    [Fact]
    public async Task ClientAndServerWindowsReadAndWriteCoilsAndRegisters()
    {
        int port = FreePort();
        var served = new ModbusSettings { Port = port, TableSize = 100, TimeoutMilliseconds = 5000, InitialValues = [new ModbusInitialValue { Area = ModbusArea.HoldingRegisters, Address = 5, Value = 1234 }] };
        var clientSettings = new ModbusSettings { Port = port, TimeoutMilliseconds = 5000 };
        using var server = new ModbusWindow(true, () => served);
        using var client = new ModbusWindow(false, () => clientSettings) { Width = 1200 };
        client.Show(); // Mono sizes a tool-strip text box to its text: each keeps its width, so 40001 shows whole
        Assert.All(client.Controls.OfType<ToolStrip>().Single().Items.OfType<ToolStripTextBox>(), box => Assert.True(box.TextBox.Width >= 50, box.ToolTipText));
        SynchronizationContext.SetSynchronizationContext(null); // no message loop here: the windows' awaits resume on the pool
        await server.ConnectAsync();
        await client.ConnectAsync();
        Assert.True(server.Connected && client.Connected && clientSettings.Locked);

        Assert.Equal("Reply: 1234", await client.Send(3, 5, 1));
        Assert.Equal("Write acknowledged", await client.Send(15, 0, 0, [1, 0, 1]));
        Assert.Equal("Reply: 1, 0, 1", await client.Send(1, 0, 3));
        Assert.Equal("Write acknowledged", await client.Send(16, 10, 0, [7, 8]));
        Assert.Equal("Reply: 7, 8", await client.Send(3, 10, 2));
        Assert.Equal("Exception 0x02", await client.Send(3, 99, 2));
        await Task.Delay(1000); // idle past the server's 250 ms receive time-out: the client stays served
        Assert.Equal("Reply: 7, 8", await client.Send(3, 10, 2));
        server.Disconnect(); // the lost server's error shows, not only "Disconnected"
        Assert.NotEqual("Disconnected", await client.Send(3, 10, 2));
        Assert.False(client.Connected || clientSettings.Locked);
    }

    [Theory]
    [InlineData(ModbusFraming.RTU)]
    [InlineData(ModbusFraming.ASCII)]
    public void SerialFramingOverPseudoTerminalPair(ModbusFraming framing)
    {
        using var pty = new Pty();
        ModbusSettings Line(string name) => new() { Connection = ModbusConnection.RS485, Framing = framing, SerialPort = name, BaudRate = 115200, TableSize = 50, TimeoutMilliseconds = 5000 };
        using var server = new Session(Line(pty.B), true);
        using var client = new Session(Line(pty.A), false);
        server.Start();
        client.Start();
        client.Exchange(Protocol.Request(6, 3, 1, [42]));
        Assert.Equal([42], server.Store.Snapshot(ModbusArea.HoldingRegisters, 3, 1));
        Assert.Equal([0, 42], client.Exchange(Protocol.Request(3, 2, 2)));
        Assert.Equal(2, Assert.Throws<ModbusException>(() => client.Exchange(Protocol.Request(1, 49, 2))).Code);
    }

    [Fact]
    public void SnifferPairsCapturedTcpRequestsAndRepliesAndExportsThem()
    {
        int port = FreePort();
        var config = new CommunicationSimulatorSettings { Communication_Type = CommunicationType.Ethernet_Sniffer, Ethernet_Decode_Protocol = EthernetDecodeProtocol.Modbus_TCP, Sniffer_Modbus_Port = port };
        var decoder = (ModbusPassiveDecoder)PassiveProtocolRegistry.Create(config);
        var capture = new CommunicationsHandler { PassiveTcpDecoderOnly = true };
        capture.PassiveChunkCaptured += decoder.FeedTcp;
        try
        {
            // its own device object: the adapter list's objects are shared with the engine's capture tests
            capture.PCAP_StartCapturing(LibPcapLiveDeviceList.New().Single(d => d.Name == "lo"), CommunicationType.Ethernet_Sniffer);
            using var server = new Session(new ModbusSettings { Port = port, TableSize = 20, TimeoutMilliseconds = 5000 }, true);
            server.Start();
            server.Store.Set(ModbusArea.HoldingRegisters, 2, 77);
            using var client = new Session(new ModbusSettings { Port = port, TimeoutMilliseconds = 5000 }, false);
            client.Start();
            client.Exchange(Protocol.Request(6, 1, 1, [5]));
            client.Exchange(Protocol.Request(3, 1, 2));
            Assert.True(Until(() => decoder.Transactions.Count(t => t.Result == "response") == 2), string.Join("\n", decoder.DrainMessages()));
        }
        finally { capture.CloseCommunications(); }
        var values = decoder.Values.OrderBy(v => v.Address).ToArray();
        Assert.Equal([(5, 5), (null, 77)], values.Select(v => (v.Client, v.Server)));

        SniffValue[] plotted = null;
        using var window = new ModbusSnifferWindow(() => decoder, rows => plotted = rows, () => { });
        window.RefreshValues();
        var grid = window.Controls.OfType<DataGridView>().Single();
        Assert.Equal(2, grid.Rows.Count);
        grid.Rows[1].Selected = true;
        window.Controls.OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>().Single(i => i.Text == "Plot selected values").PerformClick();
        Assert.Equal(77, plotted.Single().Server);

        string csv = Path.GetTempFileName();
        ModbusSnifferWindow.WriteCsv(csv, decoder.Transactions);
        Assert.Equal(5, File.ReadAllLines(csv).Length);
        File.Delete(csv);
    }

    [Fact]
    public void SnifferPairsTwoSerialChannelsAndDropsBadCrc()
    {
        var config = new CommunicationSimulatorSettings { Communication_Type = CommunicationType.Serial_Sniffer, Serial_Decode_Protocol = SerialDecodeProtocol.Modbus_RTU };
        var decoder = (ModbusPassiveDecoder)PassiveProtocolRegistry.Create(config);
        using var requests = new Pty();
        using var replies = new Pty();
        var handlers = new[] { requests.A, requests.B, replies.A, replies.B }.Select(name =>
        {
            var handler = new CommunicationsHandler();
            handler.Serial_SetupCommunications(name, 115200, 8, Parity.None, StopBits.One, Handshake.None);
            Assert.True(handler.OpenCommunications());
            return handler;
        }).ToArray();
        handlers[1].PassiveChunkCaptured += chunk => decoder.FeedSerial(1, chunk.CopyBytes(), chunk.Utc);
        handlers[3].PassiveChunkCaptured += chunk => decoder.FeedSerial(2, chunk.CopyBytes(), chunk.Utc);
        try
        {
            var bad = Protocol.Encode(ModbusFraming.RTU, 0, 1, Protocol.Request(6, 0, 1, [99]));
            bad[bad.Length - 1] ^= 0xff;
            handlers[0].SendData(bad);
            Thread.Sleep(100);
            handlers[0].SendData(Protocol.Encode(ModbusFraming.RTU, 0, 1, Protocol.Request(3, 0, 2)));
            Assert.True(Until(() => decoder.Transactions.Any(t => t.Result == "request")));
            handlers[2].SendData(Protocol.Encode(ModbusFraming.RTU, 0, 1, [3, 4, 0, 10, 0, 20]));
            Assert.True(Until(() => decoder.Transactions.Any(t => t.Result == "response")));
        }
        finally { foreach (var handler in handlers) handler.CloseCommunications(); }
        Assert.Equal([3, 3], decoder.Transactions.Select(t => t.Function));
        Assert.Equal([10, 20], decoder.Values.OrderBy(v => v.Address).Select(v => v.Server));
        Assert.Contains(decoder.DrainMessages(), m => m.Contains("RTU CRC/framing error"));
    }
}
