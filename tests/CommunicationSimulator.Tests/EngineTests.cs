using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Common;
using Common_DataTypes;
using CommunicationsHandlerSystem;
using EtherCatCommunication;
using SharpPcap;
using SharpPcap.LibPcap;

namespace CommunicationSimulator.Tests;

// The transport engine set up as the main window does: events subscribed, framing set, then opened.
[Collection("Loopback capture")]
public class EngineTests
{
    const int Wait = 5000;

    sealed class Endpoint : IDisposable
    {
        public readonly CommunicationsHandler Handler = new();
        readonly BlockingCollection<MessagePacket> messages = new();
        readonly BlockingCollection<ConnectionArgs> events = new();

        public Endpoint(ReceiveTermMode mode = ReceiveTermMode.Packet)
        {
            Handler.MessageReceived += (_, m) => messages.Add(m);
            Handler.ConnectionEvents += (_, e) => events.Add(e);
            Handler.StartTerminatorsForReading = [2];
            Handler.EndTerminatorsForReading = [3];
            Handler.Term_Byte_Count = 3;
            Handler.ReceiveTermMode = mode;
            Handler.TerminatorTimeout = 1000;
            Handler.BufferCheckTimeout = 1000;
        }

        public MessagePacket NextPacket() => messages.TryTake(out var m, Wait) ? m : null;
        public string Next() => NextPacket() is { } m ? Text(m.Data) : null;

        public string Event(ConnectionEventTypes type)
        {
            while (events.TryTake(out var e, Wait))
                if (e.connectionEventTypes == type) return e.Message;
            return null;
        }

        public void Dispose() => Handler.CloseCommunications();
    }

    static byte[] Bytes(string s) => Encoding.GetEncoding("iso-8859-1").GetBytes(s);
    static string Text(byte[] b) => Encoding.GetEncoding("iso-8859-1").GetString(b);

    static int FreePort(SocketType type = SocketType.Stream)
    {
        using var s = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp);
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)s.LocalEndPoint).Port;
    }

    static (Endpoint server, Endpoint client) TcpPair(ReceiveTermMode serverMode, int port = 0)
    {
        if (port == 0) port = FreePort();
        var server = new Endpoint(serverMode);
        var client = new Endpoint();
        server.Handler.TCP_Listen_SetupCommunications(port);
        Assert.True(server.Handler.OpenCommunications());
        Assert.NotNull(server.Event(ConnectionEventTypes.Listening));
        Assert.True(client.Handler.TCP_Connect_SetupCommunications("127.0.0.1", port));
        Assert.True(client.Handler.OpenCommunications());
        Assert.NotNull(client.Event(ConnectionEventTypes.Opened));
        Assert.NotNull(server.Event(ConnectionEventTypes.Opened));
        return (server, client);
    }

    [Theory]
    [InlineData(ReceiveTermMode.STX_ETX_Bytes, "\u0002ab\u0003\u0002c", "d\u0003", "\u0002ab\u0003|\u0002cd\u0003")]
    [InlineData(ReceiveTermMode.STX_ETX_Bytes, "xyz\u0002a\u0003", "\u0002b\u0003", "\u0002a\u0003|\u0002b\u0003")] // bytes before the start are dropped
    [InlineData(ReceiveTermMode.Byte_Count, "abcd", "efg", "abc|def")]
    [InlineData(ReceiveTermMode.Timeout, "ab", "cd", "abcd")]
    public void TcpClientToServerFramesMessages(ReceiveTermMode mode, string first, string second, string expected)
    {
        var (server, client) = TcpPair(mode);
        using (server)
        using (client)
        {
            client.Handler.SendData(Bytes(first));
            Thread.Sleep(50);
            client.Handler.SendData(Bytes(second));
            foreach (string message in expected.Split('|'))
                Assert.Equal(message, server.Next());

            server.Handler.SendData(Bytes("reply"));
            Assert.Equal("reply", client.Next());
        }
    }

    [Fact]
    public void SendsQueuedWhileWaitingForAResponseAllGoOutWhenItArrives()
    {
        var (server, client) = TcpPair(ReceiveTermMode.STX_ETX_Bytes);
        using (server)
        using (client)
        {
            client.Handler.SendData(Bytes("\u0002HB\u0003")); // as the heartbeat does
            client.Handler.QueueSendsUntilReponse = true;
            Assert.Equal("\u0002HB\u0003", server.Next());
            client.Handler.SendData(Bytes("\u0002a\u0003"));
            client.Handler.SendData(Bytes("\u0002b\u0003"));
            server.Handler.SendData(Bytes("ack"));
            Assert.Equal("ack", client.Next());
            Assert.Equal("\u0002a\u0003", server.Next());
            Assert.Equal("\u0002b\u0003", server.Next());
        }
    }

    [Fact]
    public void TcpPeerGoneAndRefusedConnectionAreReported()
    {
        int port = FreePort();
        var (server, client) = TcpPair(ReceiveTermMode.Packet, port);
        using (client)
        {
            server.Dispose();
            Assert.NotNull(client.Event(ConnectionEventTypes.Closed));
            Assert.True(SpinWait.SpinUntil(() => !client.Handler.PortsAlreadyOpen, Wait));
        }
        using (var again = new Endpoint()) // Disconnect, then Connect on the same port listens at once
        {
            again.Handler.TCP_Listen_SetupCommunications(port);
            Assert.True(again.Handler.OpenCommunications());
        }

        using var refused = new Endpoint();
        refused.Handler.TCP_Connect_SetupCommunications("127.0.0.1", FreePort());
        refused.Handler.OpenCommunications();
        Assert.Contains("Could not open TCP remote", refused.Event(ConnectionEventTypes.Error));
    }

    [Fact]
    public void TcpServerOnPortInUseFails()
    {
        var occupant = new TcpListener(IPAddress.Loopback, 0);
        occupant.Start();
        try
        {
            using var server = new Endpoint();
            server.Handler.TCP_Listen_SetupCommunications(((IPEndPoint)occupant.LocalEndpoint).Port);
            Assert.False(server.Handler.OpenCommunications());
            Assert.Contains("already in use", server.Event(ConnectionEventTypes.Error));
        }
        finally { occupant.Stop(); }
    }

    [Fact]
    public void UdpSendsAndReceivesDatagrams()
    {
        int portA = FreePort(SocketType.Dgram), portB = FreePort(SocketType.Dgram);
        using var a = new Endpoint();
        using var b = new Endpoint();
        a.Handler.UDP_SetupCommunications(portA, "127.0.0.1", portB, "127.0.0.1");
        b.Handler.UDP_SetupCommunications(portB, "127.0.0.1", portA, "127.0.0.1");
        Assert.True(a.Handler.OpenCommunications());
        Assert.True(b.Handler.OpenCommunications());

        a.Handler.SendData(Bytes("ping"));
        var packet = b.NextPacket();
        Assert.Equal("ping", Text(packet.Data));
        Assert.Equal(portA, packet.DataPacket.SourcePort);
        Assert.Equal(portB, packet.DataPacket.DestinationPort);
        b.Handler.SendData(Bytes("pong"));
        Assert.Equal("pong", a.Next());
    }

    [Fact]
    public void UdpMitmForwardsBetweenDevices()
    {
        using var device1 = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var device2 = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        device1.Client.ReceiveTimeout = device2.Client.ReceiveTimeout = Wait;
        int local1 = FreePort(SocketType.Dgram), local2 = FreePort(SocketType.Dgram);
        using var side1 = new Endpoint();
        using var side2 = new Endpoint();
        side1.Handler.UDP_MITM_SetupCommunications("127.0.0.1", local1, "127.0.0.1", ((IPEndPoint)device1.Client.LocalEndPoint).Port);
        side2.Handler.UDP_MITM_SetupCommunications("127.0.0.1", local2, "127.0.0.1", ((IPEndPoint)device2.Client.LocalEndPoint).Port);
        Assert.True(side1.Handler.OpenCommunications() && side2.Handler.OpenCommunications());
        Assert.True(side1.Handler.UDP_MITM_StartReceiving(side2.Handler) && side2.Handler.UDP_MITM_StartReceiving(side1.Handler));

        IPEndPoint from = null;
        device1.Send(Bytes("to device 2"), 11, new IPEndPoint(IPAddress.Loopback, local1));
        Assert.Equal("to device 2", Text(device2.Receive(ref from)));
        Assert.Equal(local2, from.Port);
        Assert.Equal("to device 2", side1.Next());

        device2.Send(Bytes("to device 1"), 11, new IPEndPoint(IPAddress.Loopback, local2));
        Assert.Equal("to device 1", Text(device1.Receive(ref from)));
        Assert.Equal(local1, from.Port);
    }

    [Fact]
    public void MulticastSendAndReceiveOnLoopback()
    {
        int port = FreePort(SocketType.Dgram);
        using var receiver = new Endpoint();
        using var sender = new Endpoint();
        receiver.Handler.UDP_Multicast_SetupCommunications("239.255.0.1", port, "127.0.0.1", UdpMulticastOperation.ReceiveOnly, 0, true, true);
        sender.Handler.UDP_Multicast_SetupCommunications("239.255.0.1", port, "127.0.0.1", UdpMulticastOperation.SendOnly, 0, true, true);
        Assert.True(receiver.Handler.OpenCommunications());
        Assert.True(sender.Handler.OpenCommunications());

        sender.Handler.SendData(Bytes("group"));
        Assert.Equal("group", receiver.Next());
        Assert.Null(receiver.Handler.SendData(Bytes("receive only")));
    }

    [Fact]
    public void MulticastOnUnknownAdapterFails()
    {
        using var receiver = new Endpoint();
        receiver.Handler.UDP_Multicast_SetupCommunications("239.255.0.1", FreePort(SocketType.Dgram), "192.0.2.1", UdpMulticastOperation.ReceiveOnly, 0, true, true);
        Assert.False(receiver.Handler.OpenCommunications());
        Assert.Contains("not assigned to a local IPv4 adapter", receiver.Event(ConnectionEventTypes.Error));
    }

    [Fact]
    public void SerialOverPseudoTerminalPair()
    {
        string a = Path.Combine(Path.GetTempPath(), "engine-pty-a-" + Guid.NewGuid().ToString("N"));
        string b = a.Replace("-a-", "-b-");
        using var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={a} pty,raw,echo=0,link={b}") { UseShellExecute = false });
        try
        {
            for (int i = 0; i < 50 && !(File.Exists(a) && File.Exists(b)); i++) Thread.Sleep(100);
            using var end1 = new Endpoint();
            using var end2 = new Endpoint(ReceiveTermMode.STX_ETX_Bytes);
            end1.Handler.Serial_SetupCommunications(a, 115200, 8, Parity.None, StopBits.One, Handshake.None);
            end2.Handler.Serial_SetupCommunications(b, 115200, 8, Parity.None, StopBits.One, Handshake.None);
            Assert.True(end1.Handler.OpenCommunications());
            Assert.True(end2.Handler.OpenCommunications());

            end1.Handler.SendData(Bytes("\u0002serial\u0003"));
            Assert.Equal("\u0002serial\u0003", end2.Next());
            end2.Handler.SendData(Bytes("back"));
            Assert.Equal("back", end1.Next());

            using var missing = new Endpoint();
            missing.Handler.Serial_SetupCommunications(a + "-missing", 9600, 8, Parity.None, StopBits.One, Handshake.None);
            Assert.False(missing.Handler.OpenCommunications());
            Assert.Contains("Could not open Serial port", missing.Event(ConnectionEventTypes.Error));
        }
        finally { socat.Kill(); }
    }

    static LibPcapLiveDevice Loopback(CommunicationsHandler handler) =>
        handler.PCAP_GetAdapters().Select(adapter => adapter.Device).OfType<LibPcapLiveDevice>().Single(device => device.Name == "lo");

    [Fact]
    public void CapturesUdpDatagramOnLoopback()
    {
        int port = FreePort(SocketType.Dgram);
        using var sniffer = new Endpoint();
        var handler = sniffer.Handler;
        handler.Device1IP = handler.Device2IP = IPAddress.Loopback;
        handler.SourceIpFilters.Add(IPAddress.Loopback);
        handler.DestinationIpFilters.Add(IPAddress.Loopback);
        handler.SourcePortsFilters = [port];
        handler.DestinationPortsFilters = [port];
        handler.SnifferProtocol = Lan_Protocol.UDP;
        handler.PacketLogging_Options = PacketLogging_Options.All;
        var log = new BlockingCollection<string>();
        Utilities.WriteToOutputWindowEventHandler write = log.Add;
        Utilities.WriteToOutputWindowEvent += write;
        try
        {
            handler.PCAP_StartCapturing(Loopback(handler), CommunicationType.Ethernet_Sniffer);
            Assert.NotNull(sniffer.Event(ConnectionEventTypes.Opened));
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            udp.Send(Bytes("sniffed"), 7, new IPEndPoint(IPAddress.Loopback, port));

            var packet = sniffer.NextPacket();
            Assert.Equal("sniffed", Text(packet.Data));
            Assert.Equal(port, packet.DataPacket.DestinationPort);
            string line = $"-> 127.0.0.1:{port}, 7 bytes", entry;
            while (log.TryTake(out entry, Wait) && !entry.Contains(line)) { }
            Assert.Contains(line, entry);
        }
        finally { Utilities.WriteToOutputWindowEvent -= write; }
    }

    [Fact]
    public void CapturesEtherCatFrameOnLoopback()
    {
        using var sniffer = new Endpoint();
        var frames = new BlockingCollection<CaptureFrame>();
        sniffer.Handler.EtherCatFrameCaptured += frames.Add;
        sniffer.Handler.PCAP_StartCapturing(Loopback(sniffer.Handler), CommunicationType.EtherCAT_Sniffer);
        Assert.NotNull(sniffer.Event(ConnectionEventTypes.Opened));

        var injector = LibPcapLiveDeviceList.New().Single(device => device.Name == "lo");
        injector.Open();
        try { injector.SendPacket(EtherCatTests.Frame(0, ((byte)EtherCatCommand.LRW, 0, 0, [1, 2, 3, 4], 3))); }
        finally { injector.Close(); }

        Assert.True(frames.TryTake(out var frame, Wait));
        Assert.True(frame.IsValid, frame.Error);
        Assert.Equal([1, 2, 3, 4], frame.Datagrams[0].Data);
    }
}
