using EtherCatCommunication;

namespace CommunicationSimulator.Tests;

public class EtherCatTests
{
    static readonly DateTime T0 = new(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

    /// <summary>An Ethernet frame carrying the given EtherCAT datagrams (command, address, offset, data, working counter).</summary>
    internal static byte[] Frame(int vlanTags, params (byte Cmd, ushort Adp, ushort Ado, byte[] Data, ushort Wkc)[] datagrams)
    {
        var body = new List<byte>();
        for (int i = 0; i < datagrams.Length; i++)
        {
            var d = datagrams[i];
            int len = d.Data.Length | (i < datagrams.Length - 1 ? 0x8000 : 0);
            body.AddRange([d.Cmd, (byte)i, (byte)d.Adp, (byte)(d.Adp >> 8), (byte)d.Ado, (byte)(d.Ado >> 8), (byte)len, (byte)(len >> 8), 0, 0]);
            body.AddRange(d.Data);
            body.AddRange([(byte)d.Wkc, (byte)(d.Wkc >> 8)]);
        }
        var frame = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 2, 0, 0, 0, 0, 1 };
        for (int v = 0; v < vlanTags; v++) frame.AddRange([0x81, 0x00, 0x00, 0x05]);
        frame.AddRange([0x88, 0xA4, (byte)body.Count, (byte)(0x10 | body.Count >> 8)]);
        frame.AddRange(body);
        return frame.ToArray();
    }

    static byte[] WithTrailer(byte[] frame, ulong nanoseconds, byte port = 0, byte flags = 0)
        => [.. frame, 1, 1, 5, 16, 0, 0, port, flags, .. BitConverter.GetBytes(nanoseconds)];

    static byte[] AlControl(byte state) => Frame(0, ((byte)EtherCatCommand.BWR, 0, 0x0120, [state, 0], 1));
    static byte[] Cyclic() => Frame(0, ((byte)EtherCatCommand.LRW, 0, 0, [1, 2, 3, 4], 3));

    [Fact]
    public void DecodesDatagramsWithVlanTagsAndProbeTrailer()
    {
        var raw = Frame(2, ((byte)EtherCatCommand.FPRD, 0x1001, 0x0130, [0x08, 0], 1), ((byte)EtherCatCommand.LRW, 0, 0x0001, [9, 8, 7], 2));
        var plain = FrameDecoder.Decode(raw, T0, 7);
        Assert.True(plain.IsValid, plain.Error);
        Assert.Null(plain.HardwareNanoseconds);
        Assert.Equal(2, plain.Datagrams.Count);
        Assert.Equal((byte)EtherCatCommand.FPRD, plain.Datagrams[0].Command);
        Assert.Equal(0x1001, plain.Datagrams[0].Address);
        Assert.Equal(0x00010000u, plain.Datagrams[1].LogicalAddress);
        Assert.Equal([9, 8, 7], plain.Datagrams[1].Data);
        Assert.Equal(2, plain.Datagrams[1].WorkingCounter);

        var probed = FrameDecoder.Decode(WithTrailer(raw, 123_456_789, port: 2), T0);
        Assert.True(probed.IsValid, probed.Error);
        Assert.Equal(123_456_789UL, probed.HardwareNanoseconds);
        Assert.Equal((byte)2, probed.ProbePort);
        Assert.Equal(2, probed.Datagrams.Count);

        Assert.False(FrameDecoder.Decode(WithTrailer(raw, 1, flags: 0x10), T0).IsValid);
    }

    [Theory]
    [InlineData("truncated", "Truncated EtherCAT payload")]
    [InlineData("vlan", "Invalid VLAN header")]
    [InlineData("ip", "Not an EtherCAT Ethernet frame")]
    [InlineData("header", "Unsupported EtherCAT frame type/header")]
    [InlineData("continuation", "Inconsistent datagram continuation flag")]
    public void RejectsMalformedFrames(string fault, string error)
    {
        var raw = Frame(0, ((byte)EtherCatCommand.LRD, 0, 0, [1, 2, 3, 4], 1));
        switch (fault)
        {
            case "truncated": raw = raw.Take(raw.Length - 3).ToArray(); break;
            case "vlan": raw = Frame(3, ((byte)EtherCatCommand.LRD, 0, 0, [1], 1)); break;
            case "ip": raw[12] = 0x08; raw[13] = 0x00; break;
            case "header": raw[15] = 0x20; break;
            case "continuation": raw[23] |= 0x80; break;
        }
        Assert.Equal(error, FrameDecoder.Decode(raw, T0).Error);
    }

    [Fact]
    public void RecorderSplitsSessionsAndAnalysisReadsThemBack()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ecat-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(dir, "capture.pcap");
        var started = new List<string>();
        using (var recorder = new RawRecorder(path, null, splitSessions: true, segmentStarted: started.Add))
        {
            byte[][] frames = [AlControl(1), Cyclic(), AlControl(8), Cyclic(), AlControl(1), Cyclic()];
            for (int i = 0; i < frames.Length; i++) Assert.True(recorder.Append(FrameDecoder.Decode(frames[i], T0.AddMilliseconds(i))));
        }

        var archive = CaptureFile.Read(path).ToList();
        Assert.Equal(6, archive.Count);
        Assert.All(archive, f => Assert.True(f.IsValid, f.Error));
        Assert.Equal(T0.AddMilliseconds(5), archive[5].CaptureUtc);

        var index = System.Text.Json.JsonSerializer.Deserialize<RecordingIndex>(File.ReadAllText(path + ".index.json"));
        Assert.True(index.Completed);
        Assert.Equal([0, 1, 2], index.Segments.Select(s => s.Session));
        Assert.Equal(6, index.Segments.Sum(s => s.Frames));
        Assert.Equal(3, started.Count);
        var second = Path.Combine(dir, index.Segments[2].File);
        Assert.Equal(2, CaptureFile.Read(second).Count());

        var analysis = RecordingAnalysis.Load(path);
        Assert.Equal(6, analysis.TotalFrames);
        Assert.True(analysis.SessionCount >= 2);
        Assert.Equal(0, analysis.MalformedFrames);
        File.WriteAllText(path + ".index.json", "{\"FormatVersion\":2}"); // an index of another version is a warning, the frames still load
        Assert.StartsWith("Recording index could not be read", RecordingAnalysis.Load(path).RecordingWarning);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void CaptureFileRefusesBadSnapLengthAndTruncatedRecord()
    {
        var path = Path.GetTempFileName();
        byte[] header = [.. BitConverter.GetBytes(0xa1b2c3d4u), 2, 0, 4, 0, 0, 0, 0, 0, 0, 0, 0, 0, .. BitConverter.GetBytes(262144u), 1, 0, 0, 0];
        File.WriteAllBytes(path, header);
        Assert.Throws<InvalidDataException>(() => CaptureFile.Read(path).ToList());

        header = [.. header.Take(16), .. BitConverter.GetBytes(65535u), 1, 0, 0, 0];
        File.WriteAllBytes(path, [.. header, 0, 0, 0, 0, 0, 0, 0, 0, 60, 0, 0, 0, 60, 0, 0, 0, 1, 2, 3]);
        Assert.Throws<EndOfStreamException>(() => CaptureFile.Read(path).ToList());
        File.Delete(path);
        Assert.Throws<InvalidDataException>(() => RecordingAnalysis.Load(path + ".txt"));
    }

    const ushort Station = 0x1001, OutBox = 0x1000, InBox = 0x1080;

    /// <summary>Feeds one CoE SDO mailbox exchange to the decoder (command FPWR to the slave, FPRD from it).</summary>
    static void Mailbox(CoeDecoder coe, bool incoming, int counter, byte[] sdo, int service = 0)
    {
        int length = 2 + sdo.Length;
        byte[] box = [(byte)length, (byte)(length >> 8), 0, 0, 0, (byte)(counter << 4 | 3), 0, (byte)((service > 0 ? service : incoming ? 3 : 2) << 4), .. sdo];
        var command = incoming ? EtherCatCommand.FPRD : EtherCatCommand.FPWR;
        var frame = FrameDecoder.Decode(Frame(0, ((byte)command, Station, incoming ? InBox : OutBox, box, 1)), T0, counter);
        coe.Observe(frame, frame.Datagrams[0], 1, incoming ? InBox : OutBox, 128, incoming);
    }

    [Fact]
    public void DecodesExpeditedAndSegmentedSdoUploads()
    {
        var messages = new List<CoeMessage>();
        var coe = new CoeDecoder(messages.Add);
        Mailbox(coe, false, 1, [0x40, 0x00, 0x20, 0x01, 0, 0, 0, 0]);
        Mailbox(coe, true, 1, [0x4B, 0x00, 0x20, 0x01, 0x34, 0x12, 0, 0]);
        Assert.Equal([0x34, 0x12], coe.Value(Station, 0x2000, 1));
        Assert.Equal("SDO completed", messages.Last().Operation);

        Mailbox(coe, false, 2, [0x40, 0x08, 0x10, 0x00, 0, 0, 0, 0]);
        Mailbox(coe, true, 2, [0x41, 0x08, 0x10, 0x00, 10, 0, 0, 0]);
        Mailbox(coe, false, 3, [0x60, 0, 0, 0, 0, 0, 0, 0]);
        Mailbox(coe, true, 3, [0x00, (byte)'E', (byte)'L', (byte)'1', (byte)'0', (byte)'0', (byte)'8', (byte)' ']);
        Mailbox(coe, false, 4, [0x70, 0, 0, 0, 0, 0, 0, 0]);
        Mailbox(coe, true, 4, [0x19, (byte)'8', (byte)'C', (byte)'H', 0, 0, 0, 0]);
        Assert.Equal("EL1008 8CH", System.Text.Encoding.ASCII.GetString(coe.Value(Station, 0x1008, 0)));
        Assert.Equal("SDO completed", messages.Last().Operation);

        // A segment out of toggle order is reported and stores nothing.
        Mailbox(coe, false, 5, [0x40, 0x09, 0x10, 0x00, 0, 0, 0, 0]);
        Mailbox(coe, true, 5, [0x41, 0x09, 0x10, 0x00, 10, 0, 0, 0]);
        Mailbox(coe, false, 6, [0x70, 0, 0, 0, 0, 0, 0, 0]);
        Assert.Equal("SDO toggle/order mismatch", messages.Last().Operation);
        Assert.Null(coe.Value(Station, 0x1009, 0));
    }

    [Fact]
    public void ReportsUnknownServiceAndAbort()
    {
        var messages = new List<CoeMessage>();
        var coe = new CoeDecoder(messages.Add);
        Mailbox(coe, false, 6, [0x40, 0x00, 0x20, 0x01, 0, 0, 0, 0], service: 5);
        Assert.Equal("Unsupported CoE service", messages.Last().Operation);
        Mailbox(coe, true, 1, [0x4B, 0x00, 0x20, 0x01, 0, 0, 0, 0]);
        Assert.Equal("Unmatched SDO response", messages.Last().Operation);
        Mailbox(coe, false, 2, [0x40, 0x00, 0x60, 0x01, 0, 0, 0, 0]);
        Mailbox(coe, true, 2, [0x80, 0x00, 0x60, 0x01, 0x00, 0x00, 0x02, 0x06]);
        Assert.Equal("SDO abort", messages.Last().Operation);
        Assert.Equal(0x06020000u, messages.Last().AbortCode);
    }
}
