using Common;
using EtherCatCommunication;
using WeifenLuo.WinFormsUI.Docking;

namespace CommunicationSimulator.Tests;

public class StripChartTests
{
    static readonly DateTime T0 = new(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

    static VariableGraphRecorder Recorder(out AutoResponseStaticVariable speed, out AutoResponseStaticVariable mode)
    {
        speed = new AutoResponseStaticVariable { Name = "speed", Value = "1" };
        mode = new AutoResponseStaticVariable { Name = "mode", Value = "idle" };
        return new VariableGraphRecorder(new SyncList<AutoResponseStaticVariable> { speed, mode });
    }

    [Fact]
    public void SamplesAssignedVariablesAndEvery500Ms()
    {
        using var recorder = Recorder(out var speed, out _);
        recorder.SetSelected("speed", true);
        speed.Value = "2.5";
        speed.Value = "fast";
        var trace = recorder.Snapshot().Single(t => t.Name == "speed");
        for (int waited = 0; trace.Samples.Length < 4 && waited < 5000; waited += 100)
        {
            Thread.Sleep(100);
            trace = recorder.Snapshot().Single(t => t.Name == "speed");
        }
        Assert.Equal([1, 2.5], trace.Samples.Take(2).Select(s => s.Value));
        Assert.True(double.IsNaN(trace.Samples[2].Value));
        Assert.True(trace.Samples.Length >= 4, "the 2 Hz timer repeats the current value");
        Assert.Equal("fast", trace.Samples.Last().Text);
        Assert.Equal(new[] { "mode", "speed" }, recorder.AvailableNames);
    }

    [Fact]
    public void ProcessSamplesEndAtBoundary()
    {
        using var recorder = new VariableGraphRecorder(new SyncList<AutoResponseStaticVariable>());
        recorder.SetSelected("Modbus/hr 1", true);
        recorder.AddNamedProcessSample("Modbus/hr 1", new DiagnosticSample(0.5, T0, 7, 1, "7"));
        recorder.AddProcessSample("Modbus/hr 1", new DiagnosticSample(0.25, T0, 8, 2, "8"), 1);
        recorder.AddNamedProcessSample("EtherCAT/In", new DiagnosticSample(0.5, T0, 3, 3, "3"), 0, "In");
        Assert.Equal("8", recorder.LiveValues()["Modbus/hr 1"]);
        Assert.Equal("In", recorder.Alias("EtherCAT/In"));
        recorder.ProcessBoundary(T0);
        var samples = recorder.Snapshot().Single(t => t.Name == "Modbus/hr 1").Samples;
        Assert.Equal([0.5, 1.25], samples.Take(2).Select(s => s.Seconds));
        Assert.True(double.IsNaN(samples[2].Value));
        Assert.DoesNotContain(recorder.Snapshot().Single(t => t.Name == "EtherCAT/In").Samples, s => !double.IsNaN(s.Value));
        Assert.False(recorder.LiveValues().ContainsKey("Modbus/hr 1"));
    }

    [Fact]
    public void ExportsTwoChannelsAsCsv()
    {
        using var recorder = Recorder(out var speed, out var mode);
        recorder.SetSelected("speed", true);
        recorder.SetSelected("mode", true);
        mode.Value = "say \"hi\"";
        var path = Path.GetTempFileName();
        recorder.ExportCsv(path);
        var lines = File.ReadAllLines(path);
        File.Delete(path);
        Assert.Equal("Variable,ElapsedSeconds,UtcTime,NumericValue,RawValue,Sequence", lines[0]);
        Assert.StartsWith("\"speed\",", lines[1]);
        Assert.EndsWith(",1,\"1\",1", lines[1]);
        Assert.StartsWith("\"mode\",", lines[2]);
        Assert.EndsWith(",,\"idle\",2", lines[2]);
        Assert.EndsWith(",,\"say \"\"hi\"\"\",3", lines[3]);
    }

    [Fact]
    public void LoadsEtherCatRecordingAsChannels()
    {
        var path = Path.Combine(Path.GetTempPath(), "chart-" + Guid.NewGuid().ToString("N") + ".pcap");
        using (var raw = new RawRecorder(path, null))
            foreach (var ms in new[] { 0, 10, 30 })
                raw.Append(FrameDecoder.Decode(EtherCatTests.Frame(0, ((byte)EtherCatCommand.LRW, 0, 0, [1, 2], 3)), T0.AddMilliseconds(ms)));
        using var recorder = Recorder(out _, out _);
        recorder.ImportRecording(RecordingAnalysis.Load(path));
        File.Delete(path);
        Assert.Equal(path, recorder.RecordingSource);
        Assert.False(recorder.Capturing);
        Assert.DoesNotContain("speed", recorder.AvailableNames);
        var gap = recorder.Snapshot().Single(t => t.Name == "EtherCAT/mirror/Interframe gap ms");
        Assert.Equal([10.0, 20.0], gap.Samples.Select(s => Math.Round(s.Value, 3)));
        recorder.AddProcessSample(gap.Name, new DiagnosticSample(1, T0, 5, 9), 0);
        Assert.Equal(2, recorder.Snapshot().Single(t => t.Name == gap.Name).Samples.Length);
    }

    [Fact]
    public void ShownWindowLaysOutItsPlot()
    {
        using var host = new Form { Size = new Size(1000, 700) };
        var dock = new DockPanel { Dock = DockStyle.Fill };
        host.Controls.Add(dock);
        host.Show();
        using var recorder = Recorder(out var speed, out _);
        var window = new VariableGraphWindow(new SyncList<AutoResponseStaticVariable> { speed });
        window.Show(dock);
        window.AddChannels(["speed"], 0);
        speed.Value = "4";
        var deadline = DateTime.UtcNow.AddSeconds(5);
        var plot = Find<OxyPlot.WindowsForms.PlotView>(window);
        while (plot.Model.PlotArea.Width <= 0 && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.True(plot.Model.PlotArea.Width > 0 && plot.Model.PlotArea.Height > 0);
        Assert.Single(plot.Model.Series);
        window.Dispose();
    }

    static T Find<T>(Control parent) where T : Control =>
        parent.Controls.OfType<T>().FirstOrDefault() ?? parent.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(c => c != null);
}
