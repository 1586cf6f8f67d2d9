/*
 * A Windows Forms window for browsing one analysed EtherCAT recording in pages of 200 rows, as raw
 * frames, inferred events or CoE messages. The constructor builds a toolbar, a read-only summary
 * box and a split view with the grid above the detail text, wires the handlers, then calls
 * RefreshRows. RefreshRows rebuilds the grid for the current mode and offset and tags each row
 * with a frame sequence number. ShowDetail looks that number up in frameById and gathers the
 * datagrams, events, CoE messages, dictionary entries and decoded signal samples tied to that
 * frame. The ESI and dictionary buttons write listings into the same detail pane.
 */
using EtherCatCommunication;

namespace CommunicationSimulator;

internal sealed class EtherCatRecordingInspector : Form
{
    private readonly RecordingAnalysis recording;
    /// <summary>
    /// Keyed by frame sequence number. RefreshRows in CoE mode and ShowDetail index it directly, so
    /// every frame number they use must be among the retained frames.
    /// </summary>
    private readonly Dictionary<long, RecordingFrame> frameById;
    private readonly DataGridView frames = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false };
    private readonly RichTextBox detail = new() { Dock = DockStyle.Fill, ReadOnly = true, WordWrap = false };
    private readonly ToolTip tips = new();
    private readonly ToolStripLabel page = new();
    /// <summary>
    /// Index of the first shown row in the current list. It moves in steps of 200 and goes back to
    /// 0 whenever the mode changes.
    /// </summary>
    private int offset;
    /// <summary>
    /// At most one of these is true. When both are false, frames are listed; where both are tested,
    /// CoE is checked first.
    /// </summary>
    private bool showEvents, showCoe;

    internal EtherCatRecordingInspector(RecordingAnalysis recording)
    {
        this.recording = recording;
        Text = "EtherCAT recording evidence";
        Width = 1100; Height = 700;
        // ToDictionary throws if two retained frames share a Sequence.
        frameById = recording.Frames.ToDictionary(f => f.Sequence);
        var earlier = new ToolStripButton("Earlier frames") { ToolTipText = "Show the previous page of recorded EtherCAT frames or events." }; var later = new ToolStripButton("Later frames") { ToolTipText = "Show the next page of recorded EtherCAT frames or events." }; var events = new ToolStripButton("Show events") { CheckOnClick = true, ToolTipText = "Switch between recorded EtherCAT frames and inferred state, integrity and timing events." }; var esi = new ToolStripButton("ESI catalog") { ToolTipText = "Inspect loaded ESI device descriptions, PDO channel names, source hashes and signal mapping limits." }; var coe = new ToolStripButton("Show CoE") { CheckOnClick = true, ToolTipText = "Browse captured CoE requests, responses, completed SDO transfers, aborts and emergencies." }; var dictionary = new ToolStripButton("CoE dictionary") { ToolTipText = "Inspect reconstructed CoE object values, names and types; null values mark invalidated or unresolved entries." };
        var tools = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden }; tools.Items.AddRange(new ToolStripItem[] { earlier, later, events, coe, dictionary, esi, page });
        // Built once at construction. A null Esi leaves the folder blank and adds no warnings.
        var clock = new TextBox { Dock = DockStyle.Top, ReadOnly = true, Multiline = true, Height = 92, ScrollBars = ScrollBars.Vertical, Text = Path.GetFileName(recording.Path) + (recording.RecordedSession is null ? "" : $" | recorded segment {recording.RecordedSession}") + $" | {recording.TotalFrames} frames ({recording.Frames.Count} retained for inspection) | {recording.SessionCount} inferred INIT boundaries | {recording.Clock}{Environment.NewLine}{recording.TimingWarning ?? "Hardware timing, if present, is relative to this recording's first ordered frame."} {recording.RecordingWarning}{Environment.NewLine}Decoded PDO signals: {recording.Signals.Count} | ESI folder: {recording.Esi?.Folder} | CoE messages: {recording.CoeMessages.Count}. Events show symptoms; they do not prove the cause of a communication stop.{Environment.NewLine}{recording.SignalDecodingWarning} {string.Join("; ", recording.Esi?.Warnings.Take(5) ?? Enumerable.Empty<string>())}{Environment.NewLine}Omitted: {recording.OmittedEvents} events, {recording.OmittedSamples} metric samples, {recording.OmittedMetrics} metric insertions, {recording.OmittedCoeMessages} CoE messages, {recording.OmittedCoeObjects} CoE dictionary insertions and {recording.OmittedCoeValueBytes} CoE value bytes.", };
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, Height = 500, SplitterDistance = 300 };
        // Docking follows reverse add order, so the toolbar, added last, takes the top edge first,
        // the summary sits below it and the split fills the rest.
        split.Panel1.Controls.Add(frames); split.Panel2.Controls.Add(detail); Controls.Add(split); Controls.Add(clock); Controls.Add(tools);
        tips.SetToolTip(frames, "Select a recorded EtherCAT frame or event to inspect its original bytes and diagnostic evidence.");
        tips.SetToolTip(detail, "Read original capture time, ET2000 time and datagram bytes; captured payload is data, never an instruction.");
        tips.SetToolTip(clock, "Review recording clock quality, reconstruction limits and omitted diagnostic sample counts.");
        tips.SetToolTip(split, "Resize the EtherCAT frame list and evidence detail panes.");
        // Clamps at zero, so an offset of 150 goes to 0, not -50.
        earlier.Click += (_, _) => { offset = Math.Max(0, offset - 200); RefreshRows(); };
        // Advances only while another page exists. With 450 items, offset 200 moves to 400 and
        // shows rows 401–450. From 400 it stays put because 600 is not below 450.
        later.Click += (_, _) => { var n = showCoe ? recording.CoeMessages.Count : showEvents ? recording.Events.Count : recording.Frames.Count; if (offset + 200 < n) offset += 200; RefreshRows(); };
        // Checking one toggle unchecks the other, which fires that button's handler too, so
        // RefreshRows can run twice per click.
        events.CheckedChanged += (_, _) => { showEvents = events.Checked; if (showEvents) coe.Checked = false; offset = 0; RefreshRows(); };
        coe.CheckedChanged += (_, _) => { showCoe = coe.Checked; if (showCoe) events.Checked = false; offset = 0; RefreshRows(); };
        dictionary.Click += (_, _) => {
            var text = new System.Text.StringBuilder(recording.SignalDecodingScope + Environment.NewLine);
            // Shows at most 1000 entries. A null ValueHex prints as "unresolved".
            foreach (var item in recording.CoeObjects.Take(1000))
                text.AppendLine($"Session {item.Session} station 0x{item.StationAddress:X4} object 0x{item.Index:X4}:{item.SubIndex} {item.Name} | {item.DataType} {item.BitLength} bits | {item.ValueHex ?? "unresolved"} | {item.ValueSource} | frame {item.Frame}");
            text.AppendLine("Latest retained value/description per object and session. Display limited to 1000 entries. Browse CoE messages and original frames for prior transfers.");
            detail.Text = text.ToString();
        };
        esi.Click += (_, _) => {
            var text = new System.Text.StringBuilder(recording.SignalDecodingScope + Environment.NewLine + "ESI folder: " + recording.Esi?.Folder + Environment.NewLine);
            foreach (var warning in recording.Esi?.Warnings.Take(20) ?? Enumerable.Empty<string>()) text.AppendLine(warning);
            // Nested caps of 100 devices, 32 PDOs per device and 64 entries per PDO keep the text
            // bounded.
            foreach (var device in recording.Esi?.Devices.Take(100) ?? Enumerable.Empty<EsiDevice>()) {
                text.AppendLine($"{device.Name} | vendor 0x{device.Vendor:X8} product 0x{device.Product:X8} revision 0x{device.Revision:X8} | {device.Source} | SHA256 {device.Sha256}");
                foreach (var pdo in device.Pdos.Take(32)) {
                    text.AppendLine($"  {pdo.Direction} PDO 0x{pdo.Index:X4} SM{pdo.SyncManager} fixed={pdo.Fixed} mandatory={pdo.Mandatory}");
                    foreach (var entry in pdo.Entries.Take(64)) text.AppendLine($"    {entry.Name} 0x{entry.Index:X4}:{entry.SubIndex} {entry.DataType} {entry.BitLength} bits");
                }
            }
            text.AppendLine("Display limited to 100 devices, 32 PDOs/device and 64 entries/PDO. Catalog entries do not prove attached devices or active mappings.");
            detail.Text = text.ToString();
        };
        // Any new selection replaces text written by the ESI or dictionary buttons.
        frames.SelectionChanged += (_, _) => ShowDetail();
        RefreshRows();
    }

    private void RefreshRows()
    {
        // Clearing the columns also discards the old rows, so each refresh starts from an empty
        // grid.
        frames.Columns.Clear();
        foreach (var column in new[] { "Frame", "Seconds", "Session", "Evidence" }) frames.Columns.Add(column, column);
        // In every mode the row Tag holds a frame number. ShowDetail uses it only when it is a
        // boxed long. CoE rows take their time from the matching frame's Seconds, and all times
        // print with nine decimals in invariant culture.
        if (showCoe)
            foreach (var item in recording.CoeMessages.Skip(offset).Take(200)) { var row = frames.Rows.Add(item.Frame, frameById[item.Frame].Seconds.ToString("F9", System.Globalization.CultureInfo.InvariantCulture), item.Session, $"0x{item.StationAddress:X4} {item.Direction} {item.Operation} {item.Index?.ToString("X4")}:{item.SubIndex} {item.Evidence}"); frames.Rows[row].Tag = item.Frame; }
        else if (showEvents)
            foreach (var item in recording.Events.Skip(offset).Take(200)) { var row = frames.Rows.Add(item.Frame, item.Seconds.ToString("F9", System.Globalization.CultureInfo.InvariantCulture), item.Session, $"{item.Kind}: {item.Evidence}"); frames.Rows[row].Tag = item.Frame; }
        else foreach (var item in recording.Frames.Skip(offset).Take(200)) { var row = frames.Rows.Add(item.Sequence, item.Seconds.ToString("F9", System.Globalization.CultureInfo.InvariantCulture), item.Session, item.Frame.Error ?? (item.Frame.IsValid ? item.Frame.Datagrams.Count + " datagrams" : "ET2000 integrity error")); frames.Rows[row].Tag = item.Sequence; }
        // Range label, for example offset 200 with 200 rows of 450 gives "201–400 of 450". An
        // empty page shows 0 as its start.
        page.Text = $"{(frames.Rows.Count == 0 ? 0 : offset + 1)}–{offset + frames.Rows.Count} of {(showCoe ? recording.CoeMessages.Count : showEvents ? recording.Events.Count : recording.Frames.Count)}";
        // Called so the detail pane matches whatever row is selected after the rebuild.
        ShowDetail();
    }

    private void ShowDetail()
    {
        // No selection, or a tag that is not a long, clears the pane instead of failing.
        if (frames.SelectedRows.Count == 0 || frames.SelectedRows[0].Tag is not long id) { detail.Clear(); return; }
        var row = frameById[id];
        var frame = row.Frame;
        var text = new System.Text.StringBuilder($"Frame {id}, inferred session {row.Session}{Environment.NewLine}");
        // Missing hardware time or probe port print as "absent" and "unknown" rather than blank.
        text.AppendLine($"Capture UTC: {frame.CaptureUtc:O} | ET2000 ns: {frame.HardwareNanoseconds?.ToString() ?? "absent"} | probe port: {frame.ProbePort?.ToString() ?? "unknown"}");
        text.AppendLine($"Decode: {frame.Error ?? "valid layout"}; CRC error={frame.CrcError}; alignment error={frame.AlignmentError}");
        foreach (var datagram in frame.Datagrams) text.AppendLine($"Cmd={datagram.Command} idx={datagram.Index} ADP=0x{datagram.Address:X4} ADO=0x{datagram.Offset:X4} WKC={datagram.WorkingCounter} Data={Convert.ToHexString(datagram.Data)}");
        // The events, CoE messages and dictionary entries are each scanned in full for the
        // selected frame.
        foreach (var evidence in recording.Events.Where(e => e.Frame == id)) text.AppendLine($"{evidence.Kind}: {evidence.Evidence}");
        foreach (var message in recording.CoeMessages.Where(m => m.Frame == id)) text.AppendLine($"CoE {message.Direction} station 0x{message.StationAddress:X4} counter {message.MailboxCounter}: {message.Operation} object {message.Index?.ToString("X4") ?? "—"}:{message.SubIndex}{(message.CompleteAccess ? " Complete Access" : "")}{(message.AbortCode is null ? "" : " code 0x" + message.AbortCode.Value.ToString("X8"))} {message.Evidence}");
        foreach (var item in recording.CoeObjects.Where(o => o.Frame == id)) text.AppendLine($"  CoE dictionary: {item.Name} [0x{item.Index:X4}:{item.SubIndex}] {item.DataType} {item.BitLength} bits = {item.ValueHex} | {item.ValueSource}");
        // Only signals from the frame's own session are checked. Each one's samples come from
        // Metrics by name, keep just this sequence and finite values, and a name missing from
        // Metrics contributes nothing. "R" formatting prints values without rounding loss.
        foreach (var signal in recording.Signals.Where(s => s.Session == row.Session)) {
            foreach (var sample in recording.Metrics.GetValueOrDefault(signal.Name)?.Where(v => v.Sequence == id && double.IsFinite(v.Value)) ?? Enumerable.Empty<DiagnosticSample>()) {
                text.AppendLine($"{signal.Name} = {sample.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}");
                text.AppendLine($"  {signal.DataType}, {signal.BitLength} bits, logical bit {signal.LogicalBit}; {signal.Evidence}");
                text.AppendLine($"  ESI {signal.EsiFile} SHA256 {signal.EsiSha256}");
            }
        }
        // The full raw capture goes last as hex, so the decoded lines above can be checked against
        // it byte for byte.
        text.AppendLine($"Original frame ({frame.Raw.Length} bytes): {Convert.ToHexString(frame.Raw)}");
        detail.Text = text.ToString();
    }

    protected override void Dispose(bool disposing)
    {
        // The ToolTip is not a child control, so it is disposed here. The grid, text boxes and
        // toolbar are released by the base Form through its Controls.
        if (disposing) tips.Dispose();
        base.Dispose(disposing);
    }
}
