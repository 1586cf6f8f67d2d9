/*
 * Buffers text lines in memory and writes them to disk on dedicated background threads, rotating
 * files by size and optionally pruning old ones. MessageFileRecorder writes queued messages to a
 * numbered series of text files. It stops recording, and reports through its callback, when the
 * estimated backlog would exceed its memory limit or a file error occurs. DiagnosticLog is a
 * static front end that formats timestamped diagnostic lines, keeps the latest 200 in memory and
 * hands each one to a single DiagnosticWriter. That writer drops events rather than blocking when
 * its queue is full, and records the drop count in the file. In both writers, producers enqueue
 * under a lock and pulse, and the worker waits at most 250 ms, writes one entry per pass and
 * drains what is already queued before exiting on stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CommunicationSimulator
{
    /// <summary>
    /// Each instance owns one worker thread and one open file at a time; Append may run on any
    /// thread, while the stream, its byte count and suffix are used only by the worker.
    /// </summary>
    internal sealed class MessageFileRecorder : IDisposable
    {
        private readonly object gate = new object();
        private readonly Queue<string> queue = new Queue<string>();
        private readonly Thread worker;
        /// <summary>
        /// Completed in Run's finally block on success or failure, so StopAsync callers can await
        /// it; asynchronous continuations keep awaiting code off the worker thread.
        /// </summary>
        private readonly TaskCompletionSource<bool> finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly string basePath;
        private readonly Action<string> report;
        private readonly long capacity;
        private readonly long rotateBytes;
        private readonly int maxFiles;
        private readonly string retentionPattern;
        /// <summary>
        /// Sum of the memory estimates of queued messages; Append adds and the worker subtracts the
        /// same formula, so it returns to zero when the queue empties.
        /// </summary>
        private long pendingBytes;
        private bool stopping;
        /// <summary>
        /// Next number Open tries: 0 means the base path itself, and later values give name_1.txt,
        /// name_2.txt and so on.
        /// </summary>
        private int suffix;

        /// <summary>
        /// Path of the file the worker opened most recently; null until its first Open completes.
        /// </summary>
        internal string CurrentPath { get; private set; }

        /// <summary>
        /// Defaults allow 32 MiB of estimated backlog and start a new file once 1,044,000 bytes
        /// would be exceeded; retention is off because maxFiles is 0.
        /// </summary>
        internal MessageFileRecorder(string path, Action<string> report, long capacity = 32L * 1024 * 1024, long rotateBytes = 1044000L)
            : this(path, report, capacity, rotateBytes, 0, null) { }

        /// <summary>
        /// The worker starts at once, so the first file is created on the worker thread rather than
        /// in the caller.
        /// </summary>
        internal MessageFileRecorder(string path, Action<string> report, long capacity, long rotateBytes, int maxFiles, string retentionPattern)
        {
            basePath = path; this.report = report; this.capacity = capacity; this.rotateBytes = rotateBytes; this.maxFiles = maxFiles; this.retentionPattern = retentionPattern;
            worker = new Thread(Run) { IsBackground = true, Name = "Message file recorder" };
            worker.Start();
        }

        /// <summary>
        /// Returns true only when the text was queued; once stopping is set by StopAsync, a file
        /// error or an earlier overflow, every call returns false.
        /// </summary>
        internal bool Append(string text)
        {
            string report = null; Monitor.Enter(gate);
            try
            {
                if (stopping) return false;
                // Two bytes per UTF-16 character plus 64 bytes of overhead; a 1,000-character
                // message counts as 2,064 bytes.
                long size = text.Length * 2L + 64;
                // The first message that does not fit sets stopping, so it and all later ones are
                // rejected while messages already queued are still written.
                if (size > capacity - pendingBytes)
                { stopping = true; report = "Recording stopped: the file writer backlog exceeded its memory limit. Previously queued messages will be drained; this and subsequent messages are not recorded."; }
                else { queue.Enqueue(text); pendingBytes += size; }
                Monitor.PulseAll(gate);
            }
            finally { Monitor.Exit(gate); }
            // The error log and the report callback run after the lock is released, so neither
            // holds gate while the worker needs it.
            if (report is not null) { DiagnosticLog.Write("ERROR", "Recording", "Queue capacity exceeded; recording stopped"); this.report(report); }
            return report is null;
        }

        private StreamWriter Open()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(basePath)!);
            string path; FileStream stream;
            while (true)
            {
                // With a base path of log.txt, suffix 0 gives log.txt and suffix 3 gives
                // log_3.txt; numbered files always get .txt.
                path = suffix == 0 ? basePath : Path.Combine(Path.GetDirectoryName(basePath)!, Path.GetFileNameWithoutExtension(basePath) + "_" + suffix + ".txt");
                suffix++;
                // CreateNew never overwrites: an existing name moves the loop to the next suffix,
                // while any other IO failure propagates to Run's error handling.
                try { stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 65536); break; }
                catch (IOException) when (File.Exists(path)) { continue; }
            }
            CurrentPath = path;
            // Passing the new path keeps it among the retained files; retention failures are only
            // logged and do not stop recording.
            if (maxFiles > 0 && retentionPattern != null) { try { DiagnosticWriter.Prune(Path.GetDirectoryName(basePath)!, retentionPattern, maxFiles, path); } catch (Exception error) { DiagnosticLog.Write("WARN", "Recording", "Retention failed", error); } }
            return new StreamWriter(stream, new UTF8Encoding(false), 65536);
        }

        private void Run()
        {
            StreamWriter? writer = null;
            try
            {
                writer = Open(); long bytes = 0; var clock = Stopwatch.StartNew();
                while (true)
                {
                    string? block = null;
                    lock (gate)
                    {
                        // The timeout lets the loop wake to flush even when no producer pulses.
                        if (queue.Count == 0 && !stopping) Monitor.Wait(gate, 250);
                        if (queue.Count > 0)
                        {
                            block = queue.Dequeue(); pendingBytes -= block.Length * 2L + 64;
                        }
                        else if (stopping) break;
                    }
                    if (block != null)
                    {
                        long written = Encoding.UTF8.GetByteCount(block) + Encoding.UTF8.GetByteCount(Environment.NewLine);
                        // With 1,043,000 bytes written and a 2,000-byte line, 1,045,000 exceeds
                        // 1,044,000 and a new file opens; bytes > 0 stops an oversized line from
                        // leaving an empty file behind. Nulling writer first keeps finally from
                        // disposing it twice if Open throws.
                        if (bytes > 0 && bytes + written > rotateBytes) { writer.Dispose(); writer = null; writer = Open(); bytes = 0; }
                        writer.WriteLine(block); bytes += written;
                    }
                    // Flushes only once 250 ms have passed, not after every line, so recent lines
                    // can wait in the buffers until then.
                    if (clock.ElapsedMilliseconds >= 250) { writer.Flush(); clock.Restart(); }
                }
                writer.Dispose(); writer = null;
            }
            catch (Exception error)
            {
                // Any failure stops the recorder for good, discards its backlog and informs the
                // owner through report; later Append calls return false.
                DiagnosticLog.Write("ERROR", "Recording", "File writer failed; queued data may be missing", error);
                lock (gate)
                { stopping = true; queue.Clear(); pendingBytes = 0; }
                report("Recording stopped because of a file error; some queued data may be missing: " + error.Message);
            }
            finally { try { writer?.Dispose(); } catch { } finished.TrySetResult(true); }
        }

        /// <summary>
        /// Signals the worker to drain and exit; the task completes once the file is closed or the
        /// worker has failed.
        /// </summary>
        internal Task StopAsync()
        {
            lock (gate) { stopping = true; Monitor.PulseAll(gate); }
            return finished.Task;
        }

        /// <summary>
        /// Blocks without a timeout until everything already queued is written.
        /// </summary>
        public void Dispose()
        {
            _ = StopAsync();
            worker.Join();
        }
    }

    // Production diagnostics for the standalone application. The public writer cannot throw into messaging or UI code.
    internal static class DiagnosticLog
    {
        /// <summary>
        /// Null until Start and again after Stop; Write copies it to a local so a concurrent Stop
        /// cannot null it mid-call.
        /// </summary>
        private static DiagnosticWriter? writer;
        private static readonly object recentGate = new object();
        private static readonly Queue<string> recent = new Queue<string>();

        internal static bool Enabled => writer != null;

        /// <summary>
        /// Returns the tail of the in-memory history, such as the last 500 characters for
        /// maxCharacters 500, or all of it when shorter.
        /// </summary>
        internal static string ReadRecent(int maxCharacters)
        {
            lock (recentGate)
            { var text = string.Join(Environment.NewLine, recent.ToArray()); return text.Substring(Math.Max(0, text.Length - maxCharacters)); }
        }

        internal static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CommunicationSimulatorSuite", "Logs");

        internal static void Start(string? folder = null)
        {
            if (writer != null) return;
            writer = new DiagnosticWriter(folder ?? Folder);
            Write("INFO", "Application", "Started " + typeof(DiagnosticLog).Assembly.GetName().Name + " version " + typeof(DiagnosticLog).Assembly.GetName().Version + "; x64=" + Environment.Is64BitProcess);
        }

        /// <summary>
        /// Does nothing before Start; each exception in the InnerException chain adds its type, its
        /// HRESULT as eight hex digits and its stack trace flattened onto one line.
        /// </summary>
        internal static void Write(string severity, string component, string eventText, Exception? error = null)
        {
            var active = writer; if (active == null) return;
            StringBuilder details = new StringBuilder();
            for (Exception current = error; current != null; current = current.InnerException)
                details.Append(" | ").Append(current.GetType().FullName).Append(" HRESULT=").Append(current.HResult.ToString("X8")).Append(" stack=").Append((current.StackTrace ?? "unavailable").Replace("\r", " ").Replace("\n", " "));
            var text = DateTime.UtcNow.ToString("O") + " " + severity + " " + component + " " + eventText + details;
            // Keeps at most 200 recent lines, each cut to 4,096 characters, for ReadRecent; the
            // file copy is limited only by DiagnosticWriter.
            lock (recentGate) { if (recent.Count >= 200) recent.Dequeue(); recent.Enqueue(text.Length > 4096 ? text.Substring(0, 4096) : text); }
            active.Append(text);
        }

        /// <summary>
        /// The Stopped line is queued before the writer is detached, then Dispose waits up to two
        /// seconds for it to be written.
        /// </summary>
        internal static void Stop() { Write("INFO", "Application", "Stopped"); Interlocked.Exchange(ref writer, null)?.Dispose(); }
        /// <summary>
        /// Lets callers await the up-to-two-second join instead of blocking on it.
        /// </summary>
        internal static Task StopAsync() => Task.Run(Stop);
    }

    // Bounded asynchronous file writer for application diagnostics.
    internal sealed class DiagnosticWriter : IDisposable
    {
        private readonly object gate = new object();
        private readonly Queue<string> queue = new Queue<string>();
        private readonly Thread worker;
        /// <summary>
        /// Timestamp, process id and a GUID make file names unique per writer, so CreateNew in Open
        /// does not collide with other sessions.
        /// </summary>
        private readonly string session = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Process.GetCurrentProcess().Id + "-" + Guid.NewGuid().ToString("N");
        private readonly string folder;
        private readonly int maxFiles;
        private readonly long rotateBytes;
        /// <summary>
        /// queuedCharacters bounds the backlog, dropped counts events rejected since the worker
        /// last checked, and part numbers this session's files.
        /// </summary>
        private int queuedCharacters, dropped, part;
        private bool stopping;

        internal DiagnosticWriter(string folder, int maxFiles = 20, long rotateBytes = 2L * 1024 * 1024)
        {
            this.folder = folder; this.maxFiles = maxFiles; this.rotateBytes = rotateBytes;
            worker = new Thread(Run) { IsBackground = true, Name = "Application diagnostics" };
            worker.Start();
        }

        /// <summary>
        /// Never blocks on a full queue: past 4,096 entries or 1,048,576 queued characters the
        /// event is only counted as dropped.
        /// </summary>
        internal void Append(string text)
        {
            lock (gate)
            {
                if (stopping) return;
                // A 100,000-character entry is kept as its first 65,536 characters plus a
                // truncation note.
                if (text.Length > 65536) text = text.Substring(0, 65536) + " [diagnostic truncated]";
                if (queue.Count >= 4096 || queuedCharacters + text.Length > 1048576) { dropped++; }
                else { queue.Enqueue(text); queuedCharacters += text.Length; }
                // Pulses for drops too, so the worker writes the drop marker promptly.
                Monitor.PulseAll(gate);
            }
        }

        private StreamWriter Open()
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "diagnostic-" + session + "-" + part++ + ".log");
            var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 65536);
            // Pruning covers diagnostic files from every session in the folder; its errors are
            // ignored so a locked old file cannot block logging.
            try { Prune(folder, "diagnostic-*.log", maxFiles, path); } catch (Exception) { }
            return new StreamWriter(stream, new UTF8Encoding(false), 65536);
        }

        /// <summary>
        /// Keeps the newest keep files matching pattern, always counting activePath among them, and
        /// deletes the rest; keep of zero or less disables pruning.
        /// </summary>
        internal static void Prune(string folder, string pattern, int keep, string? activePath = null)
        {
            if (keep <= 0) return;
            // Sort the active file first even if its last-write timestamp is older than another process/session.
            var files = new DirectoryInfo(folder).GetFiles(pattern);
            Array.Sort(files, (a, b) =>
            {
                bool aActive = string.Equals(a.FullName, activePath, StringComparison.OrdinalIgnoreCase), bActive = string.Equals(b.FullName, activePath, StringComparison.OrdinalIgnoreCase);
                if (aActive != bActive) return aActive ? -1 : 1;
                // Newest first by last write time, with ties ordered by descending full name.
                int byTime = b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc);
                return byTime == 0 ? StringComparer.OrdinalIgnoreCase.Compare(b.FullName, a.FullName) : byTime;
            });
            // Files that cannot be deleted are skipped without retry.
            for (int i = keep; i < files.Length; i++) { try { files[i].Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }

        private void Run()
        {
            StreamWriter? writer = null;
            try
            {
                writer = Open();
                long bytes = 0;
                var clock = Stopwatch.StartNew();
                while (true)
                {
                    string? block = null; int lost;
                    lock (gate)
                    {
                        // Skips the wait when drops are pending.
                        if (queue.Count == 0 && dropped == 0 && !stopping) Monitor.Wait(gate, 250);
                        // Reading and resetting dropped under one lock puts each drop in only one
                        // marker.
                        lost = dropped; dropped = 0;
                        // The loop ends only when stopping is set, the queue is empty and no drop
                        // count remains to write.
                        if (queue.Count > 0) { block = queue.Dequeue(); queuedCharacters -= block.Length; }
                        else if (stopping && lost == 0) break;
                    }
                    // The marker counts toward the file size but never triggers rotation itself.
                    if (lost > 0)
                    {
                        string marker = DateTime.UtcNow.ToString("O") + " WARN Diagnostics Dropped events=" + lost;
                        writer.WriteLine(marker);
                        bytes += Encoding.UTF8.GetByteCount(marker + Environment.NewLine);
                    }
                    if (block != null)
                    {
                        long written = Encoding.UTF8.GetByteCount(block + Environment.NewLine);
                        if (bytes > 0 && bytes + written > rotateBytes) { writer.Dispose(); writer = null; writer = Open(); bytes = 0; }
                        writer.WriteLine(block);
                        bytes += written;
                    }
                    if (clock.ElapsedMilliseconds >= 250) { writer.Flush(); clock.Restart(); }
                }
            }
            catch (Exception)
            {
                // A diagnostic writer must never recursively report or take down the simulator.
                lock (gate) { stopping = true; queue.Clear(); queuedCharacters = 0; }
            }
            finally { try { writer?.Dispose(); } catch (Exception) { } }
        }

        /// <summary>
        /// Waits at most two seconds for the drain; because the thread is a background thread,
        /// anything still queued after that can be lost at process exit.
        /// </summary>
        public void Dispose() { lock (gate) { stopping = true; Monitor.PulseAll(gate); } worker.Join(2000); }
    }
}
