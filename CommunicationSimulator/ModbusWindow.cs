using Common;
using Common_DataTypes;
using CommunicationSimulator.Modbus;
using System.Collections.Concurrent;
using WeifenLuo.WinFormsUI.Docking;

namespace CommunicationSimulator;

/// <summary>Modbus client or server docker driving a <see cref="Session"/>: the client sends one request (or polls a read), the server serves its data table.</summary>
public sealed class ModbusWindow : DockContent
{
    private static readonly string[] functions = ["01 Read coils", "02 Read discrete inputs", "03 Read holding registers", "04 Read input registers", "05 Write single coil", "06 Write single register", "0F Write multiple coils", "10 Write multiple registers", "16 Mask write register", "17 Read/write registers"];
    private readonly bool server;
    private readonly Func<ModbusSettings> configuration;
    private readonly ConcurrentQueue<string> messages = new();
    private readonly DataGridView table = new() { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 100 };
    private readonly ToolStripComboBox function = new() { DropDownStyle = ComboBoxStyle.DropDownList, AutoSize = false, Width = 190 };
    private readonly ToolStripTextBox address = new() { Text = "0", Width = 50, TextBox = { MinimumSize = new Size(50, 0) }, ToolTipText = "Zero-based start address (read address for 17)." };
    private readonly ToolStripTextBox quantity = new() { Text = "10", Width = 50, TextBox = { MinimumSize = new Size(50, 0) }, ToolTipText = "Number of values to read or show." };
    private readonly ToolStripTextBox values = new() { Width = 120, TextBox = { MinimumSize = new Size(120, 0) }, ToolTipText = "Write values, comma separated (coils 0 or 1; 16: AND mask, OR mask)." };
    private readonly ToolStripTextBox writeAddress = new() { Text = "0", Width = 50, TextBox = { MinimumSize = new Size(50, 0) }, ToolTipText = "Write address for function 17." };
    private readonly ToolStripButton poll = new("Poll") { CheckOnClick = true, ToolTipText = "Repeat the read at the poll interval of the Modbus settings." };
    private readonly ToolStripLabel reply = new();
    private Session? session;
    private DataStore? store;
    private ModbusSettings? locked;
    private bool busy, changed;
    private DateTime nextPoll;
    public bool Connected => session != null;
    public Func<bool>? SelectMode;
    public Action? StateChanged;
    public Action<string>? StatusMessage;

    public ModbusWindow(bool server, Func<ModbusSettings> configuration)
    {
        PikaIcons.Watch(this);
        this.server = server;
        this.configuration = configuration;
        Text = server ? "Modbus Server" : "Modbus Client";
        TabText = Text;
        HideOnClose = true;
        MinimumSize = new Size(600, 300);
        Size = new Size(950, 500);
        var tools = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Top };
        function.Items.AddRange(server ? Enum.GetNames(typeof(ModbusArea)) : functions);
        function.SelectedIndex = 2;
        var send = new ToolStripButton(server ? "Show" : "Send") { ToolTipText = server ? "Show the selected area of the served table." : "Send the request and show the reply or the exception code." };
        send.Click += async (_, _) => { if (server) Guard(ShowTable); else await Send(); };
        tools.Items.AddRange(new ToolStripItem[] { function, new ToolStripLabel("Address"), address, new ToolStripLabel("Count"), quantity, send });
        if (!server) tools.Items.AddRange(new ToolStripItem[] { new ToolStripLabel("Values"), values, new ToolStripLabel("Write address"), writeAddress, poll });
        tools.Items.Add(reply);
        table.Columns.Add("Address", "Address");
        table.Columns.Add("Value", "Value");
        table.Columns[0].ReadOnly = true;
        table.Columns[1].ReadOnly = !server;
        table.CellEndEdit += (_, e) => Guard(() => store?.Set((ModbusArea)function.SelectedIndex, Convert.ToInt32(table.Rows[e.RowIndex].Cells[0].Value), ushort.Parse(Convert.ToString(table.Rows[e.RowIndex].Cells[1].Value))));
        Controls.Add(table);
        Controls.Add(tools);
        timer.Tick += async (_, _) =>
        {
            for (int i = 0; i < 100 && messages.TryDequeue(out var text); i++) StatusMessage?.Invoke(text);
            if (server && changed && !table.IsCurrentCellInEditMode) { changed = false; Guard(ShowTable); }
            if (!server && poll.Checked && Connected && !busy && DateTime.UtcNow >= nextPoll && function.SelectedIndex < 4)
            { nextPoll = DateTime.UtcNow.AddMilliseconds(locked!.PollMilliseconds); await Send(); }
        };
        timer.Start();
        FormClosing += (_, _) => Disconnect();
        Disposed += (_, _) => { Disconnect(); timer.Dispose(); };
    }

    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception ex) { reply.Text = ex.Message; Append(ex.Message); }
    }

    private void Append(string text)
    {
        if (messages.Count < 500) messages.Enqueue(DateTime.Now.ToString("HH:mm:ss.fff") + " Modbus: " + text);
    }

    public async Task ConnectAsync()
    {
        if (Connected || SelectMode?.Invoke() == false) return;
        var settings = configuration();
        try
        {
            if (store != null && server) store.Resize(settings.TableSize);
            var candidate = new Session(settings, server, store) { Log = Append, Changed = () => changed = true };
            await Task.Run(candidate.Start);
            session = candidate;
            store = candidate.Store;
            locked = settings;
            locked.Locked = true;
            reply.Text = server ? "Listening" : "Connected";
            if (server) ShowTable();
        }
        catch (Exception ex) { reply.Text = ex.Message; Append(ex.Message); }
        StateChanged?.Invoke();
    }

    public void Disconnect()
    {
        var active = session;
        session = null;
        poll.Checked = false;
        try { active?.Dispose(); }
        catch (Exception ex) { Append(ex.Message); }
        if (locked != null) locked.Locked = false;
        locked = null;
        if (IsDisposed || Disposing || active == null) return;
        reply.Text = "Disconnected";
        Append("Disconnected.");
        StateChanged?.Invoke();
    }

    private void ShowTable()
    {
        if (store == null) return;
        int start = int.Parse(address.Text), count = Math.Min(int.Parse(quantity.Text), 1000);
        Fill(start, store.Snapshot((ModbusArea)function.SelectedIndex, start, Math.Min(count, store.Size - start)));
    }

    private void Fill(int start, ushort[] data)
    {
        table.Rows.Clear();
        for (int i = 0; i < data.Length; i++) table.Rows.Add(start + i, data[i]);
    }

    private async Task Send()
    {
        try
        {
            byte code = Convert.ToByte(functions[function.SelectedIndex].Substring(0, 2), 16);
            ushort[] written = values.Text.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries).Select(ushort.Parse).ToArray();
            await Send(code, int.Parse(address.Text), int.Parse(quantity.Text), written, int.Parse(writeAddress.Text));
        }
        catch (Exception ex) when (ex is FormatException or OverflowException) { reply.Text = ex.Message; }
    }

    /// <summary>Sends one request and shows the reply (read values in the table) or the exception code; returns the shown text.</summary>
    internal async Task<string> Send(byte code, int start, int count, ushort[]? written = null, int writeStart = 0)
    {
        var active = session;
        if (active == null) return reply.Text = "Connect first.";
        busy = true;
        try
        {
            var pdu = Protocol.Request(code, start, count, written, writeStart);
            var result = await Task.Run(() => active.Exchange(pdu));
            if (result.Length > 0) Fill(start, result);
            reply.Text = result.Length > 0 ? "Reply: " + string.Join(", ", result.Take(16)) + (result.Length > 16 ? " …" : "") : "Write acknowledged";
        }
        catch (ModbusException ex) { reply.Text = $"Exception 0x{ex.Code:X2}"; }
        catch (Exception ex) when (ex is IOException or TimeoutException or ArgumentException or InvalidOperationException or OperationCanceledException)
        {
            if (!active.Running) Disconnect();
            reply.Text = ex.Message;
        }
        finally { busy = false; }
        Append(reply.Text);
        return reply.Text;
    }

    protected override string GetPersistString() => GetType().FullName + (server ? ".Server" : ".Client");
}
