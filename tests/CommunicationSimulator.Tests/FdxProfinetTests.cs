using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Common_DataTypes;
using CommunicationSimulator.Fdx;
using CommunicationSimulator.Profinet;

public class FdxProfinetTests
{
    static int FreePort() { using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)); return ((IPEndPoint)u.Client.LocalEndPoint).Port; }

    static bool Until(Func<bool> condition) { for (int i = 0; i < 1000 && !condition(); i++) Thread.Sleep(10); return condition(); }

    static FdxSettings Fdx(int port, bool remoteControl) => new FdxSettings
    {
        Port = port, TimeoutMilliseconds = 5000, AllowRemoteControl = remoteControl,
        Groups = [new FdxGroup { Id = 7, InitialHex = "0102" }]
    };

    [Fact]
    public async Task FdxClientAndServerExchangeDataCyclicGroupAndStatus()
    {
        int port = FreePort();
        using var server = new Endpoint(true, Fdx(port, true));
        using var client = new Endpoint(false, Fdx(port, true));
        var data = new ConcurrentQueue<byte[]>(); var written = new ConcurrentQueue<byte[]>(); var status = new ConcurrentQueue<bool>();
        client.DataReceived += (id, bytes) => { if (id == 7) data.Enqueue(bytes); };
        client.StatusReceived += (running, _) => status.Enqueue(running);
        server.DataReceived += (_, bytes) => written.Enqueue(bytes);
        await server.OpenAsync(); await client.OpenAsync();

        await client.RequestAsync(Protocol.Group(CommandCode.DataRequest, 7));
        Assert.True(data.TryDequeue(out byte[] first)); Assert.Equal(new byte[] { 1, 2 }, first);

        await client.RequestAsync(Protocol.Exchange(7, new byte[] { 9, 8 }));
        Assert.True(Until(() => written.Count == 1)); Assert.Equal(new byte[] { 9, 8 }, server.ReadGroup(7));

        await client.RequestAsync(Protocol.Make(CommandCode.Start));
        Assert.True(server.Running); Assert.True(status.TryDequeue(out bool running) && running);

        await client.RequestAsync(Protocol.Cyclic(7, 10));
        Assert.True(Until(() => data.Count >= 3)); Assert.All(data, d => Assert.Equal(new byte[] { 9, 8 }, d));
    }

    [Fact]
    public async Task FdxServerRefusesRemoteStartAndUnknownGroup()
    {
        int port = FreePort();
        using var server = new Endpoint(true, Fdx(port, false));
        using var client = new Endpoint(false, Fdx(port, false));
        var status = new ConcurrentQueue<bool>(); var activity = new ConcurrentQueue<string>();
        client.StatusReceived += (running, _) => status.Enqueue(running);
        client.Activity += activity.Enqueue;
        await server.OpenAsync(); await client.OpenAsync();

        await client.RequestAsync(Protocol.Make(CommandCode.Start));
        Assert.False(server.Running); Assert.True(status.TryDequeue(out bool running) && !running);
        await client.RequestAsync(Protocol.Group(CommandCode.DataRequest, 99));
        Assert.Contains("FDX error 2 for group 99", activity);
    }

    [Fact]
    public async Task FdxRequestWithoutReplyTimesOut()
    {
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var settings = Fdx(((IPEndPoint)silent.Client.LocalEndPoint).Port, false); settings.TimeoutMilliseconds = 100;
        using var client = new Endpoint(false, settings);
        await client.OpenAsync();
        await Assert.ThrowsAsync<TimeoutException>(() => client.RequestAsync(Protocol.Make(CommandCode.StatusRequest)));
    }

    [Fact]
    public void DcpIdentifyAllOverLocalUdpFindsDeviceByStationName()
    {
        var settings = new ProfinetSettings { Transport = ProfinetTransport.Local_Test_UDP, TestPort = FreePort(), StationName = "press-7", VendorId = 42, DeviceId = 3 };
        using var device = new DiscoveryEndpoint(true, settings);
        using var controller = new DiscoveryEndpoint(false, settings);
        DiscoveryIdentity found = null;
        controller.Discovered = (_, identity) => found = identity;
        device.Open(); controller.Open();
        controller.Discover();
        Assert.True(Until(() => found != null));
        Assert.Equal(new DiscoveryIdentity("press-7", 42, 3), found);
    }

    [Fact]
    public void MalformedDcpFrameIsRejected()
    {
        byte[] frame = ProfinetDiscoveryController.Identify(new byte[] { 2, 0, 0, 0, 0, 1 }, 5);
        frame[14 + 10] = 1; // DCP data length beyond the frame
        var device = new ProfinetDiscoveryDevice(new byte[] { 2, 0, 0, 0, 0, 2 }, new DiscoveryIdentity("press-7", 42, 3));
        Assert.Throws<InvalidDataException>(() => device.HandleIdentify(frame));
    }
}
