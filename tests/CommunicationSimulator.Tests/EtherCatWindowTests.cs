using System.Collections.Concurrent;
using Common;
using CommunicationsHandlerSystem;
using EtherCatCommunication;
using SharpPcap;
using SharpPcap.LibPcap;
using WeifenLuo.WinFormsUI.Docking;

namespace CommunicationSimulator.Tests;

// The EtherCAT sniffer, recording inspector and master window, wired as the main window wires them.
[Collection("Loopback capture")]
public class EtherCatWindowTests
{
    const ushort Station = 0x1001;
    static readonly DateTime T0 = new(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

    static byte[] Datagram(EtherCatCommand command, ushort adp, ushort ado, byte[] data, ushort wkc = 1) =>
        EtherCatTests.Frame(0, ((byte)command, adp, ado, data, wkc));
    static byte[] Init() => Datagram(EtherCatCommand.BWR, 0, 0x0120, [1, 0]);
    static byte[] Cyclic() => Datagram(EtherCatCommand.LRW, 0, 0, [1, 2, 3, 4], 3);

    /// <summary>A CoE SDO upload of 0x2000:01 in the slave's mailboxes (SM0 out at 0x1000, SM1 in at 0x1080).</summary>
    static byte[][] SdoUpload() =>
    [
        Datagram(EtherCatCommand.FPWR, Station, 0x0800, [0x00, 0x10, 0x80, 0, 0x26, 0, 1, 0, 0x80, 0x10, 0x80, 0, 0x22, 0, 1, 0]),
        Datagram(EtherCatCommand.FPWR, Station, 0x1000, [10, 0, 0, 0, 0, 0x13, 0, 0x20, 0x40, 0x00, 0x20, 0x01, 0, 0, 0, 0]),
        Datagram(EtherCatCommand.FPRD, Station, 0x1080, [10, 0, 0, 0, 0, 0x13, 0, 0x30, 0x4B, 0x00, 0x20, 0x01, 0x34, 0x12, 0, 0]),
    ];

    static T Find<T>(Control parent) where T : Control =>
        parent.Controls.OfType<T>().FirstOrDefault() ?? parent.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(c => c != null);

    [Fact]
    public void SnifferCapturesFramesOnLoopbackAndRecordsEachSession()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ecat-live-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(dir, "capture.pcap");
        using var host = new Form { Size = new Size(800, 500) };
        var dock = new DockPanel { Dock = DockStyle.Fill };
        host.Controls.Add(dock);
        host.Show();
        var window = new EtherCatSnifferWindow(() => { }, () => { }, _ => { }, () => true, () => true, () => [], () => "ESI", _ => { }, () => { }, () => { });
        window.Show(dock, DockState.Document);
        var handler = new CommunicationsHandler();
        var recorder = new RawRecorder(path, null, splitSessions: true);
        var frames = new BlockingCollection<CaptureFrame>();
        handler.EtherCatFrameCaptured += frame => { recorder.Append(frame); window.Append(frame); frames.Add(frame); };
        handler.PCAP_StartCapturing(handler.PCAP_GetAdapters().Select(a => a.Device).OfType<LibPcapLiveDevice>().Single(d => d.Name == "lo"), CommunicationType.EtherCatSniffer);
        var injector = LibPcapLiveDeviceList.New().Single(d => d.Name == "lo");
        injector.Open();
        try { foreach (var raw in new[] { Cyclic(), Init(), Cyclic(), Init(), Cyclic() }) injector.SendPacket(raw); }
        finally { injector.Close(); }

        for (int i = 0; i < 5; i++) Assert.True(frames.TryTake(out var frame, 5000) && frame.IsValid, "frame " + i);
        handler.CloseCommunications();
        recorder.Dispose();
        var index = System.Text.Json.JsonSerializer.Deserialize<RecordingIndex>(File.ReadAllText(path + ".index.json"));
        Assert.True(index.Completed);
        Assert.Equal([1, 2, 2], index.Segments.Select(s => CaptureFile.Read(Path.Combine(dir, s.File)).Count()));

        var grid = Find<DataGridView>(window);
        for (var deadline = DateTime.UtcNow.AddSeconds(5); grid.Rows.Count < 5 && DateTime.UtcNow < deadline; Thread.Sleep(20)) Application.DoEvents();
        Assert.Equal(5, grid.Rows.Count);
        window.Dispose();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void DecodedSignalsTabShowsLiveSignalsFromAnEmptyStart()
    {
        using var host = new Form { Size = new Size(800, 500) };
        var dock = new DockPanel { Dock = DockStyle.Fill };
        host.Controls.Add(dock);
        host.Show();
        LiveProcessSignal[] live = [];
        using var window = new EtherCatSnifferWindow(() => { }, () => { }, _ => { }, () => false, () => true, () => live, () => "ESI", _ => { }, () => { }, () => { });
        window.Show(dock, DockState.Document);
        var tabs = Find<TabControl>(window);
        tabs.SelectedIndex = 1;
        void Pump() { for (var until = DateTime.UtcNow.AddMilliseconds(600); DateTime.UtcNow < until; Thread.Sleep(20)) Application.DoEvents(); }
        Pump();
        live = [new(new ProcessSignal("Input 1", 1, Station, "EL1008", 2, 3, 4, 0x1A00, 0x6000, 1, "Input", "BOOL", 1, 0, "", "", "ESI"), new DiagnosticSample(0, T0, 1, 1, "1"))];
        Pump();
        var grid = Find<DataGridView>(tabs.TabPages[1]);
        Assert.Equal(["Input 1", "0x6000:01", "1"], grid.Rows.Cast<DataGridViewRow>().Single().Cells.Cast<DataGridViewCell>().Take(3).Select(c => c.Value));
    }

    [Fact]
    public void SnifferAdapterSettingPicksTheAdapterItOffers()
    {
        var offered = new Common_DataTypes.EtherCatSnifferAdapterConverter().GetStandardValues(null).Cast<string>();
        using var picker = new PickNetworkAdapterWindow { CommunicationsHelper = new CommunicationsHandler() };
        // by device name (no description) and by description
        Assert.Equal(["any", "lo"], offered.Where(n => n == "lo" || n.StartsWith("Pseudo-device")).Select(n => picker.Init(n)?.Device.Name).OrderBy(n => n));
    }

    [Fact]
    public void InspectorPagesRecordedFramesAndCoeMessages()
    {
        var path = Path.Combine(Path.GetTempPath(), "ecat-inspect-" + Guid.NewGuid().ToString("N") + ".pcap");
        using (var recorder = new RawRecorder(path, null))
        {
            var raw = SdoUpload().Concat(Enumerable.Range(0, 250).Select(_ => Cyclic())).ToArray();
            for (int i = 0; i < raw.Length; i++) recorder.Append(FrameDecoder.Decode(raw[i], T0.AddMilliseconds(i)));
        }
        using var inspector = new EtherCatRecordingInspector(RecordingAnalysis.Load(path));
        inspector.Show();
        var tools = Find<ToolStrip>(inspector);
        var grid = Find<DataGridView>(inspector);
        ToolStripItem Item(string text) => tools.Items.Cast<ToolStripItem>().Single(i => i.Text == text);
        Assert.Equal(200, grid.Rows.Count);
        Item("Later frames").PerformClick();
        Assert.Equal("201–253 of 253", tools.Items.OfType<ToolStripLabel>().Last().Text);

        ((ToolStripButton)Item("Show CoE")).Checked = true;
        Assert.Contains(grid.Rows.Cast<DataGridViewRow>(), r => ((string)r.Cells[3].Value).Contains("SDO completed"));
        grid.Rows[0].Selected = true;
        Assert.Contains("Original frame", Find<RichTextBox>(inspector).Text);
        File.Delete(path);
    }

    [Fact]
    public void MasterWindowRefusesToConnectWithoutTheAgreement()
    {
        var messages = new List<string>();
        bool? busy = null;
        using var window = new EtherCatMasterWindow(@"\Device\NPF_{00000000-0000-0000-0000-000000000001}", _ => { }, () => null, 10, (_, _) => { });
        Assert.Contains("Windows x64", Find<Label>(window).Text);
        window.StatusMessage = messages.Add;
        window.WorkspaceBusyChanged += active => busy = active;
        window.ConnectLine();
        Assert.StartsWith("Adapter check", messages[0]); // the NIC preflight runs before the master takes the adapter
        Assert.StartsWith("Obtain the free EtherCAT master license agreement", messages[1]);
        Assert.Equal(2, messages.Count);
        Assert.False(window.OwnsLine);
        Assert.Null(busy);
    }
}
