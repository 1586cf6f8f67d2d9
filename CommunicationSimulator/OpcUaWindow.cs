using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Common_DataTypes;
using CommunicationSimulator.OpcUa;
using WeifenLuo.WinFormsUI.Docking;

namespace CommunicationSimulator
{
    /// <summary>OPC UA client (browse, read, write, call, watched subscriptions) or server (typed Simulator variables, script methods) docker.</summary>
    public sealed class OpcUaWindow : DockContent
    {
        readonly bool server;
        readonly Func<OpcUaSettings> configuration;
        readonly Action dirty;
        readonly DataGridView grid = new Common_UI.BoundDataGridView { Dock = DockStyle.Fill, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, RowHeadersVisible = false };
        readonly TreeView tree = new TreeView { Dock = DockStyle.Left, Width = 320, HideSelection = false };
        readonly ToolStrip tools = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Top };
        readonly ConcurrentQueue<Action> pending = new ConcurrentQueue<Action>();
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
        readonly ToolStripButton connect, disconnect, certificates;
        readonly ToolStripButton[] online;
        UaServer uaServer;
        UaClient uaClient;
        OpcUaSettings lockedSettings;
        bool opening;
        int generation;

        // Set by ChromeForm.ShowOpcUa from the main window's ModuleCatalog() (the applied script's methods).
        public Action<OpcUaMethodDefinition> ValidateScriptMethod;
        public Func<OpcUaMethodDefinition, object[], object[]> InvokeScriptMethod;
        public Func<bool> SelectMode;
        public Action<string> StatusMessage;
        public Action StateChanged;
        public bool Connected => uaServer != null || uaClient != null || opening;

        public OpcUaWindow(bool server, Func<OpcUaSettings> configuration, Action dirty)
        {
            this.server = server;
            this.configuration = configuration;
            this.dirty = dirty;
            Text = server ? "OPC UA Server" : "OPC UA Client";
            TabText = Text;
            Icon = OpcUaIcons.Create(server);
            HideOnClose = true;
            MinimumSize = new Size(600, 320);
            Size = new Size(980, 600);

            connect = Toolbar(server ? "Listen" : "Connect", server ? "Start the OPC UA server with the saved variables and script methods." : "Connect to the saved endpoint and subscribe the watched nodes.", () => _ = ConnectAsync());
            disconnect = Toolbar("Disconnect", "Close the OPC UA session or stop the server.", Disconnect);
            certificates = Toolbar("Certificates", "Trust, import, remove or export the peer certificates of this profile.", () =>
            {
                using var window = new OpcUaCertificatesWindow(configuration(), server);
                window.ShowDialog(this);
            });
            tools.Items.Add(new ToolStripSeparator());
            online = server ? new ToolStripButton[0] : new[]
            {
                Toolbar("Browse", "Browse the server's Objects folder again.", () => _ = Run(BrowseRoot)),
                Toolbar("Read", "Read the value of the selected variable.", () => _ = Run(ReadSelected)),
                Toolbar("Write", "Write a value of the variable's declared type to the selected variable.", () => _ = Run(WriteSelected)),
                Toolbar("Call", "Call the selected method with typed inputs.", () => _ = Run(CallSelected)),
                Toolbar("Watch", "Add the selected variable to the saved watches and subscribe it.", () => _ = Run(WatchSelected))
            };

            grid.AutoGenerateColumns = false;
            if (server)
            {
                Column(new DataGridViewTextBoxColumn(), nameof(OpcUaNodeDefinition.Identifier), "Identifier");
                Column(new DataGridViewComboBoxColumn { DataSource = Enum.GetValues(typeof(OpcUaValueType)), ValueType = typeof(OpcUaValueType) }, nameof(OpcUaNodeDefinition.DataType), "Type");
                Column(new DataGridViewTextBoxColumn(), nameof(OpcUaNodeDefinition.InitialValue), "Initial value");
                Column(new DataGridViewCheckBoxColumn(), nameof(OpcUaNodeDefinition.Writable), "Writable");
                Column(new DataGridViewTextBoxColumn(), "", "Current value", "Live");
                grid.CellEndEdit += (_, e) => Guard(() => SetValue(e.RowIndex, e.ColumnIndex));
                grid.UserDeletedRow += (_, _) => dirty();
                Controls.Add(grid);
            }
            else
            {
                Column(new DataGridViewTextBoxColumn(), nameof(OpcUaWatchDefinition.Label), "Label");
                Column(new DataGridViewTextBoxColumn(), nameof(OpcUaWatchDefinition.NodeId), "Node");
                Column(new DataGridViewTextBoxColumn(), "", "Value", "Live");
                Column(new DataGridViewTextBoxColumn(), "", "Status");
                Column(new DataGridViewTextBoxColumn(), "", "Source time (UTC)", "Time");
                tree.BeforeExpand += (_, e) => { if (e.Node.Nodes.Count == 1 && e.Node.Nodes[0].Tag == null) _ = Run(() => Expand(e.Node)); };
                grid.UserDeletedRow += (_, _) => { dirty(); _ = Run(Subscribe); };
                Controls.Add(grid);
                Controls.Add(new Splitter { Dock = DockStyle.Left });
                Controls.Add(tree);
            }
            grid.CellValueChanged += (_, e) => { if (e.ColumnIndex >= 0 && grid.Columns[e.ColumnIndex].DataPropertyName != "") dirty(); };
            grid.DataError += (_, e) => { Append(e.Exception.Message); e.Cancel = true; };
            Controls.Add(tools);

            timer.Tick += (_, _) =>
            {
                for (int i = 0; i < 200 && pending.TryDequeue(out var action); i++) action();
                if (uaServer != null) ShowSnapshot();
                else if (!Connected && !ReferenceEquals(grid.DataSource, Source())) Reload();
            };
            timer.Start();
            Disposed += (_, _) => { Disconnect(); timer.Dispose(); Icon?.Dispose(); };
            Reload();
        }

        ToolStripButton Toolbar(string text, string tip, Action action)
        {
            var button = new ToolStripButton(text) { ToolTipText = tip };
            button.Click += (_, _) => Guard(action);
            tools.Items.Add(button);
            return button;
        }

        void Guard(Action action)
        {
            try { action(); }
            catch (Exception ex) { Append(ex.Message); }
        }

        async Task Run(Func<Task> action)
        {
            try { await action(); }
            catch (Exception ex) { Append(ex.GetBaseException().Message); }
        }

        void Append(string text) => pending.Enqueue(() => StatusMessage?.Invoke("OPC UA: " + text));

        object Source() => server ? configuration().Nodes : configuration().Watches;

        void Column(DataGridViewColumn column, string property, string header, string name = null)
        {
            column.DataPropertyName = property;
            column.HeaderText = header;
            column.Name = name ?? (property == "" ? header : property);
            grid.Columns.Add(column);
        }

        /// <summary>Binds the grid to the saved variables (server) or watches (client).</summary>
        void Reload()
        {
            grid.DataSource = Source();
            UpdateControls();
        }

        void UpdateControls()
        {
            if (IsDisposed || Disposing) return;
            connect.Enabled = certificates.Enabled = !Connected;
            disconnect.Enabled = Connected && !opening;
            foreach (var button in online) button.Enabled = uaClient != null;
            grid.AllowUserToAddRows = server && !Connected;
            grid.AllowUserToDeleteRows = !server || !Connected;
            foreach (DataGridViewColumn column in grid.Columns)
                column.ReadOnly = column.DataPropertyName == "" ? uaServer == null : server ? Connected : column.Name == nameof(OpcUaWatchDefinition.NodeId);
        }

        public async Task ConnectAsync()
        {
            if (Connected || SelectMode?.Invoke() == false) return;
            int token = ++generation;
            try
            {
                grid.EndEdit();
                var settings = configuration();
                if (!ReferenceEquals(grid.DataSource, Source())) Reload();
                settings.Validate(server);
                string password = null;
                if (!server && !string.IsNullOrEmpty(settings.Username))
                {
                    password = Ask("OPC UA password", new[] { "Password for " + settings.Username }, new[] { "" }, true)?[0];
                    if (password == null) return;
                }
                lockedSettings = settings;
                settings.Locked = opening = true;
                UpdateControls();
                StateChanged?.Invoke();
                if (server)
                {
                    var candidate = new UaServer { Log = Append, InvokeMethod = InvokeScriptMethod, ValidateMethod = ValidateScriptMethod };
                    try { await candidate.StartAsync(settings); }
                    catch { candidate.Dispose(); throw; }
                    if (generation != token) { candidate.Dispose(); return; }
                    uaServer = candidate;
                }
                else
                {
                    var candidate = new UaClient { Log = Append };
                    candidate.ValueChanged = (id, value) => pending.Enqueue(() => { if (ReferenceEquals(uaClient, candidate)) ShowValue(id, value); });
                    try { await candidate.ConnectAsync(settings, password); }
                    catch { candidate.Dispose(); throw; }
                    if (generation != token) { candidate.Dispose(); return; }
                    uaClient = candidate;
                    await Run(BrowseRoot);
                    await Run(Subscribe);
                }
            }
            catch (Exception ex)
            {
                if (generation == token) Append(ex.GetBaseException().Message);
            }
            finally
            {
                if (generation == token)
                {
                    opening = false;
                    if (uaServer == null && uaClient == null && lockedSettings != null) { lockedSettings.Locked = false; lockedSettings = null; }
                    UpdateControls();
                    StateChanged?.Invoke();
                }
            }
        }

        public void Disconnect()
        {
            bool wasConnected = Connected;
            generation++;
            var (oldServer, oldClient) = (uaServer, uaClient);
            uaServer = null;
            uaClient = null;
            opening = false;
            try { oldServer?.Dispose(); oldClient?.Dispose(); }
            catch (Exception ex) { Append(ex.Message); }
            if (lockedSettings != null) lockedSettings.Locked = false;
            lockedSettings = null;
            if (IsDisposed || Disposing) return;
            tree.Nodes.Clear();
            if (wasConnected) Append(server ? "Server stopped." : "Disconnected.");
            UpdateControls();
            StateChanged?.Invoke();
        }

        #region Server
        void ShowSnapshot()
        {
            var values = uaServer.Snapshot();
            foreach (DataGridViewRow row in grid.Rows)
                if (row.DataBoundItem is OpcUaNodeDefinition node && values.TryGetValue(node.Identifier, out var value) && !(grid.IsCurrentCellInEditMode && grid.CurrentCell.RowIndex == row.Index))
                    row.Cells["Live"].Value = UaConfiguration.Format(value.Value);
        }

        void SetValue(int row, int column)
        {
            if (uaServer == null || row < 0 || grid.Columns[column].Name != "Live" || grid.Rows[row].DataBoundItem is not OpcUaNodeDefinition node) return;
            uaServer.SetValue(node.Identifier, node.DataType, Convert.ToString(grid.Rows[row].Cells[column].Value));
        }
        #endregion

        #region Client
        (string Id, Opc.Ua.NodeClass Class) Selected(Opc.Ua.NodeClass kind)
        {
            (string Id, Opc.Ua.NodeClass Class) selected = tree.SelectedNode?.Tag is ValueTuple<string, Opc.Ua.NodeClass> tag ? tag : default;
            if (selected.Class != kind) throw new InvalidOperationException("Select a " + kind + " node.");
            return selected;
        }

        async Task BrowseRoot()
        {
            tree.Nodes.Clear();
            var root = tree.Nodes.Add("Objects");
            root.Tag = (uaClient.StableId(Opc.Ua.ObjectIds.ObjectsFolder), Opc.Ua.NodeClass.Object);
            await Expand(root);
            root.Expand();
        }

        async Task Expand(TreeNode node)
        {
            var client = uaClient ?? throw new InvalidOperationException("Connect the OPC UA client first.");
            var references = await client.BrowseAsync((((string, Opc.Ua.NodeClass))node.Tag).Item1);
            if (!ReferenceEquals(client, uaClient)) return;
            node.Nodes.Clear();
            foreach (var reference in references)
            {
                var child = node.Nodes.Add(reference.DisplayName?.Text ?? reference.BrowseName.Name);
                child.Tag = (client.StableId(reference.NodeId), reference.NodeClass);
                if (reference.NodeClass == Opc.Ua.NodeClass.Object) child.Nodes.Add("…");
            }
        }

        async Task ReadSelected()
        {
            var id = Selected(Opc.Ua.NodeClass.Variable).Id;
            var value = await uaClient.ReadAsync(id);
            Append(id + " = " + UaConfiguration.Format(value.Value) + " (" + value.StatusCode + ")");
        }

        async Task WriteSelected()
        {
            var id = Selected(Opc.Ua.NodeClass.Variable).Id;
            var client = uaClient;
            var type = await client.ReadValueTypeAsync(id);
            var current = await client.ReadAsync(id);
            var text = Ask("OPC UA write", new[] { id + " (" + type + ")" }, new[] { UaConfiguration.Format(current.Value) }, false)?[0];
            if (text == null) return;
            Append("Write " + id + ": " + await client.WriteAsync(id, type, text));
        }

        async Task CallSelected()
        {
            var method = Selected(Opc.Ua.NodeClass.Method).Id;
            var owner = tree.SelectedNode.Parent?.Tag is ValueTuple<string, Opc.Ua.NodeClass> parent ? parent.Item1 : throw new InvalidOperationException("The method has no parent object.");
            var client = uaClient;
            var signature = await client.ReadMethodAsync(owner, method);
            var inputs = signature.Inputs.Length == 0 ? new string[0]
                : Ask("OPC UA call " + method, signature.Inputs.Select(a => a.Name + " (" + client.ArgumentType(a) + (a.ValueRank == 1 ? "[] as JSON" : "") + ")").ToArray(), signature.Inputs.Select(_ => "").ToArray(), false);
            if (inputs == null) return;
            var result = await client.CallMethodAsync(signature, inputs);
            Append("Call " + method + ": " + result.StatusCode + (result.OutputArguments.Count == 0 ? "" : " → " + string.Join(", ", result.OutputArguments.Select(v => UaConfiguration.Format(v.Value)))));
        }

        async Task WatchSelected()
        {
            var id = Selected(Opc.Ua.NodeClass.Variable).Id;
            var watches = configuration().Watches;
            if (watches.Any(w => w.NodeId == id)) return;
            watches.Add(new OpcUaWatchDefinition { NodeId = id, Label = tree.SelectedNode.Text });
            dirty();
            await Subscribe();
        }

        async Task Subscribe()
        {
            if (uaClient != null) await uaClient.SubscribeAsync(configuration().Watches.ToList(), configuration().PublishingMilliseconds);
        }

        void ShowValue(string id, Opc.Ua.DataValue value)
        {
            foreach (DataGridViewRow row in grid.Rows)
                if (row.DataBoundItem is OpcUaWatchDefinition watch && watch.NodeId == id)
                {
                    row.Cells["Live"].Value = UaConfiguration.Format(value.Value);
                    row.Cells["Status"].Value = value.StatusCode.ToString();
                    row.Cells["Time"].Value = value.SourceTimestamp.ToString("HH:mm:ss.fff");
                }
        }
        #endregion

        /// <summary>Asks for one text per label; null when cancelled.</summary>
        string[] Ask(string title, string[] labels, string[] values, bool secret)
        {
            using var form = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(8) };
            var boxes = labels.Select((label, i) =>
            {
                table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
                var box = new TextBox { Text = values[i], Width = 320, UseSystemPasswordChar = secret };
                table.Controls.Add(box);
                return box;
            }).ToArray();
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            table.Controls.Add(ok, 1, labels.Length);
            form.AcceptButton = ok;
            form.Controls.Add(table);
            return form.ShowDialog(this) == DialogResult.OK ? boxes.Select(b => b.Text).ToArray() : null;
        }

        protected override string GetPersistString() => GetType().FullName + (server ? ".Server" : ".Client");
    }
}
