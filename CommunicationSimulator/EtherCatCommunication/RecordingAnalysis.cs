/*
 * Turns an Ethernet PCAP recording into a bounded analysis of frames, events, metric series and
 * decoded process signals. Load reads the file twice. The first pass counts frames and tests
 * whether the hardware timestamps can be put in order. The second pass replays frames in the
 * chosen time order through a session tracker, a CoE process decoder and per-datagram diagnostics.
 * ReadIndex first adds warnings from a JSON sidecar index. AddEvent and AddMetric enforce the
 * event, metric and sample caps, counting what they drop in the Omitted properties.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace EtherCatCommunication;

public sealed class RecordingAnalysis
{
    /// <summary>
    /// MaximumFrames is both the retained-frame budget (10,000 head plus 190,000 tail) and the size
    /// above which hardware ordering must stream with a bounded window.
    /// </summary>
    private const int MaximumFrames = 200_000, MaximumEvents = 10_000, MaximumMetrics = 256, MaximumSamples = 500_000;
    /// <summary>
    /// samples is the running total across all metric lists. The two metric counts cap new
    /// diagnostic series and new process series separately.
    /// </summary>
    private int samples, diagnosticMetricCount, processMetricCount;
    public string Path { get; private set; } = "";
    public List<RecordingFrame> Frames { get; } = [];
    public List<RecordingEvent> Events { get; } = [];
    public Dictionary<string, List<DiagnosticSample>> Metrics { get; } = [];
    public List<ProcessSignal> Signals { get; } = [];
    public List<CoeMessage> CoeMessages { get; } = [];
    public List<CoeObject> CoeObjects { get; } = [];
    public string Clock { get; private set; } = "";
    public string? TimingWarning { get; private set; }
    public string? RecordingWarning { get; private set; }
    public int? RecordedSession { get; private set; }
    public bool? RecordingCompleted { get; private set; }
    public long TotalFrames { get; private set; }
    /// <summary>
    /// Example: 300,000 frames read keeps the first 10,000 and the last 190,000, so 100,000 are
    /// reported as omitted.
    /// </summary>
    public long OmittedFrames => TotalFrames - Frames.Count;
    public double MinimumSeconds { get; private set; }
    public double MaximumSeconds { get; private set; }
    public EsiCatalog? Esi { get; private set; }
    public string? SignalDecodingWarning { get; private set; }
    public long OmittedCoeMessages { get; private set; }
    public long OmittedCoeObjects { get; private set; }
    public long OmittedCoeValueBytes { get; private set; }
    public string SignalDecodingScope =>
        "Passive configured-address CoE: paired expedited/normal/segmented SDO, known Complete Access identity/assignment/mapping layouts, unfragmented SDO Information names/types, abort/emergency evidence. Dynamic PDOs require completed assignment/mapping plus active SM/FMMU and known types; fixed ESI fallback remains. Fragmented SDO Information, block SDO, auto-increment/logical mailbox capture and custom type/scaling remain unresolved. Descriptions are untrusted data; charts may round 64-bit integers.";
    public long OmittedEvents { get; private set; }
    public long OmittedSamples { get; private set; }
    public long OmittedMetrics { get; private set; }
    public int SessionCount { get; private set; }
    public int MalformedFrames { get; private set; }
    public int CrcErrors { get; private set; }
    public int AlignmentErrors { get; private set; }

    /// <summary>
    /// Throws InvalidDataException for a non-.pcap extension or a file over 8 GiB, and
    /// OperationCanceledException when cancelled. An empty capture returns early with only the
    /// Clock text set.
    /// </summary>
    public static RecordingAnalysis Load(string path, CancellationToken cancellation = default, EsiCatalog? esi = null)
    {
        path = System.IO.Path.GetFullPath(path);
        if (!string.Equals(System.IO.Path.GetExtension(path), ".pcap", StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("Choose an Ethernet PCAP recording");
        var fileInfo = new System.IO.FileInfo(path);
        if (fileInfo.Length > 8L * 1024 * 1024 * 1024)
            throw new System.IO.InvalidDataException("Recording exceeds the 8 GiB replay limit; choose a session segment");
        var result = new RecordingAnalysis { Path = path, Esi = esi };
        // Latest value per (session, station, index, sub-index). Only 4096 distinct keys are
        // admitted, but keys already present keep being overwritten with newer values.
        var objects = new Dictionary<(int Session, ushort Station, ushort Index, byte SubIndex), CoeObject>();
        var decoder = new ProcessDecoder(esi,
            message =>
            {
                if (result.CoeMessages.Count < 10_000) result.CoeMessages.Add(message); else result.OmittedCoeMessages++;
            },
            value =>
            {
                var key = (value.Session, value.StationAddress, value.Index, value.SubIndex);
                if (objects.Count < 4096 || objects.ContainsKey(key)) objects[key] = value;
                else result.OmittedCoeObjects++;
            });
        var seenSignals = new HashSet<string>();
        var previousMapping = new Dictionary<string, string>();
        // Starts at -1 so the first decoder version seen differs from it.
        var lastVersion = -1L;

        result.ReadIndex();
        CaptureFrame? first = null;
        // hardwareSource stays true only if every frame carries a hardware timestamp.
        // mixedClockSource becomes true as soon as any frame does.
        var hardwareSource = true;
        var mixedClockSource = false;
        var backwards = false;
        var largeRewind = false;
        var highestHardware = 0UL;
        // The watermark simulates the StreamHardwareOrder window without buffering frames. If a
        // new timestamp falls below the last value that window would already have released,
        // streamed output would go backwards.
        var watermarkHardware = 0UL;
        var watermarkInitialized = false;
        var pending = new PriorityQueue<ulong, ulong>();
        foreach (var frame in CaptureFile.Read(path))
        {
            cancellation.ThrowIfCancellationRequested();
            first ??= frame;
            result.TotalFrames++;
            hardwareSource &= frame.HardwareNanoseconds is not null;
            if (frame.HardwareNanoseconds is ulong current)
            {
                mixedClockSource = true;
                // A rewind counts only when the new stamp is more than one second below the
                // highest so far. Example: highest 5.0 s and current 3.5 s sets largeRewind.
                if (highestHardware > current && highestHardware - current > 1_000_000_000UL) largeRewind = true;
                if (watermarkInitialized && current < watermarkHardware) backwards = true;
                highestHardware = Math.Max(highestHardware, current);
                pending.Enqueue(current, current);
                // Same release rule as StreamHardwareOrder: more than 4096 pending, or the oldest
                // at least 5 ms behind the newest.
                while (pending.Count > 0 && (pending.Count > 4096 || highestHardware - pending.Peek() >= 5_000_000UL))
                {
                    watermarkHardware = pending.Dequeue();
                    watermarkInitialized = true;
                }
            }
        }
        if (first is null) { result.Clock = "Empty recording"; return result; }
        // Late frames only matter when streaming ordering would be used. At or below MaximumFrames
        // the whole recording is handed to CaptureFile.HardwareOrder instead.
        var boundedImpossible = result.TotalFrames > MaximumFrames && backwards;
        var useHardware = hardwareSource && !largeRewind && !boundedImpossible;
        // Any hardware stamps without a usable hardware clock disable decoding. When
        // boundedImpossible, the next statement replaces this warning with a more specific one.
        if (mixedClockSource && !useHardware)
        {
            decoder = null;
            result.SignalDecodingWarning = "Mixed or discontinuous hardware clock: process mapping reconstruction disabled. Open a continuous-clock session segment.";
        }
        if (boundedImpossible)
            result.SignalDecodingWarning = "Long hardware-timestamp recording exceeds the 5 ms / 4096-frame ordering window: process reconstruction disabled. Inspect a shorter continuous-clock segment.";
        // The second pass reopens the file, so the recording is read from disk twice.
        IEnumerable<CaptureFrame> frames = CaptureFile.Read(path);
        if (useHardware) frames = result.TotalFrames <= MaximumFrames ? CaptureFile.HardwareOrder(frames) : StreamHardwareOrder(frames, cancellation);
        result.Clock = useHardware ? "ET2000 hardware nanoseconds" : "PC capture UTC (arrival order)";
        if (largeRewind)
            result.TimingWarning = "Hardware clock rewind >1 second: probe restart or delayed frames; using capture timing. Choose a continuous-clock segment for precise timing.";
        else if (boundedImpossible)
            result.TimingWarning = "Late hardware timestamps exceed bounded ordering: using PC capture timing for diagnostics only.";
        else if (mixedClockSource && !hardwareSource)
            result.TimingWarning = "Mixed timestamp sources: using PC capture timing; clocks have not been combined.";

        var sessions = new SessionTracker();
        var previous = new Dictionary<string, CaptureFrame>();
        var alStatus = new Dictionary<string, int>();
        ulong firstClock = 0;
        var firstInitialized = false;
        var retained = new Queue<RecordingFrame>();
        foreach (var frame in frames)
        {
            cancellation.ThrowIfCancellationRequested();
            // With hardware timing, seconds are measured from the first frame of the ordered
            // stream. With capture timing they are measured from the first frame in arrival order,
            // so they can be negative.
            if (!firstInitialized) { firstClock = frame.HardwareNanoseconds ?? 0UL; firstInitialized = true; }
            var seconds = useHardware ? (frame.HardwareNanoseconds!.Value - firstClock) / 1_000_000_000.0
                : (frame.CaptureUtc - first.CaptureUtc).TotalSeconds;
            // Both bounds start at 0, so the reported range always includes zero.
            result.MinimumSeconds = Math.Min(result.MinimumSeconds, seconds);
            result.MaximumSeconds = Math.Max(result.MaximumSeconds, seconds);
            var boundary = sessions.Observe(frame);
            // A new session clears per-session state and writes a NaN into every existing series,
            // so charts do not join values across sessions.
            if (boundary is not null)
            {
                result.AddEvent(frame, seconds, sessions.Session, "INIT boundary", boundary.Evidence);
                alStatus.Clear();
                decoder?.Reset();
                previousMapping.Clear();
                foreach (var name in result.Metrics.Keys.ToArray())
                    result.AddMetric(name, frame, seconds, double.NaN);
            }
            var item = new RecordingFrame(frame.Sequence, seconds, sessions.Session, frame);
            // The first 10,000 frames go straight into Frames. Later frames go to a rolling queue
            // of the newest 190,000, which is appended after the loop to keep the order.
            if (result.Frames.Count < 10_000) result.Frames.Add(item); else
            {
                if (retained.Count == 190_000) retained.Dequeue();
                retained.Enqueue(item);
            }
            var streamName = frame.ProbePort is null ? "mirror" : "port " + frame.ProbePort;
            result.AddMetric("EtherCAT/" + streamName + "/Frame bytes", frame, seconds, frame.Raw.Length);
            if (previous.TryGetValue(streamName, out var earlier))
            {
                // The comparison branch takes the difference in the larger-minus-smaller
                // direction, because subtracting unsigned nanoseconds the other way would wrap.
                // The sign is then restored.
                var gap = useHardware
                    ? (frame.HardwareNanoseconds!.Value < earlier.HardwareNanoseconds!.Value
                        ? -((double)(earlier.HardwareNanoseconds.Value - frame.HardwareNanoseconds.Value) / 1_000_000_000.0)
                        : (frame.HardwareNanoseconds.Value - earlier.HardwareNanoseconds.Value) / 1_000_000_000.0)
                    : (frame.CaptureUtc - earlier.CaptureUtc).TotalSeconds;
                result.AddMetric("EtherCAT/" + streamName + "/Interframe gap ms", frame, seconds, gap * 1000);
                if (gap < 0)
                    result.AddEvent(frame, seconds, sessions.Session, "Timestamp reversal", "Capture-clock timestamp moved backwards; timing is uncertain.");
                // A silence longer than 100 ms on one stream is reported as an event.
                if (gap > 0.1)
                    result.AddEvent(frame, seconds, sessions.Session, "Observed gap",
                        $"No captured frames on {streamName} for {gap.ToString("F6", CultureInfo.InvariantCulture)} s. Capture loss and intentional idle are possible; not proof of bus failure.");
            }
            previous[streamName] = frame;
            result.AddMetric("EtherCAT/" + streamName + "/Integrity flag", frame, seconds, frame.IsValid ? 0 : 1);
            if (frame.Error is not null) { result.MalformedFrames++; result.AddEvent(frame, seconds, sessions.Session, "Decode issue", frame.Error); }
            if (frame.CrcError) { result.CrcErrors++; result.AddEvent(frame, seconds, sessions.Session, "Probe CRC error", "ET2000 reported original-frame CRC error."); }
            if (frame.AlignmentError) { result.AlignmentErrors++; result.AddEvent(frame, seconds, sessions.Session, "Probe alignment error", "ET2000 reported original-frame alignment error."); }
            // Invalid frames still count toward timing, integrity and error metrics, but they are
            // not decoded.
            if (!frame.IsValid) continue;
            if (decoder is not null)
            {
                foreach (var value in decoder.Observe(frame, sessions.Session))
                {
                    var signal = value.Signal;
                    if (result.Signals.Count < 4096 && seenSignals.Add(signal.StableMappingId)) result.Signals.Add(signal);
                    // If a signal name now comes from a different mapping, a NaN separates the old
                    // series from the new one.
                    if (previousMapping.TryGetValue(signal.Name, out var previousId) && previousId != signal.StableMappingId)
                        result.AddMetric(signal.Name, frame, seconds, double.NaN);
                    previousMapping[signal.Name] = signal.StableMappingId;
                    result.AddMetric(signal.Name, frame, seconds, value.Value, value.RawValue, signal.Session, signal.StableMappingId);
                }
            }
            // After each change of the decoder's mapping version, names whose mapping ID is no
            // longer among the current session's signals get a closing NaN and are forgotten.
            if (decoder is not null && lastVersion != decoder.Version)
            {
                lastVersion = decoder.Version;
                var valid = decoder.Signals(sessions.Session).Select(s => s.MappingId).ToHashSet();
                foreach (var name in previousMapping.Where(p => !valid.Contains(p.Value)).Select(p => p.Key).ToArray())
                {
                    result.AddMetric(name, frame, seconds, double.NaN);
                    previousMapping.Remove(name);
                }
            }
            foreach (var datagram in frame.Datagrams)
            {
                // Commands 10 to 12 (the EtherCAT logical commands) are keyed by 32-bit logical
                // address. Other commands are keyed by station address and register. Example:
                // command 4, address 0x1001, offset 0x0130 on the mirror stream gives "mirror/cmd
                // 4 addr 0x1001 reg 0x0130".
                var metric = streamName + "/cmd " + datagram.Command + " " + (datagram.Command is >= 10 and <= 12 ? "logical 0x" + datagram.LogicalAddress.ToString("X8") : "addr 0x" + datagram.Address.ToString("X4") + " reg 0x" + datagram.Offset.ToString("X4"));
                result.AddMetric("EtherCAT/" + metric + "/Observed WKC", frame, seconds, datagram.WorkingCounter);
                // Only commands 1, 4 and 7 (the auto-increment, configured-address and broadcast
                // reads) that were answered (WKC not 0) and carry at least two bytes are read as
                // register contents.
                if ((datagram.Command is 1 or 4 or 7) && datagram.WorkingCounter != 0 && datagram.Data.Length >= 2)
                {
                    if (datagram.Offset == 0x0130)
                    {
                        // The low five bits of register 0x0130 hold the AL state, and 0x10 is the
                        // error indicator. An event fires only when the value changes for that
                        // metric key within the session.
                        var status = datagram.Data[0] & 0x1F;
                        result.AddMetric("EtherCAT/" + metric + "/AL status", frame, seconds, status);
                        if (!alStatus.TryGetValue(metric, out var previousStatus) || previousStatus != status)
                            result.AddEvent(frame, seconds, sessions.Session, "AL status", $"{metric} observed 0x{status:X2}{((status & 0x10) != 0 ? " (error bit set)" : "")}");
                        alStatus[metric] = status;
                    }
                    if (datagram.Offset == 0x0134)
                    {
                        // Register 0x0134 is read as a 16-bit AL status code, and every nonzero
                        // value is logged as an event.
                        var status = FrameDecoder.U16(datagram.Data, 0);
                        result.AddMetric("EtherCAT/" + metric + "/AL status code", frame, seconds, status);
                        if (status != 0)
                            result.AddEvent(frame, seconds, sessions.Session, "AL status register value", $"{metric} value 0x{status:X4}; decode against device/startup context (may carry identification).");
                    }
                }
            }
        }
        result.SessionCount = sessions.Session;
        result.Frames.AddRange(retained);
        result.CoeObjects.AddRange(objects.Values);
        // Objects refused by the 4096-key limit above are added to those the decoder itself
        // dropped. When decoding was disabled, the decoder counts are zero.
        result.OmittedCoeObjects += decoder?.Coe.OmittedObjects ?? 0;
        result.OmittedCoeValueBytes = decoder?.Coe.OmittedValueBytes ?? 0;
        return result;
    }

    /// <summary>
    /// A bounded reorder buffer for recordings over MaximumFrames, ordered by hardware time with
    /// sequence breaking ties. Example: a frame stamped 10 ms is released once a frame at 15 ms or
    /// later arrives, or once more than 4096 frames are buffered. Frames arriving later than the
    /// window still come out, just out of order.
    /// </summary>
    private static IEnumerable<CaptureFrame> StreamHardwareOrder(IEnumerable<CaptureFrame> frames, CancellationToken cancellation)
    {
        var pending = new PriorityQueue<CaptureFrame, (ulong Hardware, long Sequence)>();
        ulong latest = 0;
        foreach (var frame in frames)
        {
            cancellation.ThrowIfCancellationRequested();
            var hardware = frame.HardwareNanoseconds!.Value;
            latest = Math.Max(latest, hardware);
            pending.Enqueue(frame, (hardware, frame.Sequence));
            while (pending.Count > 0 && (pending.Count > 4096 || latest - pending.Peek().HardwareNanoseconds!.Value >= 5_000_000UL))
                yield return pending.Dequeue();
        }
        while (pending.Count > 0) yield return pending.Dequeue();
    }

    /// <summary>
    /// Sets RecordingCompleted, RecordedSession and RecordingWarning from a sidecar index, if one
    /// exists. Read or format failures become a warning and never stop Load.
    /// </summary>
    private void ReadIndex()
    {
        var path = Path + ".index.json";
        if (!File.Exists(path))
            path = Regex.Replace(Path, @"\.session-\d+\.pcap$", ".pcap.index.json", RegexOptions.IgnoreCase);
        if (!path.EndsWith(".index.json", StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return;
        try
        {
            var fileInfo = new FileInfo(path);
            if (fileInfo.Length > 4 * 1024 * 1024)
                throw new InvalidDataException("Index exceeds the 4 MiB metadata limit");
            var index = System.Text.Json.JsonSerializer.Deserialize<RecordingIndex>(File.ReadAllText(path));
            if (index is null || index.FormatVersion != 1 || index.Segments is null)
                throw new InvalidDataException("Unsupported recording index");
            // SingleOrDefault throws InvalidOperationException when two segments share the file
            // name, and the catch below turns that into a warning.
            var segment = index.Segments.SingleOrDefault(s => s is not null && string.Equals(s.File,
                System.IO.Path.GetFileName(Path), StringComparison.OrdinalIgnoreCase));
            // A segment's own completion flag takes precedence over the archive-wide flag.
            RecordingCompleted = segment?.Completed ?? index.Completed;
            RecordedSession = segment?.Session;
            var warnings = new List<string>();
            if (RecordingCompleted != true)
                warnings.Add("Recording index is unfinished/incomplete" + (string.IsNullOrWhiteSpace(index.Failure) ? "" : ": " + index.Failure));
            else if (!string.IsNullOrWhiteSpace(index.Failure))
                warnings.Add("The continuous archive reported a recording failure: " + index.Failure);
            if (index.LateFrames != 0 || index.MixedClockFrames != 0)
                warnings.Add("Archive contains " + index.LateFrames + " late and " + index.MixedClockFrames + " mixed-clock frames; session assignments may be ambiguous");
            if (segment?.AmbiguousFrames > 0) warnings.Add("This segment contains " + segment.AmbiguousFrames + " frames with uncertain session assignment");
            // Warnings are joined into one sentence-separated string, or null when there are none.
            RecordingWarning = warnings.Count == 0 ? null : string.Join(". ", warnings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException or InvalidDataException)
        {
            RecordingWarning = "Recording index could not be read: " + ex.Message;
        }
    }
    private void AddEvent(CaptureFrame f, double seconds, int session, string kind, string evidence)
    {
        // Events past 10,000 are counted but not stored.
        if (Events.Count >= MaximumEvents) { OmittedEvents++; return; }
        Events.Add(new(f.Sequence, seconds, session, kind, evidence));
    }
    private void AddMetric(string name, CaptureFrame f, double seconds, double value, string? rawValue = null, int? session = null, string? mappingId = null)
    {
        // A new series name is admitted only while under its cap: 256 for diagnostics (no mapping
        // ID) and 4096 for process signals. A refused name drops this sample too and is tested
        // again on each later call.
        if (!Metrics.TryGetValue(name, out var list))
        {
            if (mappingId is null)
            {
                if (diagnosticMetricCount >= MaximumMetrics) { OmittedMetrics++; return; }
                diagnosticMetricCount++;
            }
            else if (processMetricCount >= 4096) { OmittedMetrics++; return; }
            else processMetricCount++;
            list = [];
            Metrics.Add(name, list);
        }
        // Preserve every snapshot-bearing sample that bounds a unique value
        // interval, including the first post-loss observation, while still
        // compacting memory-equivalent periodic telemetry.
        if (list.Count >= 2)
        {
            var latest = list[^1];
            var previous = list[^2];
            if (latest.MappingId == mappingId && previous.MappingId == mappingId && latest.Session == session
                && previous.Session == session && latest.RawValue == rawValue && previous.RawValue == rawValue
                && latest.Value.Equals(value) && previous.Value.Equals(value))
            {
                list[^1] = new(seconds, f.CaptureUtc, value, f.Sequence, rawValue, session, mappingId);
                return;
            }
        }
        // The total and per-series sample caps are checked only for appends, so a run can still be
        // extended after a cap is reached.
        if (samples >= MaximumSamples || list.Count >= 100_000) { OmittedSamples++; return; }
        list.Add(new(seconds, f.CaptureUtc, value, f.Sequence, rawValue, session, mappingId));
        samples++;
    }
}
/// <summary>
/// Positional record with value equality. BitLength is a plain int and DataType is free text, so
/// neither is checked here.
/// </summary>
public sealed record EsiEntry(uint Index, uint SubIndex, int BitLength, string Name, string DataType);
