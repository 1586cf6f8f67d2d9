/*
 * Keeps a bounded, time-stamped history of named values for graphing, filled either live or from
 * an imported recording. Live samples come from value-assignment events of the subscribed
 * variables, from a 500 ms timer that re-captures current values, and from process diagnostics
 * passed to AddNamedProcessSample. A non-null RecordingSource puts the recorder in file mode,
 * where live input is ignored until Clear runs or Capturing is turned back on. Readers get copies
 * through Snapshot, DisplaySnapshot and ExportCsv. Every mutable field is guarded by one lock, and
 * Generation increases whenever the timeline restarts.
 */
using EtherCatCommunication;
using Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace CommunicationSimulator;

internal sealed class VariableGraphRecorder : IDisposable
{
    /// <summary>
    /// Guards every field below. Public members take it themselves, while Capture relies on its
    /// caller already holding it.
    /// </summary>
    private readonly object gate = new();
    private readonly SyncList<AutoResponseStaticVariable> variables;
    /// <summary>
    /// A trace exists only once a name has been selected or fed by a process sample, not for every
    /// subscribed variable.
    /// </summary>
    private readonly Dictionary<string, Trace> traces = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> aliases = new(StringComparer.Ordinal);
    private readonly HashSet<AutoResponseStaticVariable> subscribed = new();
    /// <summary>
    /// Maximum number of samples per trace. When a trace is full, its oldest sample is dequeued and
    /// counted as Overwritten.
    /// </summary>
    private readonly int capacity;
    private readonly System.Threading.Timer samplingTimer;
    /// <summary>
    /// Stopwatch timestamp that sample seconds are measured from. Clear resets it, and so does
    /// restarting capture after file mode.
    /// </summary>
    private long origin = Stopwatch.GetTimestamp();
    private bool capturing = true;
    /// <summary>
    /// Latest process values as text. LiveValues layers them over variable values, and
    /// ProcessBoundary empties them.
    /// </summary>
    private readonly Dictionary<string, string> processValues = new();
    /// <summary>
    /// Running counter that orders samples with equal seconds.
    /// </summary>
    private long sequence;
    private bool disposed;
    private long generation;

    /// <summary>
    /// Ignored in file mode or for a blank alias. Once 512 aliases exist, only names that already
    /// have one can still be updated.
    /// </summary>
    internal void SetAlias(string name, string alias)
    { lock (gate) if (!disposed && RecordingSource is null && !string.IsNullOrWhiteSpace(alias) && (aliases.Count < 512 || aliases.ContainsKey(name))) aliases[name] = alias; }

    internal string Alias(string name)
    { lock (gate) return aliases.GetValueOrDefault(name); }

    public VariableGraphRecorder(SyncList<AutoResponseStaticVariable> variables, int capacity = 100000)
    {
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        this.capacity = capacity;
        this.variables = variables;
        variables.ListChanged += VariablesChanged;
        SynchronizeSubscriptions();
        // Callbacks run on thread-pool threads, which is why SampleCurrentValues takes the lock.
        samplingTimer = new System.Threading.Timer(_ => SampleCurrentValues(), null, 500, 500);
    }

    private void SampleCurrentValues()
    {
        lock (gate)
        {
            if (disposed || !capturing || RecordingSource is not null)
                return;
            foreach (var pair in LiveValues())
                Capture(new VariableValueAssignedEventArgs(pair.Key, pair.Value));
        }
    }

    /// <summary>
    /// Null means live mode. Any other value, including the empty string set by EnterFileMode,
    /// means file mode.
    /// </summary>
    public string? RecordingSource { get; private set; }

    internal void EnterFileMode()
    {
        lock (gate)
        {
            RecordingSource = "";
            capturing = false;
        }
    }

    public bool Capturing
    {
        get { lock (gate) return capturing; }
        set
        {
            lock (gate)
            {
                // Turning capture on while in file mode drops the imported traces and starts a
                // fresh timeline. In live mode it only resumes capture.
                if (value && RecordingSource is not null) { RecordingSource = null; traces.Clear(); processValues.Clear(); generation++; origin = Stopwatch.GetTimestamp(); sequence = 0; }
                capturing = value;
            }
        }
    }

    internal long Generation { get { lock (gate) return generation; } }
    /// <summary>
    /// For example, a Frequency of 10,000,000 and 25,000,000 elapsed ticks gives 2.5 s.
    /// </summary>
    public double ElapsedSeconds { get { lock (gate) return (Stopwatch.GetTimestamp() - origin) / (double)Stopwatch.Frequency; } }
    /// <summary>
    /// Live mode lists subscribed variables plus trace names, such as process or selected ones.
    /// File mode lists only imported names.
    /// </summary>
    public string[] AvailableNames { get { lock (gate) return (RecordingSource is null ? subscribed.Select(v => v.Name).Concat(traces.Keys) : traces.Keys).Where(n => !string.IsNullOrEmpty(n)).Distinct().OrderBy(n => n, StringComparer.Ordinal).ToArray(); } }
    internal string[] SelectedNames { get { lock (gate) return traces.Where(t => t.Value.Selected).Select(t => t.Key).OrderBy(n => n, StringComparer.Ordinal).ToArray(); } }
    internal bool IsRuntimeVariable(string name) { lock (gate) return RecordingSource is null && subscribed.Any(v => v.Name == name); }

    public Dictionary<string, string> LiveValues()
    {
        lock (gate)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            if (RecordingSource is not null)
            {
                foreach (var trace in traces)
                {
                    var sample = trace.Value.Samples.LastOrDefault();
                    // The Count check is needed because the default sample of an empty trace has
                    // the finite value 0. The null Text then yields "".
                    values[trace.Key] = double.IsFinite(sample.Value) && trace.Value.Samples.Count > 0 ? sample.Value.ToString("R", CultureInfo.InvariantCulture) : sample.Text ?? "";
                }
                return values;
            }
            foreach (var variable in subscribed)
                if (!string.IsNullOrEmpty(variable.Name))
                    values[variable.Name] = variable.Value;
            // A process value replaces a variable value with the same name.
            foreach (var pair in processValues)
                values[pair.Key] = pair.Value;
            return values;
        }
    }

    private void VariablesChanged(object? sender, ListChangedEventArgs e)
    {
        // Resubscribes on add, remove or reset, and on Name changes or item changes without a
        // descriptor. Other property changes leave the subscriptions as they are.
        if (e.ListChangedType != ListChangedType.ItemChanged || e.PropertyDescriptor is null || e.PropertyDescriptor.Name == nameof(AutoResponseStaticVariable.Name))
            SynchronizeSubscriptions();
    }

    private void SynchronizeSubscriptions()
    {
        lock (gate)
        {
            if (disposed) return;
            var current = new HashSet<AutoResponseStaticVariable>(variables);
            foreach (var removed in subscribed.Where(v => !current.Contains(v)).ToArray())
            {
                removed.ValueAssigned -= ValueAssigned;
                subscribed.Remove(removed);
            }
            foreach (var added in current.Where(v => !subscribed.Contains(v)))
            {
                added.ValueAssigned += ValueAssigned;
                subscribed.Add(added);
                // Seeds with the last recorded assignment, keeping its timestamp, or with the
                // current value. Capture discards it unless the name is already selected.
                var assignment = added.GetLastValueAssignment();
                Capture(assignment ?? new VariableValueAssignedEventArgs(added.Name, added.Value));
            }
        }
    }

    private void ValueAssigned(object? sender, VariableValueAssignedEventArgs e)
    {
        lock (gate) Capture(e);
    }

    /// <summary>
    /// Text is parsed with the invariant culture first, then the current one. For example, "1,5"
    /// fails under the invariant culture but parses as 1.5 under a comma-decimal culture.
    /// Unparsable or infinite values are stored as NaN and counted Invalid, so they show as gaps.
    /// </summary>
    private void Capture(VariableValueAssignedEventArgs assignment)
    {
        if (disposed || RecordingSource is not null || !capturing || assignment.Name is null || !traces.TryGetValue(assignment.Name, out var trace) || !trace.Selected)
            return;
        if (!(double.TryParse(assignment.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double numeric) || double.TryParse(assignment.Value, NumberStyles.Float, CultureInfo.CurrentCulture, out numeric)) || !double.IsFinite(numeric))
        {
            numeric = double.NaN;
            trace.Invalid++;
        }
        trace.Received++;
        if (trace.Samples.Count == capacity)
        {
            trace.Samples.Dequeue();
            trace.Overwritten++;
        }
        // Time never goes backwards within a trace. An assignment at 3.2 s arriving after a sample
        // at 3.5 s is stored at 3.5 s. An empty queue uses a floor of 0, so times before origin
        // become 0.
        trace.Samples.Enqueue(new(trace.LastSeconds = Math.Max(trace.Samples.Count == 0 ? 0 : trace.LastSeconds, (double)(assignment.Timestamp - origin) / Stopwatch.Frequency), numeric, assignment.UtcTime, assignment.Value, ++sequence));
    }

    /// <summary>
    /// The first call creates the trace even when deselecting, and repeating the current state does
    /// nothing. Selecting immediately captures the variable's current value so the graph is not
    /// empty.
    /// </summary>
    public void SetSelected(string name, bool selected)
    {
        if (string.IsNullOrEmpty(name)) return;
        lock (gate)
        {
            if (disposed) return;
            if (!traces.TryGetValue(name, out var trace))
                traces.Add(name, trace = new());
            if (trace.Selected == selected) return;
            trace.Selected = selected;
            if (selected)
            {
                var variable = subscribed.FirstOrDefault(v => v.Name == name);
                if (variable is not null)
                    Capture(new VariableValueAssignedEventArgs(name, variable.Value));
            }
        }
    }

    /// <summary>
    /// Copies the samples so callers can read them outside the lock.
    /// </summary>
    public VariableGraphTrace[] Snapshot()
    {
        lock (gate)
            return traces.OrderBy(t => t.Key, StringComparer.Ordinal)
                .Select(t => new VariableGraphTrace { Name = t.Key, Selected = t.Value.Selected, Received = t.Value.Received, Invalid = t.Value.Invalid, Overwritten = t.Value.Overwritten, Samples = [.. t.Value.Samples] })
                .ToArray();
    }

    internal VariableGraphTrace[] DisplaySnapshot()
    {
        lock (gate)
        {
            // Shares about 8192 points among the selected traces at five per bucket, clamped to
            // 8..512 buckets. With 4 selected traces, 8192/4/5 = 409 buckets. With one trace, 1638
            // is clamped to 512. With 300 traces, 27/5 = 5 is raised to 8.
            int buckets = Math.Clamp(8192 / Math.Max(1, traces.Values.Count(t => t.Selected)) / 5, 8, 512);
            return traces.OrderBy(t => t.Key, StringComparer.Ordinal)
                .Select(t => new VariableGraphTrace { Name = t.Key, Selected = t.Value.Selected, Received = t.Value.Received, Invalid = t.Value.Invalid, Overwritten = t.Value.Overwritten, Samples = t.Value.Selected ? Envelope(t.Value.Samples, buckets) : [] })
                .ToArray();
        }
    }

    /// <summary>
    /// Traces with at most buckets*5 samples are returned whole. Larger ones are split into
    /// consecutive groups of ceil(count/buckets) samples. For example, 10,000 samples in 409
    /// buckets gives groups of 25. Each group is reduced to its first, last, minimum and maximum
    /// samples, so peaks survive the downsampling.
    /// </summary>
    private static VariableGraphSample[] Envelope(Queue<VariableGraphSample> source, int buckets)
    {
        if (source.Count <= buckets * 5) return [.. source];
        int size = (source.Count + buckets - 1) / buckets, count = 0;
        var output = new List<VariableGraphSample>(buckets * 5);
        VariableGraphSample first = default, last = default, min = default, max = default;
        bool finite = false, hasGap = false;
        void flush()
        {
            // A group containing any non-finite value becomes two NaN points at its first and last
            // times. This keeps the gap visible instead of drawing min and max across it.
            if (hasGap)
            {
                output.Add(new(first.Seconds, double.NaN, first.UtcTime, "", first.Sequence));
                output.Add(new(last.Seconds, double.NaN, last.UtcTime, "", last.Sequence));
                count = 0; finite = hasGap = false; return;
            }
            var summary = new List<VariableGraphSample> { first, last };
            if (finite) { summary.Add(min); summary.Add(max); }
            // Points are ordered by time, then sequence. Distinct drops repeats, for example when
            // the first sample is also the minimum.
            output.AddRange(summary.OrderBy(p => p.Seconds).ThenBy(p => p.Sequence).Distinct());
            count = 0; finite = hasGap = false;
        }
        foreach (var sample in source)
        {
            if (count++ == 0) first = sample;
            last = sample;
            if (!double.IsFinite(sample.Value)) hasGap = true;
            else
            {
                if (!finite || sample.Value < min.Value) min = sample;
                if (!finite || sample.Value > max.Value) max = sample;
                finite = true;
            }
            if (count == size) flush();
        }
        if (count != 0) flush();
        return [.. output];
    }

    /// <summary>
    /// Restarts the timeline and leaves file mode, discarding imported traces. With resetSelection,
    /// all traces and aliases go. Otherwise selections stay and only samples and counters are
    /// emptied.
    /// </summary>
    public void Clear(bool resetSelection = false)
    {
        lock (gate)
        {
            origin = Stopwatch.GetTimestamp();
            sequence = 0;
            generation++;
            processValues.Clear();
            if (RecordingSource is not null)
            {
                traces.Clear();
                RecordingSource = null;
            }
            if (resetSelection)
            {
                traces.Clear();
                aliases.Clear();
            }
            else
                foreach (var trace in traces.Values)
                {
                    trace.Samples.Clear();
                    trace.Received = trace.Invalid = trace.Overwritten = 0;
                }
        }
    }

    /// <summary>
    /// Preparing and committing are separate steps, so the costly copy can run without holding the
    /// lock.
    /// </summary>
    internal void ImportRecording(RecordingAnalysis recording)
    {
        ImportPreparedRecording(recording, PrepareRecording(recording));
    }

    internal object PrepareRecording(RecordingAnalysis recording)
    {
        var prepared = new Dictionary<string, Trace>(StringComparer.Ordinal);
        foreach (var metric in recording.Metrics)
        {
            var trace = new Trace { Selected = false };
            // Only the newest capacity samples are kept. For 150,000 samples and a capacity of
            // 100,000, Received is 150,000 and Overwritten is 50,000.
            foreach (var sample in metric.Value.TakeLast(capacity))
            {
                // Throwing here leaves the recorder untouched, because nothing has been committed
                // yet.
                if (!double.IsFinite(sample.Seconds)) throw new InvalidDataException("Invalid recording time");
                trace.Samples.Enqueue(new(sample.Seconds, sample.Value, sample.CaptureUtc, sample.RawValue ?? (double.IsNaN(sample.Value) ? "" : sample.Value.ToString("R", CultureInfo.InvariantCulture)), sample.Sequence));
                if (double.IsNaN(sample.Value)) trace.Invalid++;
            }
            trace.Received = metric.Value.Count;
            trace.Overwritten = Math.Max(0, metric.Value.Count - capacity);
            prepared.Add(metric.Key, trace);
        }
        // When several signals share a name, the last one's ShortName becomes the alias.
        var prepared_aliases = recording.Signals.GroupBy(s => s.Name).ToDictionary(g => g.Key, g => g.Last().ShortName, StringComparer.Ordinal);
        // Returned as an object that ImportPreparedRecording casts back to this tuple, so only a
        // PrepareRecording result may be passed there.
        return (prepared, prepared_aliases);
    }

    internal void ImportPreparedRecording(RecordingAnalysis recording, object prepared)
    {
        (var prepared_traces, var prepared_aliases) = ((Dictionary<string, Trace>, Dictionary<string, string>))prepared;
        lock (gate)
        {
            if (disposed) throw new ObjectDisposedException(nameof(VariableGraphRecorder));
            traces.Clear();
            foreach (var trace in prepared_traces) traces.Add(trace.Key, trace.Value);
            aliases.Clear();
            foreach (var alias in prepared_aliases) aliases.Add(alias.Key, alias.Value);
            // Live capture now stays off until Capturing is set true or Clear runs.
            RecordingSource = recording.Path;
            capturing = false;
            processValues.Clear();
        }
    }

    /// <summary>
    /// Merges all selected traces into one UTF-8 file with a byte-order mark, sorted by seconds and
    /// then sequence. NaN values leave the numeric column empty.
    /// </summary>
    public void ExportCsv(string path)
    {
        var traces = Snapshot().Where(t => t.Selected).ToArray();
        using var writer = new StreamWriter(path, false, new UTF8Encoding(true));
        writer.WriteLine("Variable,ElapsedSeconds,UtcTime,NumericValue,RawValue,Sequence");
        foreach (var item in traces.SelectMany(t => t.Samples.Select(s => (t.Name, s))).OrderBy(r => r.s.Seconds).ThenBy(r => r.s.Sequence))
        {
            var v = item.s;
            writer.WriteLine(Csv(item.Name) + "," + v.Seconds.ToString("R", CultureInfo.InvariantCulture) + "," + v.UtcTime.ToString("O", CultureInfo.InvariantCulture) + "," + (double.IsNaN(v.Value) ? "" : v.Value.ToString("R", CultureInfo.InvariantCulture)) + "," + Csv(v.Text) + "," + v.Sequence.ToString(CultureInfo.InvariantCulture));
        }
    }

    internal void AddProcessSample(string name, DiagnosticSample sample, double elapsedOffset)
    {
        AddNamedProcessSample(name, sample, elapsedOffset, null);
    }

    /// <summary>
    /// Creates traces for unknown names only while fewer than 512 traces exist.
    /// </summary>
    internal void AddNamedProcessSample(string name, DiagnosticSample sample, double elapsedOffset = 0, string? alias = null)
    {
        lock (gate)
        {
            if (disposed || RecordingSource is not null) return;
            if (!traces.TryGetValue(name, out var trace))
            {
                if (traces.Count >= 512) return;
                traces.Add(name, trace = new());
            }
            if (!string.IsNullOrEmpty(alias) && aliases.GetValueOrDefault(name) != alias) aliases[name] = alias;
            // NaN.Equals(NaN) is true, so a repeated NaN does not refresh the value. The
            // ContainsKey check restores an entry after ProcessBoundary has cleared it.
            if (!trace.LastProcessValue.Equals(sample.Value) || !processValues.ContainsKey(name))
            { processValues[name] = double.IsFinite(sample.Value) ? sample.Value.ToString("R", CultureInfo.InvariantCulture) : ""; trace.LastProcessValue = sample.Value; }
            // A NaN sample with empty raw text is a gap marker. It is stored whenever the trace
            // already has samples, even if capture is off or the trace is unselected. Every other
            // sample needs capture on and the trace selected.
            if (double.IsNaN(sample.Value) && sample.RawValue == "" ? trace.Samples.Count == 0 : !capturing || !trace.Selected) return;
            if (!double.IsFinite(sample.Value)) trace.Invalid++;
            if (trace.Samples.Count == capacity)
            {
                trace.Samples.Dequeue();
                trace.Overwritten++;
            }
            trace.Received++;
            // Time is the sample's seconds plus elapsedOffset, clamped so it never goes backwards.
            trace.Samples.Enqueue(new(trace.LastSeconds = Math.Max(trace.Samples.Count == 0 ? 0 : trace.LastSeconds, sample.Seconds + elapsedOffset), sample.Value, sample.CaptureUtc, sample.RawValue, sample.Sequence));
        }
    }

    /// <summary>
    /// Appends a NaN gap at the current elapsed time to every EtherCAT/ or Modbus/ trace, whatever
    /// its selection. These gaps are not counted as Received.
    /// </summary>
    internal void ProcessBoundary(DateTime utc)
    {
        lock (gate)
        {
            if (disposed || RecordingSource is not null) return;
            foreach (var trace in traces.Where(p => p.Key.StartsWith("EtherCAT/", StringComparison.Ordinal) || p.Key.StartsWith("Modbus/", StringComparison.Ordinal)))
            {
                if (trace.Value.Samples.Count == capacity) { trace.Value.Samples.Dequeue(); trace.Value.Overwritten++; }
                trace.Value.Samples.Enqueue(new(trace.Value.LastSeconds = ElapsedSeconds, double.NaN, utc, "", ++sequence));
            }
            processValues.Clear();
        }
    }

    /// <summary>
    /// Quotes the field and doubles embedded quotes, so a"b becomes "a""b".
    /// </summary>
    private static string Csv(string? text) => '"' + (text ?? "").Replace("\"", "\"\"") + '"';

    /// <summary>
    /// Afterwards, most mutators return early, while ImportPreparedRecording throws.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            samplingTimer.Dispose();
            variables.ListChanged -= VariablesChanged;
            foreach (var v in subscribed)
                v.ValueAssigned -= ValueAssigned;
            subscribed.Clear();
            traces.Clear();
        }
    }

    /// <summary>
    /// LastSeconds is the floor that keeps time non-decreasing. LastProcessValue starts as NaN, so
    /// the first finite process value is always recorded.
    /// </summary>
    private sealed class Trace
    {
        public bool Selected;
        public long Received;
        public long Invalid;
        public long Overwritten;
        public double LastSeconds;
        public double LastProcessValue = double.NaN;
        public readonly Queue<VariableGraphSample> Samples = new();
    }
}
