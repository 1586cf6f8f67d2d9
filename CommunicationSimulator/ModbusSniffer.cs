/*
 * Shows the latest passively decoded Modbus values in a dockable grid, with a flow/unit filter, a
 * text search, plotting of selected rows and CSV export of transactions. The decoder is fetched
 * through a callback on every refresh and export, so a missing decoder yields an empty view. A
 * half-second timer drives RefreshValues unless the window is hidden or the view is paused. Grid
 * rows are kept between refreshes and updated in place, and a user close only hides the window.
 */
#nullable enable
using CommunicationSimulator.Sniffing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;
using WeifenLuo.WinFormsUI.Docking;

namespace CommunicationSimulator;

internal sealed class ModbusSnifferWindow : DockContent
{
    /// <summary>
    /// May return null at any call; callers then fall back to empty arrays.
    /// </summary>
    private readonly Func<ModbusPassiveDecoder?> source;
    private readonly Action<SniffValue[]> plot;
    private readonly ToolStripComboBox flow = new() { DropDownStyle = ComboBoxStyle.DropDownList, AutoSize = false, Width = 240, ToolTipText = "Filter latest values by captured connection/session and unit. All flows shows every retained unit." };
    private readonly ToolStripTextBox search = new() { AutoSize = false, Width = 160, ToolTipText = "Search latest Modbus values by flow, unit, area, address or quality." };
    private readonly DataGridView grid = new()
    { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None };
    private readonly ToolStripButton pause = new("Pause view") { CheckOnClick = true, ToolTipText = "Pause the latest-value view. Passive decoding, transaction logging and selected plots continue." };
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 500 };
    /// <summary>
    /// Maps each value key to its grid row so rows, and their selection, survive refreshes;
    /// RefreshValues keeps it in step with grid.Rows.
    /// </summary>
    private readonly Dictionary<string, DataGridViewRow> rows = [];
    private readonly ToolTip tips = new();
    /// <summary>
    /// True while the flow list is rebuilt, so the SelectedIndexChanged events raised by Clear and
    /// AddRange do not re-enter RefreshValues.
    /// </summary>
    private bool updating;

    internal ModbusSnifferWindow(Func<ModbusPassiveDecoder?> source, Action<SniffValue[]> plot, Action openRecordingFolder)
    {
        Common.PikaIcons.Watch(this);
        this.source = source; this.plot = plot;
        Text = "Modbus Sniffer";
        HideOnClose = true;
        ShowHint = DockState.Document;
        Size = new System.Drawing.Size(1100, 450);
        var toolbar = new ToolStrip();
        pause.Image = CreateIcon(0);
        pause.DisplayStyle = ToolStripItemDisplayStyle.Image;
        var chart = new ToolStripButton("Plot selected values", CommunicationSimulator.Properties.Resources.StripChart) { DisplayStyle = ToolStripItemDisplayStyle.Image, ToolTipText = "Add selected client-requested and server-observed values to Strip Chart. No runtime variables are created." };
        var export = new ToolStripButton("Export transactions", CreateIcon(1)) { DisplayStyle = ToolStripItemDisplayStyle.Image, ToolTipText = "Export the latest 10000 retained Modbus transactions as CSV, including exceptions, timeouts and orphan replies." };
        var openRecordingFolderButton = new ToolStripButton("Open Log File Folder", CommunicationSimulator.Properties.Resources.gotofolder) { DisplayStyle = ToolStripItemDisplayStyle.Image, ImageTransparentColor = System.Drawing.Color.Magenta, ToolTipText = "Open Log File Folder" };
        openRecordingFolderButton.Click += (_, _) => openRecordingFolder();
        toolbar.Items.AddRange(new ToolStripItem[] { pause, chart, export, openRecordingFolderButton, new ToolStripSeparator(), flow, search });
        flow.Items.Add("All flows"); flow.SelectedIndex = 0;
        flow.AccessibleName = "Flow and unit";
        search.AccessibleName = "Search Modbus values";
        search.TextBox.PlaceholderText = "Search values";
        string[] headers = ["Flow / session", "Unit", "Area", "Address (zero-based)", "Client requested", "Client time (UTC)", "Server observed", "Server time (UTC)", "Age (s)", "Quality"];
        foreach (var header in headers) grid.Columns.Add(header, header);
        int[] widths = [230, 45, 125, 100, 115, 125, 115, 125, 65, 260];
        // One width per header, in the same order, ten each.
        for (int i = 0; i < widths.Length; i++) grid.Columns[i].Width = widths[i];
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        grid.BackgroundColor = System.Drawing.SystemColors.Window;
        Controls.Add(grid);
        Controls.Add(toolbar);
        tips.SetToolTip(grid, "Latest captured Modbus values. Client writes and server observations are separate. Write acknowledgement is not read-back. Select rows with Ctrl or Shift to plot.");
        // Only rows whose Tag holds a SniffValue are plotted; RefreshValues sets the Tag.
        chart.Click += (_, _) => plot(grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag).OfType<SniffValue>().ToArray());
        export.Click += (_, _) => Export();
        search.TextChanged += (_, _) => RefreshValues();
        flow.SelectedIndexChanged += (_, _) => { if (!updating) RefreshValues(); };
        // RefreshValues also returns early while paused, so search edits during a pause change
        // nothing until the pause is lifted.
        timer.Tick += (_, _) => { if (!IsHidden && !pause.Checked) RefreshValues(); };
        timer.Start();
        // Other close reasons, such as application shutdown, are not cancelled.
        FormClosing += (_, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
        // The pause and export images come from CreateIcon and are disposed here; the resource
        // images are not.
        Disposed += (_, _) => { timer.Dispose(); tips.Dispose(); pause.Image?.Dispose(); export.Image?.Dispose(); };
    }

    /// <summary>
    /// 0 gives the pause icon; any other value gives the export icon.
    /// </summary>
    private static Bitmap CreateIcon(int type) =>
        Common.PikaIcons.Create(type == 0 ? "pause" : "export", 16);

    internal void RefreshValues()
    {
        if (pause.Checked) return;
        var values = source()?.Values ?? Array.Empty<SniffValue>();
        var selected = flow.SelectedItem as string ?? "All flows";
        // "All flows" first, then each distinct "flow / unit N" label in sorted order.
        var flows = new[] { "All flows" }.Concat(values.Select(v => v.Flow + " / unit " + v.Unit).Distinct().OrderBy(x => x)).ToArray();
        updating = true;
        // Items are replaced only when the list changed, and the previous choice is kept if it
        // still exists; otherwise the filter falls back to "All flows".
        try { if (!flow.Items.Cast<string>().SequenceEqual(flows)) { flow.Items.Clear(); flow.Items.AddRange(flows); flow.SelectedItem = flows.Contains(selected) ? selected : "All flows"; } }
        finally { updating = false; }
        // Re-read because the rebuild may have reset the selection.
        selected = flow.SelectedItem as string ?? "All flows";
        var text = search.Text.Trim();
        // The search is a case-insensitive substring match over the fields joined by spaces, so a
        // term can span neighbouring fields; empty text matches everything.
        var items = values.Where(v => selected == "All flows" || selected == v.Flow + " / unit " + v.Unit)
            .Where(v => text == "" || (v.Flow + " " + v.Unit + " " + v.Area + " " + v.Address + " " + v.Quality).Contains(text, StringComparison.OrdinalIgnoreCase))
            .OrderBy(v => v.Flow).ThenBy(v => v.Unit).ThenBy(v => v.Area).ThenBy(v => v.Address).ToArray();
        var keys = items.Select(v => v.Key).ToHashSet();
        grid.SuspendLayout();
        try
        {
            // Rows hidden by the filter or search are removed, so they come back later as new,
            // unselected rows. The keys are copied first because the loop removes entries from the
            // dictionary.
            foreach (var key in rows.Keys.Where(k => !keys.Contains(k)).ToArray()) { grid.Rows.Remove(rows[key]); rows.Remove(key); }
            foreach (var v in items)
            {
                // Picks the later timestamp, or whichever one exists. For client 10:00:02 and
                // server 10:00:01 it picks the client time; when the two are equal it picks the
                // server time.
                var newest = v.ClientUtc is { } c && v.ServerUtc is { } s && c > s ? v.ClientUtc : v.ServerUtc ?? v.ClientUtc;
                // Age is clamped at 0 so a timestamp ahead of the local clock shows 0.0, and it is
                // blank when neither time exists. The times show no date.
                object?[] cells = [v.Flow, v.Unit, v.Area, v.Address, v.Client?.ToString(CultureInfo.InvariantCulture) ?? "", v.ClientUtc?.ToString("HH:mm:ss.fff"), v.Server?.ToString(CultureInfo.InvariantCulture) ?? "", v.ServerUtc?.ToString("HH:mm:ss.fff"), newest is { } n ? Math.Max(0, (DateTime.UtcNow - n).TotalSeconds).ToString("F1") : "", v.Quality];
                // Existing rows only get the cells whose boxed values differ, which limits
                // redraws.
                if (!rows.TryGetValue(v.Key, out var row)) { row = grid.Rows[grid.Rows.Add(cells)]; row.Selected = false; rows.Add(v.Key, row); }
                else for (int i = 0; i < cells.Length; i++) if (!Equals(row.Cells[i].Value, cells[i])) row.Cells[i].Value = cells[i];
                // The Tag is refreshed every pass so plotting uses the newest value object.
                row.Tag = v;
            }
        }
        finally { grid.ResumeLayout(); }
    }

    private void Export()
    {
        using var dialog = new SaveFileDialog { Filter = "CSV files (*.csv)|*.csv", FileName = "ModbusTransactions.csv" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // With no decoder, only the header line is written; write errors are shown rather than
        // thrown.
        try { WriteCsv(dialog.FileName, source()?.Transactions ?? Array.Empty<SniffTransaction>()); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Export transactions", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    internal static void WriteCsv(string path, SniffTransaction[] rows)
    {
        // Every field is quoted and inner quotes are doubled, so ab"c becomes "ab""c"; null
        // becomes an empty quoted field.
        string Cell(object? o) => "\"" + (Convert.ToString(o, CultureInfo.InvariantCulture) ?? "").Replace("\"", "\"\"") + "\"";
        // Overwrites the file as UTF-8 without a byte order mark.
        using var io = new StreamWriter(path, false, new UTF8Encoding(false));
        io.WriteLine("Utc,Flow,Unit,Transaction,Function,Result,Detail");
        // The time uses the round-trip "O" format, so full precision and kind are kept.
        foreach (var r in rows) io.WriteLine(string.Join(",", new object?[] { r.Utc.ToString("O"), r.Flow, r.Unit, r.Transaction, r.Function, r.Result, r.Detail }.Select(Cell)));
    }
}
