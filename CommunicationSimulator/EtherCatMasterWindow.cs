using EtherCatCommunication;
using WeifenLuo.WinFormsUI.Docking;

namespace CommunicationSimulator;

/// <summary>EtherCAT master workspace: adapter, connect, slaves, cyclic I/O and channel read and write.</summary>
internal sealed class EtherCatMasterWindow : DockContent
{
    #region Fields
    // The program never states the EtherCAT master agreement for the user.
    const bool MasterAgreementObtained = false;
    readonly EtherCatMaster master = new();
    readonly string adapter;
    readonly Action<string> saveAdapter;
    readonly Func<EsiCatalog> esi;
    readonly int cycleMilliseconds;
    readonly Action<IEnumerable<EtherCatMasterChannel>, EtherCatMasterSnapshot> sample;
    readonly ToolStripComboBox adapters = new() { DropDownStyle = ComboBoxStyle.DropDownList, AutoSize = false, Width = 320, ToolTipText = "Dedicated EtherCAT network adapter" };
    readonly ToolStripTextBox value = new() { ToolTipText = "Raw output value for the selected output channel" };
    readonly DataGridView slaves = Grid(), channels = Grid();
    readonly Label status = new() { Dock = DockStyle.Top, AutoSize = false, Height = 40 };
    readonly System.Windows.Forms.Timer poll = new() { Interval = 100 };

    internal Action<string> StatusMessage;
    internal Func<string> ConfiguredAdapter;
    internal Func<int> ConfiguredCycleMilliseconds;
    internal event Action<bool> WorkspaceBusyChanged;
    internal bool OwnsLine => master.IsConnected;
    #endregion

    internal EtherCatMasterWindow(string adapter, Action<string> saveAdapter, Func<EsiCatalog> esi, int cycleMilliseconds, Action<IEnumerable<EtherCatMasterChannel>, EtherCatMasterSnapshot> sample)
    {
        Common.PikaIcons.Watch(this);
        this.adapter = adapter; this.saveAdapter = saveAdapter; this.esi = esi; this.cycleMilliseconds = cycleMilliseconds; this.sample = sample;
        Text = TabText = "EtherCAT Master";
        var refresh = new ToolStripButton("Adapters", null, (_, _) => LoadAdapters());
        var connect = new ToolStripButton("Connect", null, (_, _) => ConnectLine());
        var start = new ToolStripButton("Start", null, (_, _) => Run(() => { master.StartIo(ConfiguredCycleMilliseconds?.Invoke() ?? this.cycleMilliseconds); poll.Start(); }));
        var stop = new ToolStripButton("Stop", null, (_, _) => Run(() => { poll.Stop(); master.StopIo(); Report(master.ReadIo().Status); }));
        var write = new ToolStripButton("Write", null, (_, _) => Run(() => master.WriteChannel((channels.CurrentRow?.Tag as EtherCatMasterChannel ?? throw new InvalidOperationException("Select an output channel.")).Id, value.Text)));
        var disconnect = new ToolStripButton("Disconnect", null, (_, _) => Run(() => { poll.Stop(); master.Disconnect(); WorkspaceBusyChanged?.Invoke(false); Report("Disconnected."); }));
        var tools = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
        tools.Items.AddRange(new ToolStripItem[] { adapters, refresh, connect, start, stop, new ToolStripSeparator(), value, write, new ToolStripSeparator(), disconnect });
        adapters.SelectedIndexChanged += (_, _) => { if (adapters.SelectedItem is EtherCatMasterAdapter a && a.Identifier != ConfiguredAdapter?.Invoke()) this.saveAdapter(a.Identifier); };
        foreach (var c in new[] { "Position", "Name", "Vendor", "Product", "Revision", "Address", "State", "AL status" }) slaves.Columns.Add(c, c);
        foreach (var c in new[] { "Channel", "Direction", "Bits", "Value", "Mapping" }) channels.Columns.Add(c, c);
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        split.Panel1.Controls.Add(slaves); split.Panel2.Controls.Add(channels);
        Controls.Add(split); Controls.Add(status); Controls.Add(tools);
        poll.Tick += (_, _) => Run(() =>
        {
            var snapshot = master.ReadIo();
            sample(master.Channels, snapshot);
            foreach (DataGridViewRow row in channels.Rows)
                row.Cells[3].Value = snapshot.Valid ? ((EtherCatMasterChannel)row.Tag).Format(snapshot.Image) : "";
            status.Text = snapshot.Status + " | cycles " + snapshot.Cycles + " | WKC " + snapshot.WorkingCounter + "/" + snapshot.ExpectedWorkingCounter;
        }, () => poll.Stop());
        LoadAdapters();
    }

    #region Line
    /// <summary>Connects the configured adapter, lists the slaves and maps the process image.</summary>
    internal void ConnectLine()
    {
        var id = (adapters.SelectedItem as EtherCatMasterAdapter)?.Identifier ?? ConfiguredAdapter?.Invoke() ?? adapter;
        // Before the master takes the adapter: the preflight's binding warning, or why it could not read the bindings.
        string check;
        try { check = EtherCatNicPreflight.ReadWarning(id ?? "") is string warning ? "Adapter check: " + warning : null; }
        catch (Exception error) { check = "Adapter check failed: " + error.Message; }
        if (check != null) Report(check);
        ConnectLine(id);
        if (check != null && !OwnsLine) status.Text = check + Environment.NewLine + status.Text;
    }

    void ConnectLine(string id) => Run(() =>
    {
        var found = master.Connect(id, MasterAgreementObtained);
        WorkspaceBusyChanged?.Invoke(true);
        slaves.Rows.Clear();
        foreach (var s in found)
            slaves.Rows.Add(s.Position, s.Name, $"0x{s.VendorId:X8}", $"0x{s.ProductCode:X8}", $"0x{s.Revision:X8}", $"0x{s.ConfiguredAddress:X4}", $"0x{s.State:X2}", $"0x{s.AlStatusCode:X4}");
        channels.Rows.Clear();
        foreach (var c in master.PrepareIo(esi()))
            channels.Rows[channels.Rows.Add(c.DisplayName, c.IsOutput ? "Output" : "Input", c.BitLength, "", c.MappingEvidence)].Tag = c;
        Report("Connected: " + found.Count + " slaves, " + master.Channels.Count + " channels.");
    });

    void LoadAdapters() => Run(() =>
    {
        adapters.Items.Clear();
        adapters.ComboBox.DisplayMember = nameof(EtherCatMasterAdapter.DisplayName);
        foreach (var a in EtherCatMaster.GetAdapters()) adapters.Items.Add(a);
        adapters.SelectedItem = adapters.Items.Cast<EtherCatMasterAdapter>().FirstOrDefault(a => a.Identifier == (ConfiguredAdapter?.Invoke() ?? adapter));
    });

    /// <summary>Runs a master operation; a failure (no agreement, no native backend, bus fault) is shown as its text.</summary>
    void Run(Action action, Action failed = null)
    {
        try { action(); }
        catch (Exception error) { failed?.Invoke(); Report(error.Message); }
    }

    void Report(string text)
    {
        status.Text = text;
        StatusMessage?.Invoke(text);
    }
    #endregion

    static DataGridView Grid() => new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };

    protected override void Dispose(bool disposing)
    {
        if (disposing) { poll.Dispose(); master.Dispose(); }
        base.Dispose(disposing);
    }
}
