/*
 * Hosts a dockable window for composing HTTP requests, sending them, and inspecting their
 * responses. The constructor builds every control and wires the events. The request tabs are read
 * into a WebRequestDraft by CaptureDraft and written back by ApplyDraft; drafts pass through a
 * JSON round trip for the history list and for saved files. SendRequestAsync validates the draft,
 * locks the editing controls, and records a copy in the history. It then awaits
 * WebServiceClient.SendAsync with the shared cookie jar and fills the response tabs. The active
 * token source is the busy flag: it blocks a second send, ignores draft loads, and refuses cookie
 * clearing while a request runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace WebHttpClient;

public sealed class WebHttpClientDockableWindow : DockContent
{
    /// <summary>
    /// Owns every tooltip registration in the window and is disposed explicitly in Dispose.
    /// </summary>
    readonly ToolTip tips = new();
    readonly TextBox url, authName, authValue, filePath, responseHeaders, responseCookies, requestDetails, proxy, certificate, certificatePassword;
    readonly ComboBox method, auth, bodyMode, contentType;
    readonly Button send, cancel, responseSave;
    readonly ToolStrip toolbar;
    readonly ToolStripComboBox history;
    readonly TabControl requestTabs, responseTabs;
    readonly SplitContainer panes;
    /// <summary>
    /// The first grid backs the Params tab, and fields backs the Form and Multipart bodies. Only
    /// fields has the extra File column, because only index 2 is created with upload set.
    /// </summary>
    readonly DataGridView dataGridView_NameValuePairPost, headers, fields, variables;
    readonly Label nameLabel, valueLabel;
    readonly WebClientEditor body, resultBody;
    readonly Panel bodyHost, filePanel;
    readonly CheckBox pretty, redirects, cookies;
    readonly NumericUpDown timeout;
    readonly Label summary;
    /// <summary>
    /// History entries, newest first and capped at 20 by SendRequestAsync; the toolbar combo binds
    /// to this list, so inserts and removals show up in it directly.
    /// </summary>
    readonly BindingList<RecentRequest> recent = [];
    /// <summary>
    /// Clearing replaces the whole container rather than emptying it. The next SendAsync call then
    /// receives a fresh jar.
    /// </summary>
    CookieContainer cookieJar = new();
    /// <summary>
    /// Non-null only while a send is in flight. It carries the cancel token, and several methods
    /// test it as the busy flag.
    /// </summary>
    CancellationTokenSource? active;
    /// <summary>
    /// Holds the last successful response; it is reset to null when a send starts, fails or is
    /// cancelled.
    /// </summary>
    WebResponseResult? response;
    /// <summary>
    /// Set while SendRequestAsync changes the history selection itself, so that change is not
    /// treated as the user picking an entry.
    /// </summary>
    bool restoring;
    public WebHttpClientDockableWindow()
    {
        url = new() { Dock = DockStyle.Fill, PlaceholderText = "https://api.example.com/orders?status=active" };
        method = Choice("GET", "POST", "PUT", "PATCH", "DELETE", "HEAD", "OPTIONS");
        bodyMode = Choice("None", "JSON", "XML", "Text", "Form", "Multipart", "File");
        contentType = Choice("application/json", "application/xml", "text/plain");
        contentType.DropDownStyle = ComboBoxStyle.DropDown;
        // The three tool items reach body and summary only through these lambdas, which run later.
        // That is why they can refer to body before the next line assigns it.
        var (format, minify, copy) = WebServiceClient.CreateBodyTools(() => body.Editor.Text, value => body.SetText(value, contentType.Text), value => summary.Text = value);
        body = new(bodyMode, format, minify, copy, Path.Combine(WebServiceClient.SettingsDirectory(), "WebClient.Body.xml"));
        body.Dock = DockStyle.Fill;
        resultBody = new($"WebClient.Response.{Guid.NewGuid():N}", [bodyMode, format, minify, copy], null) { Dock = DockStyle.Fill };
        send = new() { Text = "Send", Size = new(82, 30) }; cancel = new() { Text = "Cancel", Size = new(82, 30), Enabled = false };
        // Only index 2 passes true, so only fields gets the File checkbox column that the
        // multipart body uses.
        var grids = Enumerable.Range(0, 4).Select(i => CreateGrid(i == 2)).ToArray();
        (dataGridView_NameValuePairPost, headers, fields, variables) = (grids[0], grids[1], grids[2], grids[3]);
        auth = Choice("None", "Basic", "Bearer", "API key in header", "API key in query string", "Windows");
        authName = new() { Dock = DockStyle.Fill }; authValue = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        nameLabel = new() { Text = "Name" }; valueLabel = new() { Text = "Value" }; responseSave = new() { Text = "Save response…", Size = new(122, 28) };
        filePanel = new() { Dock = DockStyle.Fill, Height = 36 }; filePath = new() { Dock = DockStyle.Fill, PlaceholderText = "Choose a binary file…" };
        pretty = new() { Text = "Format text response", Checked = true, AutoSize = true };
        redirects = new() { Text = "Follow redirects", Checked = true, AutoSize = true };
        cookies = new() { Text = "Use session cookies", Checked = true, AutoSize = true };
        responseHeaders = ReadText(); responseCookies = ReadText(); requestDetails = ReadText();
        proxy = new() { Dock = DockStyle.Fill, PlaceholderText = "Optional HTTP proxy URL" };
        certificate = new() { Dock = DockStyle.Fill, PlaceholderText = "Optional PFX/P12 client certificate" };
        certificatePassword = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        timeout = new() { Value = 100, Minimum = 1, Maximum = 600, Dock = DockStyle.Left, Width = 90 };
        summary = new() { Text = "Ready", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        foreach (var item in new[] { format, minify, copy }) item.ImageScaling = ToolStripItemImageScaling.None;
        var newItem = new ToolStripButton("New", FileIcons.New()) { DisplayStyle = ToolStripItemDisplayStyle.Image, ToolTipText = "Create a new request" };
        var saveItem = new ToolStripButton("Save request") { ToolTipText = "Save the current request definition. Authentication secrets are omitted." };
        var openItem = new ToolStripButton("Open request") { ToolTipText = "Open a saved request definition. Re-enter authentication secrets before sending." };
        history = new ToolStripComboBox { Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };
        history.ComboBox.DataSource = recent;
        toolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
        toolbar.Items.AddRange(new ToolStripItem[] { newItem, saveItem, openItem, new ToolStripLabel("Recent history"), history });
        format.ToolTipText = "Format the edited request body as JSON or XML.";
        minify.ToolTipText = "Compact the edited request body as JSON or XML. This does not select a Content-Type.";
        copy.ToolTipText = "Copy the edited request body, not the server response.";
        bodyHost = new() { Dock = DockStyle.Fill };
        requestTabs = new() { Dock = DockStyle.Fill };
        AddTab(requestTabs, "Params", CreatePairPanel(dataGridView_NameValuePairPost, "Query string values"));
        AddTab(requestTabs, "Headers", BuildHeaders());
        AddTab(requestTabs, "Authorization", BuildAuth());
        AddTab(requestTabs, "Body", BuildBody());
        AddTab(requestTabs, "Variables", CreatePairPanel(variables, "Optional variables. When several rows share a name, each row produces a separate request."));
        AddTab(requestTabs, "Options", BuildOptions());
        responseTabs = new() { Dock = DockStyle.Fill };
        panes = new() { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        // The split is clamped so both panes keep their minimum size. For example, a height of 700
        // with Panel2MinSize 25 and SplitterWidth 4 gives min(460, 671) = 460; a height of 300
        // gives 271.
        Load += (_, _) => panes.SplitterDistance = Math.Max(panes.Panel1MinSize, Math.Min(460, panes.Height - panes.Panel2MinSize - panes.SplitterWidth));
        Text = "Web Client"; TabText = "Web Client"; ToolTipText = "Compose and inspect HTTP/HTTPS web requests";
        var top = new Panel { Dock = DockStyle.Top, Height = 44, Padding = new(6) };
        // New requests start with Accept and User-Agent rows; the other three grids start empty.
        Fill(headers, [new() { Name = "Accept", Value = "*/*" }, new() { Name = "User-Agent", Value = WebServiceClient.UserAgent }]);
        Fill(variables, []);
        Fill(fields, []);
        method.SelectedIndex = 0; auth.SelectedIndex = 0; bodyMode.SelectedIndex = 0; contentType.SelectedIndex = 0;
        // These two types are appended after the initial selection, so index 0 stays
        // application/json. Form and Multipart never select them because the combo is disabled in
        // those modes.
        contentType.Items.Add("application/x-www-form-urlencoded"); contentType.Items.Add("multipart/form-data");
        // Runs once before the change handlers are attached, so the labels and the body panel
        // match the initial selections.
        UpdateAuth(); UpdateBody();
        bodyMode.SelectedIndexChanged += (_, _) => UpdateBody();
        contentType.TextChanged += (_, _) => body.SetContentType(contentType.Text);
        // The task is kept in CurrentRequest so callers can await or inspect it. SendRequestAsync
        // handles its own exceptions.
        send.Click += (_, _) => CurrentRequest = SendRequestAsync();
        cancel.Click += (_, _) => active?.Cancel();
        newItem.Click += (_, _) => NewRequest();
        // A clone is applied so that later edits in the form cannot change the stored history
        // entry. The restoring guard skips the selection that SendRequestAsync makes.
        history.SelectedIndexChanged += (_, _) => { if (!restoring && history.SelectedItem is RecentRequest recent) ApplyDraft(Clone(recent.Draft)); };
        openItem.Click += (_, _) => Safe(OpenRequest);
        saveItem.Click += (_, _) => Safe(SaveRequest);
        auth.SelectedIndexChanged += (_, _) => UpdateAuth();
        pretty.CheckedChanged += (_, _) => DisplayBody();
        // SuppressKeyPress keeps the Enter key out of the text box, so it only triggers the send.
        url.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; CurrentRequest = SendRequestAsync(); } };
        body.Editor.KeyDown += (_, e) => { if (e.Control && e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; CurrentRequest = SendRequestAsync(); } };
        var url_label = new Label { Text = "URL", AutoSize = true, Padding = new(0, 8, 8, 0) };
        method.Dock = url_label.Dock = DockStyle.Left; method.Width = 100; send.Dock = cancel.Dock = DockStyle.Right;
        // The Fill control is added first and the edge-docked controls after it. WinForms docks
        // later-added controls first, so the URL box takes whatever width remains.
        top.Controls.Add(url); top.Controls.Add(url_label); top.Controls.Add(send); top.Controls.Add(cancel); top.Controls.Add(method);
        panes.Panel1.Controls.Add(requestTabs); panes.Panel2.Controls.Add(BuildResponse());
        // For the same reason the toolbar sits at the very top, the URL bar sits under it, and the
        // split panes fill the rest.
        Controls.Add(panes); Controls.Add(top); Controls.Add(toolbar);
        tips.SetToolTip(send, "Send the request (Enter in URL or Ctrl+Enter in body)."); tips.SetToolTip(cancel, "Cancel the active request.");
        tips.SetToolTip(url, "Enter an HTTP or HTTPS URL. Query parameters use the Params tab."); tips.SetToolTip(timeout, "Whole-request timeout in seconds.");
        tips.SetToolTip(redirects, "Follow server redirects and display the final response."); tips.SetToolTip(cookies, "Keep cookies for this dockable window session.");
        tips.SetToolTip(responseSave, "Save the original response bytes, including binary responses, to a file.");
    }
    /// <summary>
    /// Builds a read-only drop-down list with its first choice selected, so Text is never empty
    /// before the user picks.
    /// </summary>
    static ComboBox Choice(params string[] choices)
    {
        var combo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        combo.Items.AddRange(choices);
        combo.SelectedIndex = 0;
        return combo;
    }
    /// <summary>
    /// Creates the read-only monospaced boxes used for response headers, cookies and request
    /// details.
    /// </summary>
    static TextBox ReadText() => new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, BackColor = Color.White, BorderStyle = BorderStyle.None, Font = new("Consolas", 10) };
    /// <summary>
    /// The column names Enabled, VarName, varValue and File are the keys that ReadGrid looks up.
    /// Their order matches the positional values passed by Fill.
    /// </summary>
    static DataGridView CreateGrid(bool upload)
    {
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            AllowUserToResizeRows = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            EnableHeadersVisualStyles = false,
            ColumnHeadersDefaultCellStyle = { BackColor = Color.FromArgb(237, 242, 246), ForeColor = Color.FromArgb(65, 83, 99) },
            ColumnHeadersHeight = 29,
            RowTemplate = { Height = 25 },
            GridColor = Color.FromArgb(228, 233, 237),
            AlternatingRowsDefaultCellStyle = { BackColor = Color.FromArgb(250, 251, 252) }
        };
        grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Enabled", HeaderText = "Use", FillWeight = 12, MinimumWidth = 40 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "VarName", HeaderText = "Name", FillWeight = 40, MinimumWidth = 80 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "varValue", HeaderText = "Value", FillWeight = 70, MinimumWidth = 90 });
        if (upload) grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "File", HeaderText = "File", FillWeight = 12, MinimumWidth = 40 });
        // A row the user starts typing into begins enabled, so a new pair is used unless it is
        // unticked.
        grid.DefaultValuesNeeded += (_, e) => e.Row.Cells["Enabled"].Value = true;
        return grid;
    }
    static TabPage AddTab(TabControl tabs, string title, Control child)
    {
        var page = new TabPage(title) { Padding = new(5), BackColor = Color.White };
        page.Controls.Add(child);
        tabs.TabPages.Add(page);
        return page;
    }
    /// <summary>
    /// Builds a two-column layout with a fixed 155-pixel label column and a value column that takes
    /// the remaining width.
    /// </summary>
    static TableLayoutPanel FormLayout(int rows)
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, RowCount = rows, Padding = new(8) };
        panel.ColumnStyles.Add(new(SizeType.Absolute, 155));
        panel.ColumnStyles.Add(new(SizeType.Percent, 100));
        return panel;
    }
    static void Row(TableLayoutPanel p, int index, string label, Control control)
    {
        p.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new(0, 5, 0, 0) }, 0, index);
        p.Controls.Add(control, 1, index);
    }
    static Control CreatePairPanel(DataGridView grid, string note)
    {
        var panel = new Panel { Dock = DockStyle.Fill };
        panel.Controls.Add(grid); panel.Controls.Add(new Label { Text = note, Dock = DockStyle.Top, Height = 24, ForeColor = Color.DimGray, Padding = new(4, 5, 0, 0) });
        return panel;
    }
    /// <summary>
    /// Resets the form from a blank draft, then returns to the Params tab with the focus in the URL
    /// box. ApplyDraft does nothing while a send is running.
    /// </summary>
    void NewRequest()
    {
        ApplyDraft(WebServiceClient.CreateNewRequest(""));
        requestTabs.SelectedIndex = 0;
        url.Focus();
    }
    Control BuildHeaders()
    {
        var panel = new Panel { Dock = DockStyle.Fill };
        var commands = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden, BackColor = Color.FromArgb(246, 248, 250) };
        var presets = new ToolStripDropDownButton("Header presets") { ToolTipText = "Apply API defaults or Edge-style headers; custom headers are preserved." };
        var apiHeaders = new ToolStripMenuItem("API defaults") { ToolTipText = "Set Accept to */* and identify this client as Communication Simulator." };
        // The browser-style preset is enabled only if the helper returned headers when the tab was
        // built.
        var edgeHeaders = new ToolStripMenuItem("Edge-style headers") { ToolTipText = "Set browser-style Accept, User-Agent and language using installed Edge. This changes headers only; it does not run a browser.", Enabled = WebServiceClient.EdgeHeaders() != null };
        apiHeaders.Click += (_, _) => Safe(() => ApplyHeaderPreset(WebServiceClient.ApiHeaders()));
        // The lookup runs again at click time; a null result throws, and Safe shows the message in
        // the status area.
        edgeHeaders.Click += (_, _) => Safe(() => ApplyHeaderPreset(WebServiceClient.EdgeHeaders() ?? throw new InvalidOperationException("Microsoft Edge was not found. Enter the desired User-Agent manually.")));
        presets.DropDownItems.AddRange([apiHeaders, edgeHeaders]);
        commands.Items.Add(presets); commands.Items.Add(new ToolStripLabel("Transport and body headers are automatic.") { ForeColor = Color.DimGray });
        panel.Controls.Add(headers); panel.Controls.Add(commands);
        return panel;
    }
    /// <summary>
    /// Drops any existing Accept, User-Agent and Accept-Language rows, in any letter case, and puts
    /// the preset rows first. For example, rows accept, X-Trace and User-Agent with a two-row
    /// preset become the preset rows followed by X-Trace.
    /// </summary>
    void ApplyHeaderPreset(List<WebPair> preset)
    {
        var current = ReadGrid(headers).Where(p => !new[] { "Accept", "User-Agent", "Accept-Language" }.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).ToList();
        Fill(headers, preset.Concat(current));
    }
    /// <summary>
    /// The name and value rows use the shared labels, so UpdateAuth can rename them for each
    /// scheme.
    /// </summary>
    Control BuildAuth()
    {
        var p = FormLayout(4);
        Row(p, 0, "Authentication", auth);
        p.Controls.Add(nameLabel, 0, 1); p.Controls.Add(authName, 1, 1);
        p.Controls.Add(valueLabel, 0, 2); p.Controls.Add(authValue, 1, 2);
        p.Controls.Add(new Label { Text = "Secrets stay in this session. Use Bearer for a token obtained from your provider.", AutoSize = true, ForeColor = Color.DimGray, Padding = new(0, 8, 0, 0) }, 1, 3);
        return p;
    }
    /// <summary>
    /// filePanel is filled here but not placed. UpdateBody adds it to bodyHost only in File mode.
    /// </summary>
    Control BuildBody()
    {
        var panel = new Panel { Dock = DockStyle.Fill };
        var form = new TableLayoutPanel { Dock = DockStyle.Top, Height = 35, ColumnCount = 4 };
        form.ColumnStyles.Add(new(SizeType.Absolute, 55)); form.ColumnStyles.Add(new(SizeType.Absolute, 115)); form.ColumnStyles.Add(new(SizeType.Absolute, 94)); form.ColumnStyles.Add(new(SizeType.Percent, 100));
        form.Controls.Add(new Label { Text = "Mode", AutoSize = true, Padding = new(0, 5, 0, 0) }, 0, 0); form.Controls.Add(bodyMode, 1, 0);
        form.Controls.Add(new Label { Text = "Content-Type", AutoSize = true, Padding = new(0, 5, 0, 0) }, 2, 0); form.Controls.Add(contentType, 3, 0);
        var browse = new Button { Text = "Browse…", Dock = DockStyle.Right, Width = 90 };
        tips.SetToolTip(browse, "Choose a binary file to send as the request body.");
        browse.Click += (_, _) => { using var dialog = new OpenFileDialog(); if (dialog.ShowDialog(this) == DialogResult.OK) filePath.Text = dialog.FileName; };
        filePanel.Controls.Add(filePath); filePanel.Controls.Add(browse);
        panel.Controls.Add(bodyHost); panel.Controls.Add(form);
        return panel;
    }
    Control BuildOptions()
    {
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        var p = FormLayout(7);
        Row(p, 0, "Timeout (seconds)", timeout);
        var flow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        flow.Controls.Add(redirects); flow.Controls.Add(cookies);
        var clear = new Button { Text = "Clear cookies", AutoSize = true };
        tips.SetToolTip(clear, "Clear all session cookies without changing this request.");
        // Replacing the jar also discards cookies from earlier responses; the request fields are
        // left as they are.
        clear.Click += (_, _) => { cookieJar = new(); responseCookies.Text = "Session cookies cleared."; };
        flow.Controls.Add(clear); Row(p, 1, "Session", flow);
        Row(p, 2, "Proxy", proxy);
        var certRow = new Panel { Dock = DockStyle.Fill, Height = 29 };
        var browse = new Button { Text = "Browse…", Dock = DockStyle.Right, Width = 90 };
        tips.SetToolTip(browse, "Choose a PFX or P12 client certificate.");
        browse.Click += (_, _) => { using var dialog = new OpenFileDialog { Filter = "Client certificate|*.pfx;*.p12|All files|*.*" }; if (dialog.ShowDialog(this) == DialogResult.OK) certificate.Text = dialog.FileName; };
        certRow.Controls.Add(certificate); certRow.Controls.Add(browse);
        Row(p, 3, "Client certificate", certRow);
        Row(p, 4, "Certificate password", certificatePassword);
        var note = new Label { AutoSize = true, Text = "Responses are limited to 16 MiB. For larger downloads or advanced OAuth flows, use Postman.", ForeColor = Color.DimGray, Padding = new(0, 8, 0, 0) };
        p.Controls.Add(note, 1, 5);
        scroll.Controls.Add(p); return scroll;
    }
    Control BuildResponse()
    {
        var panel = new Panel { Dock = DockStyle.Fill };
        var bar = new Panel { Dock = DockStyle.Top, Height = 35, BackColor = Color.FromArgb(237, 242, 246), Padding = new(8, 0, 4, 0) };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, Padding = new(0, 3, 0, 0) };
        tips.SetToolTip(responseSave, "Save the original response bytes, including binary responses, to a file.");
        // The default file name follows the response content type: json gives response.json, xml
        // gives response.xml, and anything else gives response.bin. The raw bytes are written, not
        // the displayed text.
        responseSave.Click += (_, _) => Safe(() => { if (response == null) return; using var dialog = new SaveFileDialog { FileName = response.ContentType.Contains("json") ? "response.json" : response.ContentType.Contains("xml") ? "response.xml" : "response.bin" }; if (dialog.ShowDialog(this) == DialogResult.OK) File.WriteAllBytes(dialog.FileName, response.Bytes); });
        actions.Controls.Add(pretty); actions.Controls.Add(responseSave);
        bar.Controls.Add(summary); bar.Controls.Add(actions);
        AddTab(responseTabs, "Body", resultBody);
        AddTab(responseTabs, "Headers", responseHeaders);
        AddTab(responseTabs, "Cookies", responseCookies);
        AddTab(responseTabs, "Request details", requestDetails);
        panel.Controls.Add(responseTabs); panel.Controls.Add(bar);
        return panel;
    }
    /// <summary>
    /// Enables the name box only for Basic and the two API key modes, and the value box for every
    /// mode except None and Windows. For example, Bearer enables only the value and labels it
    /// Bearer token.
    /// </summary>
    void UpdateAuth()
    {
        var mode = auth.Text;
        authName.Enabled = mode is "Basic" or "API key in header" or "API key in query string";
        authValue.Enabled = mode is not ("None" or "Windows");
        nameLabel.Text = mode == "Basic" ? "Username" : mode.StartsWith("API key") ? "API key name" : "Username / key name";
        valueLabel.Text = mode == "Basic" ? "Password" : mode == "Bearer" ? "Bearer token" : mode.StartsWith("API key") ? "API key value" : "Password / token / key";
    }
    /// <summary>
    /// Clears bodyHost and shows exactly one control in it for the chosen mode. The editor, the
    /// fields grid and filePanel are reused rather than recreated.
    /// </summary>
    void UpdateBody()
    {
        var mode = bodyMode.Text;
        bodyHost.Controls.Clear();
        // Form and Multipart disable the content type, and so does None.
        contentType.Enabled = mode is "JSON" or "XML" or "Text" or "File";
        // Only the fields grid has this column, so the pattern test skips it safely for any grid
        // built without it.
        if (fields.Columns["File"] is { } fileColumn) fileColumn.Visible = mode == "Multipart";
        if (mode == "None")
        {
            bodyHost.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "This request has no body.\r\nChoose a body mode above when the service expects content.", ForeColor = Color.DimGray, Padding = new(12) });
        }
        else if (mode is "Form" or "Multipart") bodyHost.Controls.Add(fields);
        else if (mode == "File") { contentType.Text = "application/octet-stream"; bodyHost.Controls.Add(filePanel); }
        else
        {
            // Switching mode overwrites any typed content type with that mode's default, for
            // example XML gives application/xml.
            contentType.Text = mode == "JSON" ? "application/json" : mode == "XML" ? "application/xml" : "text/plain";
            bodyHost.Controls.Add(body);
            body.SetContentType(contentType.Text);
        }
    }
    /// <summary>
    /// Throws if the active cell edit cannot be committed, so a half-typed value is never silently
    /// lost. Rows with blank names and the new-row placeholder are skipped. A null Enabled cell
    /// counts as enabled, and File is false when the grid has no such column.
    /// </summary>
    static List<WebPair> ReadGrid(DataGridView grid)
    {
        if (!Common.GridEditCommit.Finish(grid)) throw new ArgumentException("Finish the active table edit before sending.");
        return grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow && !string.IsNullOrWhiteSpace(Convert.ToString(r.Cells["VarName"].Value))).Select(r => new WebPair
        {
            Name = Convert.ToString(r.Cells["VarName"].Value), Value = Convert.ToString(r.Cells["varValue"].Value), Enabled = r.Cells["Enabled"].Value == null || Convert.ToBoolean(r.Cells["Enabled"].Value), File = grid.Columns.Contains("File") && Convert.ToBoolean(r.Cells["File"].Value ?? false)
        }).ToList();
    }
    /// <summary>
    /// Replaces all rows. Values are passed by position in column order, and the fourth value is
    /// added only when the File column exists.
    /// </summary>
    static void Fill(DataGridView grid, IEnumerable<WebPair> pairs)
    {
        grid.Rows.Clear();
        foreach (var pair in pairs)
        {
            if (grid.Columns.Contains("File")) grid.Rows.Add(pair.Enabled, pair.Name, pair.Value, pair.File);
            else grid.Rows.Add(pair.Enabled, pair.Name, pair.Value);
        }
    }
    /// <summary>
    /// Holds the task from the last send started by a button or key, or null before any.
    /// </summary>
    public Task? CurrentRequest { get; private set; }
    /// <summary>
    /// In File mode Body holds the file path instead of the editor text. Reading the grids can
    /// throw when a cell edit cannot be committed.
    /// </summary>
    public WebRequestDraft CaptureDraft() => new()
    {
        Url = url.Text, Method = method.Text, Parameters = ReadGrid(dataGridView_NameValuePairPost), Headers = ReadGrid(headers), Fields = ReadGrid(fields), Variables = ReadGrid(variables), Auth = auth.Text, AuthName = authName.Text, AuthValue = authValue.Text, BodyMode = bodyMode.Text, Body = bodyMode.Text == "File" ? filePath.Text : body.Editor.Text, ContentType = contentType.Text, TimeoutSeconds = (int)timeout.Value, FollowRedirects = redirects.Checked, UseCookies = cookies.Checked, Proxy = proxy.Text, Certificate = certificate.Text, CertificatePassword = certificatePassword.Text
    };
    public bool RequestRunning => active != null;
    public WebResponseResult? LastResponse => response;
    public string RequestStatus => summary.Text;
    public void CancelRequest() => active?.Cancel();
    /// <summary>
    /// Unlike the Clear cookies button, this refuses to run while a send is active.
    /// </summary>
    public void ClearCookies()
    {
        if (active != null) throw new InvalidOperationException("Cancel the request first.");
        cookieJar = new();
    }
    /// <summary>
    /// A serialize-and-deserialize round trip yields a separate object graph, so history entries
    /// and the live form never share lists.
    /// </summary>
    static WebRequestDraft Clone(WebRequestDraft draft) => System.Text.Json.JsonSerializer.Deserialize<WebRequestDraft>(System.Text.Json.JsonSerializer.Serialize(draft))!;
    /// <summary>
    /// Loading is skipped while a request runs. Drafts with missing lists, or with a method, auth
    /// mode or body mode the combos do not offer, are rejected before any control changes.
    /// </summary>
    public void ApplyDraft(WebRequestDraft draft)
    {
        if (active != null) return;
        if (draft == null || draft.Parameters == null || draft.Headers == null || draft.Fields == null || draft.Variables == null || !method.Items.Contains(draft.Method) || !auth.Items.Contains(draft.Auth) || !bodyMode.Items.Contains(draft.BodyMode))
            throw new ArgumentException("Unsupported or incomplete request file.");
        url.Text = draft.Url;
        method.SelectedItem = draft.Method;
        auth.SelectedItem = draft.Auth;
        authName.Text = draft.AuthName;
        authValue.Text = draft.AuthValue;
        // Selecting the body mode runs UpdateBody, which puts in that mode's default content type.
        // The next line must come after it so the draft's own content type wins.
        bodyMode.SelectedItem = draft.BodyMode;
        contentType.Text = draft.ContentType;
        // In File mode the draft's Body is a path, so the editor is cleared and the path goes to
        // filePath instead.
        body.SetText(draft.BodyMode == "File" ? "" : draft.Body, draft.ContentType);
        filePath.Text = draft.BodyMode == "File" ? draft.Body : "";
        Fill(dataGridView_NameValuePairPost, draft.Parameters);
        Fill(headers, draft.Headers);
        Fill(fields, draft.Fields);
        Fill(variables, draft.Variables);
        // NumericUpDown throws when Value falls outside its range, so a saved value such as 0 or
        // 900 is clamped to 1 or 600.
        timeout.Value = Math.Clamp(draft.TimeoutSeconds, 1, 600);
        redirects.Checked = draft.FollowRedirects;
        cookies.Checked = draft.UseCookies;
        proxy.Text = draft.Proxy;
        certificate.Text = draft.Certificate;
        certificatePassword.Text = draft.CertificatePassword;
    }
    /// <summary>
    /// The history combo shows this text. Absolute URLs pass through RedactUrl, while other text is
    /// shown as typed after the method.
    /// </summary>
    sealed class RecentRequest { public WebRequestDraft Draft = null!; public override string ToString() => Uri.TryCreate(Draft.Url, UriKind.Absolute, out var uri) ? Draft.Method + " " + WebServiceClient.RedactUrl(uri, null) : Draft.Method + " " + Draft.Url; }
    public async Task SendRequestAsync()
    {
        // A second call during a send returns at once and does not queue another request.
        if (active != null) return;
        try
        {
            var draft = CaptureDraft();
            using (WebServiceClient.BuildRequest(draft)) { } // Validate before showing progress.
            // active is created only after validation succeeds. If capture or BuildRequest throws,
            // the catch shows the message and the finally block finds nothing to dispose.
            active = new(); send.Enabled = false; cancel.Enabled = true; requestTabs.Enabled = false; toolbar.Enabled = false; url.Enabled = false; method.Enabled = false;
            summary.Text = "Sending…"; summary.ForeColor = Color.FromArgb(65, 83, 99); response = null; resultBody.SetText("", ""); responseHeaders.Clear(); responseCookies.Clear(); requestDetails.Clear();
            // Adding a 21st entry drops the oldest one at the end, which keeps the list at 20.
            restoring = true; recent.Insert(0, new() { Draft = Clone(draft) }); if (recent.Count > 20) recent.RemoveAt(recent.Count - 1);
            if (history.Items.Count > 0) history.SelectedIndex = 0;
            restoring = false;
            response = await WebServiceClient.SendAsync(draft, cookieJar, active.Token);
            // The window may have closed while the request was awaited, so no control is touched
            // after disposal.
            if (IsDisposed) return;
            // For example, status 200, reason OK, 35 ms and 1234 bytes give "200 OK · 35 ms ·
            // 1,234 bytes". The redirect count is added only when it is above zero.
            summary.Text = response.Status + " " + response.Reason + "   ·   " + response.ElapsedMilliseconds + " ms   ·   " + response.Bytes.Length.ToString("N0") + " bytes" + (response.Redirects > 0 ? "   ·   " + response.Redirects + " redirects" : "");
            // Status codes below 400 are shown in green, and all others in red.
            summary.ForeColor = response.Status < 400 ? Color.FromArgb(30, 111, 68) : Color.FromArgb(173, 62, 42);
            tips.SetToolTip(summary, response.FinalUrl); responseHeaders.Text = response.Headers; responseCookies.Text = response.Cookies;
            requestDetails.Text = response.RequestDetails + "\r\n\r\nFinal URL: " + response.FinalUrl;
            DisplayBody();
        }
        catch (OperationCanceledException) { response = null; if (!IsDisposed) ShowError("Request cancelled."); }
        catch (Exception ex) { response = null; if (!IsDisposed) ShowError(ex.Message); }
        finally
        {
            // Runs on success, failure and cancel alike. It clears the busy flag and restoring,
            // then re-enables the controls if the window still exists.
            active?.Dispose(); active = null; restoring = false;
            if (!IsDisposed)
            {
                send.Enabled = true; cancel.Enabled = false; requestTabs.Enabled = true; toolbar.Enabled = true; url.Enabled = true; method.Enabled = true;
            }
        }
    }
    /// <summary>Sends the current request for the simulator's AI tools; throws when no response arrived.</summary>
    public async Task ExecuteSimulatorRequestAsync()
    {
        await SendRequestAsync();
        // SendRequestAsync reports failures only through the status text. A missing response is
        // turned back into an exception here, and the "Request cancelled." text maps to
        // OperationCanceledException.
        if (response == null) throw summary.Text.Contains("cancelled") ? new OperationCanceledException() : new InvalidOperationException(summary.Text);
    }
    /// <summary>
    /// Re-renders the last response; the pretty checkbox calls it again so formatting can be
    /// toggled without resending.
    /// </summary>
    void DisplayBody()
    {
        if (response == null) return;
        // The body is treated as binary only when its first 1024 bytes hold a zero byte and the
        // content type is not text, json or xml. A PNG body is binary, but a JSON body with a zero
        // byte is still shown as text.
        var binary = response.Bytes.Take(1024).Any(b => b == 0) && !response.ContentType.StartsWith("text/") && !response.ContentType.Contains("json") && !response.ContentType.Contains("xml");
        if (binary)
        {
            resultBody.SetText("Binary response (" + response.Bytes.Length.ToString("N0") + " bytes). Use Save response to inspect the original bytes.", "");
            return;
        }
        resultBody.SetText(response.Body, response.ContentType);
        if (pretty.Checked) resultBody.Format();
    }
    /// <summary>
    /// Shows the message in red in the summary, in its tooltip and in the response body area.
    /// </summary>
    void ShowError(string message)
    {
        summary.Text = message; summary.ForeColor = Color.FromArgb(173, 62, 42); tips.SetToolTip(summary, message); resultBody.SetText(message, "");
    }
    /// <summary>
    /// Runs a UI action and turns any exception into the on-screen error, so menu and button
    /// handlers never throw to the message loop.
    /// </summary>
    void Safe(Action action) { try { action(); } catch (Exception ex) { ShowError(ex.Message); } }
    void SaveRequest()
    {
        var draft = CaptureDraft();
        using var dialog = new SaveFileDialog { Filter = "Web Client request|*.webrequest.json", FileName = "request.webrequest.json" };
        // The status line changes only after the file is written; cancelling the dialog leaves it
        // as it was.
        if (dialog.ShowDialog(this) == DialogResult.OK) { File.WriteAllText(dialog.FileName, WebServiceClient.SaveDraft(draft)); summary.Text = "Request saved. Auth secrets were omitted; review body and custom values before sharing."; }
    }
    void OpenRequest()
    {
        using var dialog = new OpenFileDialog { Filter = "Web Client request|*.webrequest.json|JSON files|*.json" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The size is checked before reading: anything over 16 × 1024 × 1024 = 16,777,216 bytes is
        // refused.
        if (new FileInfo(dialog.FileName).Length > 16L * 1024 * 1024) throw new ArgumentException("Request file is too large.");
        // A file holding JSON null gives a null draft, which ApplyDraft rejects. Malformed JSON
        // throws during parsing, and Safe shows the message.
        ApplyDraft(System.Text.Json.JsonSerializer.Deserialize<WebRequestDraft>(File.ReadAllText(dialog.FileName))!);
        summary.Text = "Request loaded. Re-enter authentication secrets before sending.";
    }
    /// <summary>
    /// Cancels any send in flight so the awaited call ends; the IsDisposed checks then keep the
    /// later steps away from disposed controls.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) { active?.Cancel(); base.OnFormClosing(e); }
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            active?.Cancel();
            tips.Dispose();
            responseSave.Image?.Dispose();
            foreach (ToolStripItem item in toolbar.Items) using (item.Image) item.Image = null; // Mono lays the strip out again while it is disposed
            // body, fields and filePanel sit in bodyHost only while their mode is selected. Any
            // that are detached would not be disposed with the window, so all are disposed here.
            body.Dispose(); resultBody.Dispose(); fields.Dispose(); filePanel.Dispose();
        }
        base.Dispose(disposing);
    }
}
