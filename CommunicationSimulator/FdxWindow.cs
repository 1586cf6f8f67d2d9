/*
 * Shows and edits the saved FDX data groups in a grid and drives one FDX endpoint, acting as
 * either server or client depending on the constructor flag. While disconnected, grid edits are
 * validated and written straight back into the settings object that the configuration delegate
 * returns. While connected, those settings stay locked. A generation counter makes late results
 * from an abandoned connect attempt harmless. Endpoint events queue log text and received bytes
 * into concurrent collections, and a 100 ms UI timer moves them into the grid and the
 * StatusMessage callback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Common_DataTypes;
using CommunicationSimulator.Fdx;
using WeifenLuo.WinFormsUI.Docking;

namespace CommunicationSimulator
{
    public sealed class FdxWindow : DockContent
    {
        /// <summary>
        /// Chosen once at construction; it selects the title, the toolbar visibility and whether
        /// Start/Stop act locally or send commands.
        /// </summary>
        readonly bool server;
        /// <summary>
        /// Called on every use rather than cached, so a replaced settings instance is picked up;
        /// RefreshConfiguration compares against it by reference.
        /// </summary>
        readonly Func<FdxSettings> configuration;
        /// <summary>
        /// Invoked after every change to the settings so the owner can mark them unsaved.
        /// </summary>
        readonly Action dirty;
        readonly DataGridView groups = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            RowHeadersVisible = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false
        };
        /// <summary>
        /// Log lines waiting for the timer to pass them to StatusMessage; Append caps it at 500
        /// entries.
        /// </summary>
        readonly ConcurrentQueue<string> messages = new ConcurrentQueue<string>();
        /// <summary>
        /// Latest received HEX per group ID; a newer packet overwrites an older one before the
        /// timer reads it.
        /// </summary>
        readonly ConcurrentDictionary<int, string> received =
            new ConcurrentDictionary<int, string>();
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        readonly ToolStrip tools = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
        readonly ToolStripButton add;
        readonly ToolStripButton remove;
        readonly ToolStripButton import;
        readonly ToolStripButton request;
        readonly ToolStripButton write;
        readonly ToolStripButton subscribe;
        readonly ToolStripButton cancel;
        readonly ToolStripButton start;
        readonly ToolStripButton stop;
        /// <summary>
        /// Non-null only after OpenAsync has succeeded for the current generation.
        /// </summary>
        Fdx.Endpoint endpoint;
        /// <summary>
        /// The settings instance marked Locked while connecting or connected, so Disconnect can
        /// unlock the same object even if the configuration has since been replaced.
        /// </summary>
        FdxSettings lockedSettings;
        /// <summary>
        /// The instance the grid was last filled from; row indexes in the grid match indexes in its
        /// Groups list.
        /// </summary>
        FdxSettings displayedSettings;
        bool opening, refreshing;
        /// <summary>
        /// Bumped by each connect attempt and each Disconnect; a callback or await continuation
        /// whose captured token no longer matches does nothing.
        /// </summary>
        int generation;

        public Func<bool> SelectMode;
        public Action StateChanged;
        public Action<string> StatusMessage;
        /// <summary>
        /// True while opening as well, so a second connect cannot start and the grid stays locked
        /// during OpenAsync.
        /// </summary>
        public bool Connected => endpoint != null || opening;

        public FdxWindow(bool server, Func<FdxSettings> configuration, Action dirty)
        {
            Common.PikaIcons.Watch(this);
            this.server = server;
            this.configuration = configuration;
            this.dirty = dirty;
            Text = server ? "FDX Server" : "FDX Client";
            TabText = Text;
            HideOnClose = true;
            MinimumSize = new System.Drawing.Size(600, 320);
            Size = new System.Drawing.Size(980, 600);

            Toolbar("Help",
                "Open the FDX client and server help guide.", () =>
                {
                    Uri uri = new Uri(Path.Combine(AppContext.BaseDirectory,
                        "documentation", "help", "index.html"));
                    Process.Start(new ProcessStartInfo($"{uri.AbsoluteUri}#fdx")
                    {
                        UseShellExecute = true
                    });
                });
            // The returned buttons are kept so UpdateControls can enable or hide them by
            // connection state.
            add = Toolbar("Add group", "Add a saved FDX group while disconnected.", Add);
            remove = Toolbar("Remove group", "Remove the selected saved FDX group while disconnected.", Remove);
            import = Toolbar("Import XML", "Import group IDs, names and sizes from an FDX description XML while disconnected.", Import);
            tools.Items.Add(new ToolStripSeparator());
            request = Toolbar("Request", "Request the selected FDX data group from the server.",
                () => Send(Protocol.Group(CommandCode.DataRequest, SelectedId())));
            // Commit first ensures the grid's pending HEX edit has passed validation before the
            // cell value is parsed and sent.
            write = Toolbar("Write", "Send the selected group's HEX bytes to the remote FDX server.",
                () => { Commit(); Send(Protocol.Exchange(SelectedId(),
                    FdxSettings.ParseHex(Convert.ToString(groups.CurrentRow.Cells[2].Value)))); });
            subscribe = Toolbar("Cyclic", "Request cyclic updates for the selected group using the saved FDX cycle.",
                () => Send(Protocol.Cyclic(SelectedId(), configuration().CycleMilliseconds)));
            cancel = Toolbar("Cancel cyclic", "Cancel cyclic updates for the selected FDX group.",
                () => Send(Protocol.Group(CommandCode.FreeRunningCancel, SelectedId())));
            start = Toolbar("Start", "Start the simulated measurement locally or send an FDX Start command to the remote server.",
                () => { if (server) endpoint.SetRunning(true); else Send(Protocol.Make(CommandCode.Start, null)); });
            stop = Toolbar("Stop", "Stop the simulated measurement locally or send an FDX Stop command to the remote server.",
                () => { if (server) endpoint.SetRunning(false); else Send(Protocol.Make(CommandCode.Stop, null)); });
            Toolbar("Status", "Request remote FDX measurement status or show the local server state.", () => {
                // The server has no remote peer to ask, so it reports its own endpoint state; with
                // no endpoint this shows "Measurement stopped".
                if (server) Append(endpoint?.Running == true ? "Measurement running" : "Measurement stopped");
                else Send(Protocol.Make(CommandCode.StatusRequest, null));
            });

            groups.Columns.Add("Id", "Group ID");
            groups.Columns.Add("GroupName", "Name");
            groups.Columns.Add("Hex", "HEX bytes / saved initial value");
            groups.Columns.Add("Received", "Last received HEX (transient)");
            // Received bytes are display-only and are never written back into the settings.
            groups.Columns[3].ReadOnly = true;
            groups.CellValidating += ValidateCell;
            // Skipped during Reload, because clearing and refilling rows would otherwise write
            // half-built rows back into the settings.
            groups.CellEndEdit += (_, e) => { if (!refreshing) Guard(() => SaveRow(e.RowIndex)); };
            Controls.Add(groups);
            Controls.Add(tools);
            tools.Dock = DockStyle.Top;

            // The Windows Forms timer ticks on the UI thread, so it is where queued log text and
            // received bytes reach the controls.
            timer.Tick += (_, _) =>
            {
                RefreshConfiguration();
                FlushOutput();
                // Iterating a snapshot and removing each key means a value that arrives during the
                // loop is kept for the next tick; rows are matched by the ID in column 0, not by
                // index.
                foreach (var item in received.ToArray())
                    if (received.TryRemove(item.Key, out string hex))
                        foreach (DataGridViewRow row in groups.Rows)
                            if (Convert.ToInt32(row.Cells[0].Value) == item.Key)
                                row.Cells[3].Value = hex;
            };
            timer.Start();
            // Refills the grid from the current settings whenever the hidden window is shown again
            // while disconnected.
            VisibleChanged += (_, _) => { if (Visible && !Connected) Reload(); };
            FormClosing += (_, _) => Disconnect();
            Disposed += (_, _) => { Disconnect(); timer.Dispose(); };
            Reload();
            UpdateControls();
        }

        ToolStripButton Toolbar(string text, string tip, Action action)
        {
            ToolStripButton button = new ToolStripButton(text) { ToolTipText = tip };
            // Every toolbar action runs through Guard, so an exception becomes a logged message
            // and a dialog instead of an unhandled error.
            button.Click += (_, _) => Guard(action);
            tools.Items.Add(button);
            return button;
        }

        void Add()
        {
            Commit();
            // Picks the lowest free ID starting at 1; with IDs {1, 2, 4} saved, the new group gets
            // 3. If all of 1 to 65535 are taken, First throws and Guard reports it.
            int id = Enumerable.Range(1, 65535).First(n => !configuration().Groups.Any(g => g.Id == n));
            configuration().Groups.Add(new FdxGroup { Id = id, Name = "Group " + id });
            dirty();
            Reload();
        }

        void Remove()
        {
            Commit();
            // The grid row index doubles as the Groups index because Reload adds one row per group
            // in list order.
            int index = groups.CurrentCell?.RowIndex ?? -1;
            if (index >= 0)
            {
                configuration().Groups.RemoveAt(index);
                dirty();
                Reload();
            }
        }

        void Guard(Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                Append(ex.Message);
                MessageBox.Show(this, ex.Message, "FDX", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        void FlushOutput(int maximum = 100)
        {
            // With the default of 100 per 100 ms tick, at most about 1000 lines a second are
            // forwarded; Disconnect passes 500 to drain the queue.
            for (int i = 0; i < maximum && messages.TryDequeue(out string item); i++)
                StatusMessage?.Invoke(item);
        }

        void Append(string text)
        {
            // Once 500 lines are waiting, further messages are dropped rather than queued until
            // the timer drains some.
            if (messages.Count < 500)
                messages.Enqueue(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text);
        }

        /// <summary>
        /// A missing selection yields a null string, which triggers the thrown message; non-numeric
        /// text makes int.Parse throw instead.
        /// </summary>
        int SelectedId() => int.Parse(Convert.ToString(groups.CurrentRow?.Cells[0].Value) ??
            throw new InvalidOperationException("Select an FDX group."));

        /// <summary>
        /// This method is async void, so every failure must be caught here. A cancellation is
        /// silent, while a timeout or another error is only logged.
        /// </summary>
        async void Send(Fdx.Command command)
        {
            if (endpoint == null) { Append("Connect first."); return; }
            try { await endpoint.RequestAsync(command); }
            catch (OperationCanceledException) { }
            catch (TimeoutException) { Append("FDX response timeout; remote endpoint has not responded."); }
            catch (Exception ex) { Append(ex.Message); }
        }

        void Reload()
        {
            try
            {
                refreshing = true;
                displayedSettings = configuration();
                // The refreshing flag set just above suppresses ValidateCell and SaveRow while
                // rows are removed and re-added.
                groups.Rows.Clear();
                foreach (FdxGroup group in displayedSettings.Groups)
                    groups.Rows.Add(group.Id, group.Name, group.InitialHex, "");
                // Old received values may belong to groups that no longer exist, so they are
                // discarded with the rows.
                received.Clear();
            }
            finally { refreshing = false; }
        }

        /// <summary>Updates an unopened window if its settings instance was replaced.</summary>
        public void RefreshConfiguration()
        {
            // Reloads only when disconnected and the delegate now returns a different instance; a
            // connected window keeps showing its locked settings.
            if (!IsDisposed && !Disposing && !Connected &&
                !ReferenceEquals(displayedSettings, configuration()))
                Reload();
        }

        void Commit()
        {
            // Validate forces pending cell validation; if ValidateCell cancels, this throws so the
            // calling action stops before using grid values.
            if (!Validate() || !groups.EndEdit()) throw new ArgumentException("Correct the invalid FDX group cell first.");
        }

        void ValidateCell(object sender, DataGridViewCellValidatingEventArgs e)
        {
            // Header cells and programmatic refills are not validated.
            if (refreshing || e.RowIndex < 0) return;
            try
            {
                string value = Convert.ToString(e.FormattedValue);
                if (e.ColumnIndex == 0)
                {
                    // Uniqueness is checked against the saved groups at every index except the
                    // edited row, so re-entering a row's own ID is accepted.
                    if (!int.TryParse(value, out int id) || id < 0 || id > 65535 ||
                        configuration().Groups.Where((_, i) => i != e.RowIndex).Any(g => g.Id == id))
                        throw new ArgumentException("Group ID must be unique and between 0 and 65535.");
                }
                if (e.ColumnIndex == 1 && value.Length > 200)
                    throw new ArgumentException("Group name is limited to 200 characters.");
                if (e.ColumnIndex == 2)
                {
                    byte[] bytes = FdxSettings.ParseHex(value);
                    if (bytes.Length == 0) throw new ArgumentException("Specify 1–1400 bytes.");
                    // While connected, the byte count must equal what the endpoint already holds
                    // for the group, so only contents can change.
                    if (Connected && bytes.Length != endpoint.ReadGroup(SelectedId()).Length)
                        throw new ArgumentException("Disconnect before changing group size.");
                }
                groups.Rows[e.RowIndex].ErrorText = "";
            }
            catch (Exception ex) { e.Cancel = true; groups.Rows[e.RowIndex].ErrorText = ex.Message; }
        }

        void SaveRow(int row)
        {
            // If the settings object was replaced since the grid was filled, row indexes may not
            // match, so the grid reloads instead of saving.
            if (!ReferenceEquals(displayedSettings, configuration()))
            {
                RefreshConfiguration();
                return;
            }
            if (row < 0 || row >= configuration().Groups.Count) return;
            DataGridViewRow grid = groups.Rows[row];
            FdxGroup group = configuration().Groups[row];
            byte[] bytes = FdxSettings.ParseHex(Convert.ToString(grid.Cells[2].Value));
            group.Id = int.Parse(Convert.ToString(grid.Cells[0].Value));
            group.Name = Convert.ToString(grid.Cells[1].Value);
            // Storing the parsed bytes re-encoded as hex turns whatever format the user typed into
            // one uniform hex string.
            group.InitialHex = Convert.ToHexString(bytes);
            // A running server gets the new value immediately; a client only saves it locally
            // until Write is used.
            if (server && endpoint != null) endpoint.SetGroup(group.Id, bytes);
            dirty();
        }

        public async Task ConnectAsync()
        {
            // SelectMode can veto the connection by returning false; a null SelectMode allows it.
            if (Connected || SelectMode?.Invoke() == false) return;
            Fdx.Endpoint candidate = null;
            // Captured by the event handlers and the continuation below to detect whether
            // Disconnect or a newer connect ran meanwhile.
            int token = ++generation;
            try
            {
                RefreshConfiguration();
                Commit();
                FdxSettings settings = configuration();
                settings.Validate();
                // Locking happens before OpenAsync, so edits to the saved groups are blocked for
                // the whole attempt.
                lockedSettings = settings;
                settings.Locked = true;
                opening = true;
                UpdateControls();
                StateChanged?.Invoke();
                candidate = new Fdx.Endpoint(server, settings);
                candidate.Activity += Append;
                candidate.DataReceived += (id, bytes) =>
                {
                    // Drops data after disposal, from a superseded connection, or longer than 1400
                    // bytes.
                    if (IsDisposed || generation != token || bytes.Length > 1400) return;
                    FdxSettings expected = lockedSettings;
                    // Only IDs present in the locked settings are stored; other IDs would have no
                    // grid row.
                    if (expected?.Groups.Any(g => g.Id == id) == true)
                        received[id] = Convert.ToHexString(bytes);
                };
                candidate.StatusReceived += (running, ns) => Append($"Remote measurement {(running ? "running" : "not running")}; timestamp {ns} ns");
                await candidate.OpenAsync();
                // Disconnect during OpenAsync bumps generation, so the freshly opened endpoint is
                // disposed instead of installed.
                if (generation != token || IsDisposed)
                {
                    candidate.Dispose();
                    return;
                }
                endpoint = candidate;
                Append(server ? "Listening — measurement stopped" :
                    "UDP open — use Status to verify remote endpoint");
                // UDP opens without contacting the peer, so a status request is sent at once to
                // test the remote end.
                if (!server) Send(Protocol.Make(CommandCode.StatusRequest, null));
            }
            catch (Exception ex)
            {
                candidate?.Dispose();
                // A failure from a superseded attempt is not logged and does not touch the newer
                // state.
                if (generation == token)
                {
                    endpoint = null;
                    Append(ex.Message);
                }
            }
            finally
            {
                if (generation == token)
                {
                    opening = false;
                    // Unlocks only when this attempt failed; a successful connection keeps the
                    // settings locked until Disconnect.
                    if (endpoint == null && lockedSettings != null) lockedSettings.Locked = false;
                    UpdateControls();
                    StateChanged?.Invoke();
                }
            }
        }

        public void Disconnect()
        {
            bool wasConnected = Connected;
            // Invalidates any connect still awaiting OpenAsync, along with its event handlers.
            generation++;
            endpoint?.Dispose();
            endpoint = null;
            opening = false;
            received.Clear();
            if (lockedSettings != null) lockedSettings.Locked = false;
            lockedSettings = null;
            // Disconnect also runs from FormClosing and Disposed, when the controls and the owner
            // callbacks must not be touched.
            if (!IsDisposed && !Disposing)
            {
                if (wasConnected) Append("Disconnected.");
                FlushOutput(500);
                UpdateControls();
                StateChanged?.Invoke();
            }
        }

        void UpdateControls()
        {
            if (IsDisposed || Disposing || groups.Columns.Count < 2) return;
            bool disconnected = !Connected;
            add.Enabled = remove.Enabled = import.Enabled = disconnected;
            // Group IDs and names are frozen while opening or connected; HEX stays editable after
            // opening so values can change at the same size.
            groups.Columns[1].ReadOnly = groups.Columns[0].ReadOnly = Connected;
            groups.Columns[2].ReadOnly = opening;
            // Request, Write, Cyclic and Cancel cyclic ask a remote server for data, so they are
            // hidden in server mode.
            request.Visible = write.Visible = subscribe.Visible = cancel.Visible = !server;
            start.Enabled = stop.Enabled = write.Enabled = subscribe.Enabled = cancel.Enabled =
                request.Enabled = endpoint != null;
        }

        void Import()
        {
            using OpenFileDialog dialog = new OpenFileDialog { Filter = "FDX description XML|*.xml|All files|*.*" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The whole group list is replaced, not merged, and only after ImportDescription has
            // validated it.
            configuration().Groups = ImportDescription(dialog.FileName);
            dirty();
            Reload();
        }

        public static List<FdxGroup> ImportDescription(string path)
        {
            // DTDs are refused, external resolution is off and the document size is capped before
            // anything is parsed.
            var settings = new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 2_000_000
            };
            using var reader = System.Xml.XmlReader.Create(path, settings);
            System.Xml.Linq.XDocument document = System.Xml.Linq.XDocument.Load(reader);
            if (document.Root?.Name.LocalName != "canoefdxdescription")
                throw new InvalidDataException("Expected canoefdxdescription XML.");
            // Only direct datagroup children of the root are read, up to the first 257 of them.
            var list = document.Root.Elements("datagroup").Take(257).Select(e =>
            {
                // A missing size becomes 0 and fails the range check, so each group must declare
                // 1–1400 bytes.
                int size = (int?)e.Attribute("size") ?? 0;
                if (size is < 1 or > 1400) throw new InvalidDataException("Imported group sizes must be 1–1400 bytes.");
                return new FdxGroup
                {
                    Id = (int?)e.Attribute("groupID") ?? -1,
                    Name = (string)e.Element("identifier") ?? "Group",
                    InitialHex = new string('0', size * 2)
                };
            }).ToList();
            // The rest of the list, including an ID defaulted to -1, is checked by
            // FdxSettings.Validate, so an invalid import throws before it is returned.
            new FdxSettings { Groups = list }.Validate();
            return list;
        }

        /// <summary>
        /// Separate strings for client and server let the docking layout restore each window type
        /// on its own.
        /// </summary>
        protected override string GetPersistString() => GetType().FullName + (server ? ".Server" : ".Client");
    }
}
