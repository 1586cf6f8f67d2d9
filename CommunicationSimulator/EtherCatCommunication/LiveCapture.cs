using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace EtherCatCommunication;

public sealed record LiveProcessSignal(
    ProcessSignal Signal,
    DiagnosticSample LastSample);

/// <summary>
/// Decodes queued capture frames on a background worker into named process signals.
/// Only the latest sample per signal is held, together with a bounded set of CoE
/// mailbox messages and objects for display.
/// </summary>
public sealed class LiveProcessCapture : IDisposable
{
    /// <summary>
    /// Capacity counts frames, so TryAdd in Append fails rather than blocks once 8192 frames are
    /// waiting, whatever their size.
    /// </summary>
    private readonly BlockingCollection<CaptureFrame> queue = new(8192);
    private long queuedBytes;
    /// <summary>
    /// Second bound on the sum of raw frame lengths (16 MiB), kept in queuedBytes alongside the
    /// frame-count bound.
    /// </summary>
    private const long MaximumQueuedBytes = 16L * 1024 * 1024;
    private readonly object gate = new();
    private readonly Dictionary<string, LiveProcessSignal> signals = new();
    private readonly Queue<CoeMessage> coeMessages = new();
    private readonly Dictionary<(ushort, ushort, byte), CoeObject> coeObjects = new();
    private readonly Task worker;
    private readonly Action<string>? report;

    public EsiCatalog Esi { get; }
    private int stopped;
    private int disposed;
    public bool DecodingStopped => Volatile.Read(ref stopped) != 0;

    public LiveProcessCapture(
        EsiCatalog esi,
        Action<ProcessSignal, DiagnosticSample>? sample,
        Action<CaptureFrame>? boundary,
        Action<string>? report)
    {
        Esi = esi;
        this.report = report;
        worker = Task.Run(() =>
        {
            try
            {
                var decoder = new ProcessDecoder(
                    esi,
                    message =>
                    {
                        lock (gate)
                        {
                            // Only the newest 1000 messages are kept, with the oldest dropped
                            // first. Session boundaries do not clear this history.
                            if (coeMessages.Count == 1000) coeMessages.Dequeue();
                            coeMessages.Enqueue(message);
                        }
                    },
                    value =>
                    {
                        lock (gate)
                        {
                            // Bounded to 4096 distinct objects; known objects keep updating.
                            var key = (value.StationAddress, value.Index, value.SubIndex);
                            if (coeObjects.Count < 4096 || coeObjects.ContainsKey(key))
                                coeObjects[key] = value;
                        }
                    });
                int session = 0;
                // Starts at -1 so the first decoded frame always runs the pruning pass below.
                long version = -1;
                CaptureFrame? origin = null;
                var observer = new OrderedSessionTracker(
                    null,
                    (frame, start) =>
                    {
                        if (DecodingStopped) return;
                        // Times are relative to the first frame the tracker delivers. Example: a
                        // hardware timestamp 1_500_000_000 ns after that frame gives 1.5 s.
                        origin ??= frame;
                        double seconds = frame.HardwareNanoseconds is { } timestamp
                            ? (timestamp - origin.HardwareNanoseconds!.Value) / 1_000_000_000.0
                            : (frame.CaptureUtc - origin.CaptureUtc).TotalSeconds;
                        if (start is not null)
                        {
                            // At a session start the decoder and the per-session state are reset
                            // before this frame is decoded, so its values belong to the new
                            // session only.
                            session = start.Session;
                            decoder.Reset();
                            lock (gate) { signals.Clear(); coeObjects.Clear(); }
                            boundary?.Invoke(frame);
                        }
                        foreach (var value in decoder.Observe(frame, session))
                        {
                            var updated = new DiagnosticSample(seconds, frame.CaptureUtc, value.Value,
                                frame.Sequence, value.RawValue, session, value.Signal.StableMappingId);
                            LiveProcessSignal? replaced;
                            lock (gate) replaced = signals.GetValueOrDefault(value.Signal.Name);
                            // A reconnect may reallocate the same user name to different PDO
                            // bits. The previous mapping receives a missing sample at the
                            // boundary, so a user without reset still sees a trace gap
                            // instead of an apparently continuous wrong signal.
                            if (replaced is not null && replaced.Signal.StableMappingId != value.Signal.StableMappingId)
                                sample?.Invoke(
                                    replaced.Signal,
                                    new DiagnosticSample(seconds, frame.CaptureUtc, double.NaN, frame.Sequence,
                                        "", session, replaced.Signal.StableMappingId));
                            lock (gate)
                            {
                                // Incompatible ESI revisions can make a synthetic PDO set
                                // arbitrarily large. Keeping every existing name remains bounded
                                // for real networks but prevents UI/memory growth under malformed
                                // replay.
                                if (signals.Count >= 4096 && !signals.ContainsKey(value.Signal.Name)) continue;
                                signals[value.Signal.Name] = new(value.Signal, updated);
                            }
                            sample?.Invoke(value.Signal, updated);
                        }
                        // A reallocated PDO mapping can remove signals whose names no
                        // longer exist in the decoder. Drop stale state and mark it
                        // missing so the UI does not continue to describe vanished
                        // hardware channels.
                        if (version != decoder.Version)
                        {
                            version = decoder.Version;
                            var active = decoder.Signals(session).Select(signal => signal.MappingId).ToHashSet();
                            LiveProcessSignal[] removed;
                            lock (gate)
                            {
                                removed = signals.Values.Where(signal => !active.Contains(signal.Signal.MappingId)).ToArray();
                                foreach (var signal in removed) signals.Remove(signal.Signal.Name);
                            }
                            // Callbacks run outside the lock so snapshot readers are not held up
                            // while they run.
                            foreach (var signal in removed)
                                sample?.Invoke(signal.Signal, new DiagnosticSample(
                                    seconds, frame.CaptureUtc, double.NaN, frame.Sequence,
                                    "", session, signal.Signal.MappingId));
                        }
                    },
                    (frame, why) =>
                    {
                        // Never silently deliver samples after the session
                        // tracker reports an unrecoverable stream condition.
                        if (Interlocked.Exchange(ref stopped, 1) == 0)
                        {
                            boundary?.Invoke(frame);
                            report?.Invoke("Live EtherCAT signal decoding stopped: " + why +
                                ". Raw recording continues; reload a continuous-clock session for analysis.");
                        }
                    });
                foreach (var frame in queue.GetConsumingEnumerable())
                {
                    // Release the reserved bytes even when decoding has stopped, so the total
                    // keeps matching what is still queued.
                    Interlocked.Add(ref queuedBytes, -frame.Raw.Length);
                    if (!DecodingStopped) observer.Observe(frame);
                }
                // Flush only after a normal end of input; a stopped stream yields nothing more.
                if (!DecodingStopped) observer.Flush();
            }
            catch (Exception e)
            {
                // Any failure stops decoding for good; Append then drops incoming frames.
                Interlocked.Exchange(ref stopped, 1);
                report?.Invoke("Live EtherCAT signal decoding stopped: " + e.Message);
            }
        });
    }
    public void Append(CaptureFrame frame)
    {
        // After a stop, frames are dropped here instead of queued, since the worker would not
        // decode them anyway.
        if (DecodingStopped || Volatile.Read(ref disposed) != 0) return;
        // Bytes are reserved before the frame is queued and released by the worker when it takes
        // the frame, so the total covers frames still waiting.
        var queued = Interlocked.Add(ref queuedBytes, frame.Raw.Length);
        try
        {
            // Byte and count bounds keep the caller from blocking even when
            // the analysis decoder falls behind. If overflow occurs,
            // decoding stops and the overflow is reported once.
            if (queued <= MaximumQueuedBytes && queue.TryAdd(frame)) return;
            // Roll back the reservation when either bound rejects the frame. The catch below does
            // the same when Dispose has already completed the queue and TryAdd throws.
            Interlocked.Add(ref queuedBytes, -frame.Raw.Length);
            if (Interlocked.Exchange(ref stopped, 1) == 0)
                report?.Invoke("Live EtherCAT signal decoding stopped: analysis queue overflow. Raw recording continues.");
        }
        catch (InvalidOperationException) { Interlocked.Add(ref queuedBytes, -frame.Raw.Length); }
    }

    public LiveProcessSignal[] Snapshot()
    {
        lock (gate) return signals.Values.ToArray();
    }

    public CoeMessage[] SnapshotCoeMessages()
    {
        lock (gate) return coeMessages.ToArray();
    }

    public CoeObject[] SnapshotCoeObjects()
    {
        lock (gate) return coeObjects.Values.ToArray();
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Order matters: completing the queue ends the worker's loop once the queue is empty, and
        // the queue is disposed only after the worker has finished with it.
        queue.CompleteAdding();
        worker.GetAwaiter().GetResult();
        queue.Dispose();
    }
}

public static class EtherCatSignalNames
{
    /// <summary>
    /// Matches forms such as "Channel 2", "Ch.3" or "ch 12" and captures the digits.
    /// </summary>
    private static readonly Regex channelNumber = new(
        @"\b(?:Channel|Ch)\.?\s*(\d+)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Builds a short name from the station position (or address) and, whenever
    /// unambiguous, a numbered digital/analog input/output label such as <c>DI01</c>.
    /// Descriptive PDO names such as <c>Channel 2 Status</c> keep their condensed
    /// name instead of being mistaken for a PLC I/O label.
    /// </summary>
    public static string Short(
        int? position,
        ushort address,
        string model,
        string channel,
        bool output,
        uint index,
        uint subIndex,
        int bitLength = 0)
    {
        // Example: position 3 gives "S3"; without a position, address 0x1001 gives "A1001".
        string station = position is { } known
            ? "S" + known.ToString(CultureInfo.InvariantCulture)
            : "A" + address.ToString("X4");
        channel ??= "";
        var number = channelNumber.Match(channel);
        string leaf = channel.Split('/').Last().Trim();
        bool descriptive = Regex.IsMatch(
            leaf,
            @"\b(status|error|warning|counter|underrange|overrange|toggle|info)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // A 1-bit entry whose leaf just says Input or Output also counts as digital.
        bool digital = Regex.IsMatch(channel, @"\b(digital|DI|DO)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            || (bitLength == 1 && Regex.IsMatch(leaf, @"\b(input|output)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
        bool analog = Regex.IsMatch(channel, @"\b(analog|analogue|AI|AO)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // The I/O label needs exactly one of digital or analog. Example: "Channel 2 / Digital
        // input" as an input at position 3 gives "S3 DI02"; channel 123 gives "DI123".
        if (!descriptive && number.Success &&
            int.TryParse(number.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int parsedChannel) &&
            parsedChannel is > 0 and <= 4096 && digital != analog)
            return station + " " + (digital ? "D" : "A") + (output ? "O" : "I") + parsedChannel.ToString("00", CultureInfo.InvariantCulture);

        // Fall back to the object address when no usable name exists; collapse
        // whitespace and cap the length so labels stay single-line and bounded.
        if (leaf.Length == 0 || leaf.StartsWith("object", StringComparison.OrdinalIgnoreCase))
            leaf = (output ? "Out" : "In") + " " + index.ToString("X4") + "." + subIndex.ToString("X2");
        var condensed = Regex.Replace(leaf, @"\s+", " ");
        return station + " " + (condensed.Length > 60 ? condensed[..60] : condensed);
    }
}
