/*
 * A dockable WinForms panel that runs one PROFINET discovery endpoint, as client or server, and
 * lists the device identities it reports in a grid. Connect builds a candidate endpoint, routes
 * its callbacks into a concurrent action queue, opens it, and only then makes it the active
 * endpoint and locks a settings snapshot. A 100 ms forms timer drains that queue on the UI thread.
 * Each queued action first checks that its endpoint is still the active one, so late callbacks are
 * dropped. Disconnect clears the endpoint before disposing it, then unlocks the settings and
 * empties the queue.
 */
using Common;
using Common_DataTypes;
using CommunicationSimulator.Profinet;
using System.Collections.Concurrent;
using System.Diagnostics;
using WeifenLuo.WinFormsUI.Docking;

namespace CommunicationSimulator;

/// <summary>Limited PROFINET beta client/server docker using the common Address/Select/Communicate/Disconnect flow.</summary>
public sealed class ProfinetWindow : DockContent
{
    private readonly bool server;
    private readonly Func<ProfinetSettings> configuration;
    /// <summary>
    /// Holds UI work raised by endpoint callbacks. Queue caps it at 500 entries and silently drops
    /// anything beyond that.
    /// </summary>
    private readonly ConcurrentQueue<Action> pending = new();
    private readonly DataGridView table = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 100 };
    private readonly ToolStripButton discover;
    private DiscoveryEndpoint? endpoint;
    /// <summary>
    /// The settings object marked Locked while connected, so Disconnect can unlock the same
    /// instance.
    /// </summary>
    private ProfinetSettings? locked;
    public bool Connected => endpoint != null;
    public Func<bool>? SelectMode;
    public Action? StateChanged;
    public Action<string>? StatusMessage;

    public ProfinetWindow(bool server, Func<ProfinetSettings> configuration)
    {
        PikaIcons.Watch(this);
        this.server = server;
        this.configuration = configuration;
        Text = server ? "PROFINET Server (Beta)" : "PROFINET Client (Beta)";
        TabText = Text;
        HideOnClose = true;
        MinimumSize = new Size(600, 300);
        Size = new Size(950, 500);
        var tools = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Top };
        ToolStripButton button(string text, string tip, Action action)
        {
            var item = new ToolStripButton(text) { ToolTipText = tip };
            item.Click += (_, _) => Guard(action);
            tools.Items.Add(item);
            return item;
        }
        button("Help", "Open the PROFINET beta discovery guide and local test instructions.", () => Process.Start(new ProcessStartInfo(new Uri(Path.Combine(AppContext.BaseDirectory, "documentation/help/index.html")).AbsoluteUri + "#profinet") { UseShellExecute = true }));
        button("List adapters", "Print available PROFINET capture adapter names to the main Communications Output.", () => { foreach (var text in DiscoveryEndpoint.Adapters()) StatusMessage?.Invoke(text); });
        discover = button("Discover", "Send one PROFINET DCP Identify request and collect identities for three seconds. Discovery does not establish cyclic IO.", () => { table.Rows.Clear(); endpoint?.Discover(); });
        discover.Visible = !server;
        discover.Enabled = false;
        button("Clear results", "Clear the transient PROFINET identity table without disconnecting.", () => table.Rows.Clear());
        table.Columns.Add("Mac", "MAC / transport");
        table.Columns.Add("Station", "Station name");
        table.Columns.Add("Vendor", "Vendor ID");
        table.Columns.Add("Device", "Device ID");
        Controls.Add(table);
        Controls.Add(tools);
        // Runs at most 100 actions per tick, so a full queue of 500 drains over five ticks (about
        // half a second) rather than stalling one tick.
        timer.Tick += (_, _) => { for (int i = 0; i < 100 && pending.TryDequeue(out var action); i++) action(); };
        timer.Start();
        FormClosing += (_, _) => Disconnect();
        Disposed += (_, _) => { Disconnect(); timer.Dispose(); };
    }

    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception ex) { StatusMessage?.Invoke(ex.Message); }
    }

    private void Queue(Action action)
    {
        if (pending.Count < 500) pending.Enqueue(action);
    }

    public void Connect()
    {
        // A null SelectMode lets the connection go ahead; only an explicit false cancels it.
        if (Connected || SelectMode?.Invoke() == false) return;
        Guard(() =>
        {
            var candidate = new DiscoveryEndpoint(server, configuration());
            // The identity check drops messages from an endpoint that has since been disconnected
            // or replaced.
            candidate.Activity = text => Queue(() => { if (ReferenceEquals(endpoint, candidate)) StatusMessage?.Invoke(text); });
            candidate.Discovered = (mac, identity) => Queue(() =>
            {
                if (!ReferenceEquals(endpoint, candidate)) return;
                // Rows are keyed by the MAC text in column 0. A repeat discovery updates that row
                // in place and returns before the status message.
                foreach (DataGridViewRow row in table.Rows)
                {
                    if ((string?)row.Cells[0].Value == mac)
                    {
                        row.SetValues(mac, identity.StationName, identity.VendorId, identity.DeviceId);
                        return;
                    }
                }
                // Once the table holds 256 rows, new identities are only reported in the status
                // output, not added to the grid.
                if (table.Rows.Count < 256) table.Rows.Add(mac, identity.StationName, identity.VendorId, identity.DeviceId);
                StatusMessage?.Invoke($"Discovered {identity.StationName} ({mac})");
            });
            try { candidate.Open(); }
            catch { candidate.Dispose(); throw; }
            endpoint = candidate;
            locked = configuration();
            locked.Locked = true;
            discover.Enabled = !server;
            table.Rows.Clear();
            // In server mode the table shows the server's own configured identity as its only row.
            if (server) table.Rows.Add(locked.Transport.ToString(), locked.StationName, locked.VendorId, locked.DeviceId);
            StateChanged?.Invoke();
        });
    }

    public void Disconnect()
    {
        var active = endpoint;
        // Clearing endpoint before Dispose makes any callbacks queued during disposal fail their
        // identity check.
        endpoint = null;
        try { active?.Dispose(); }
        catch (Exception ex) { StatusMessage?.Invoke(ex.Message); }
        if (locked != null) locked.Locked = false;
        locked = null;
        while (pending.TryDequeue(out _)) { }
        // When reached from the Disposed handler, the controls are no longer touched; only the
        // endpoint, settings and queue cleanup above still run.
        if (IsDisposed || Disposing) return;
        discover.Enabled = false;
        if (active != null) StatusMessage?.Invoke("Discovery stopped.");
        StateChanged?.Invoke();
    }

    /// <summary>
    /// A distinct persist string lets a saved dock layout restore the client and server panels
    /// separately.
    /// </summary>
    protected override string GetPersistString() => GetType().FullName + (server ? ".Server" : ".Client");
}
