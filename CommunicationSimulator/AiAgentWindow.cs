global using AiConfiguration = Common_DataTypes.CommunicationSimulatorSettings;
using System.ComponentModel;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using Common;
using Common_DataTypes;
using Newtonsoft.Json.Linq;
using WeifenLuo.WinFormsUI.Docking;

namespace CommunicationSimulator;

/// <summary>The AI Agent chat: sends prompts to the selected provider with the simulator tools, offers the agent's
/// proposals for review, keeps the conversation with the simulator file and serves the tools to MCP clients.
/// Its configuration is the AI_* part of the current simulator settings.</summary>
public sealed class AiAgentWindow : DockContent
{
    #region Fields
    private readonly AiAgentTools mTools;
    private readonly Func<CommunicationSimulatorSettings> mSettings;
    private readonly AiProviderClient mClient = new();
    private readonly List<(string Who, string Body)> mMessages = [];
    private readonly List<AiProviderClient.ReferenceAttachment> mAttachments = [];
    private readonly ChatTranscript mTranscript = new() { Dock = DockStyle.Fill };
    // Mono's WebBrowser renders nothing without Gecko: the transcript is shown as plain text there.
    private readonly TextBox mPlainTranscript = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Visible = Type.GetType("Mono.Runtime") != null };
    private readonly TextBox mPrompt = new() { Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical };
    private readonly ToolStripComboBox mProvider = new() { DropDownStyle = ComboBoxStyle.DropDownList, ToolTipText = "AI provider" };
    private readonly ToolStripComboBox mModel = new() { AutoSize = false, Width = 220, ToolTipText = "Model ID; open the list to load the models your API key offers" };
    private readonly ToolStripButton mAttach = new("Attach...") { ToolTipText = "Attach up to five PDF or text reference files (20 MiB in total)" };
    private readonly ToolStripButton mClearAttachments = new("No attachments") { ToolTipText = "Remove the attached reference files" };
    private readonly ToolStripLabel mStatus = new();
    private readonly ListBox mProposals = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly TextBox mPreview = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };
    private readonly Button mApply = new() { Text = "Apply", AutoSize = true }, mReject = new() { Text = "Reject", AutoSize = true }, mUndo = new() { Text = "Undo", AutoSize = true };
    private readonly Button mSend = new() { Text = "Send", Dock = DockStyle.Right, Width = 80 }, mStop = new() { Text = "Stop", Dock = DockStyle.Right, Width = 80, Enabled = false };
    private CancellationTokenSource? mTask, mMcp;
    private string mConversationId = Guid.NewGuid().ToString("N");
    private bool mHadSharedContext, mFilling;
    #endregion

    public event EventHandler? ConfigurationChanged, ConfigurationEdited, ConversationChanged;

    public AiAgentWindow(AiAgentTools tools, Func<CommunicationSimulatorSettings> settings)
    {
        mTools = tools;
        mSettings = settings;
        Text = TabText = "AI Agent";
        HideOnClose = true;
        var strip = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
        var newChat = new ToolStripButton("New chat") { ToolTipText = "Start a new conversation (applied edits stay applied)" };
        var mcp = new ToolStripButton("MCP...") { ToolTipText = "Connection setup for MCP clients" };
        strip.Items.AddRange(new ToolStripItem[] { mProvider, mModel, new ToolStripSeparator(), newChat, mAttach, mClearAttachments, mcp, new ToolStripSeparator(), mStatus });
        mProvider.Items.AddRange(Enum.GetNames(typeof(AiProvider)));
        var review = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        review.Controls.AddRange(new Control[] { mApply, mReject, mUndo });
        var proposals = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        proposals.Panel1.Controls.Add(mProposals);
        proposals.Panel2.Controls.Add(mPreview);
        var side = new GroupBox { Text = "Proposals to review", Dock = DockStyle.Right, Width = 330 };
        side.Controls.Add(proposals);
        side.Controls.Add(review);
        var input = new Panel { Dock = DockStyle.Bottom, Height = 70 };
        input.Controls.Add(mPrompt);
        input.Controls.Add(mStop);
        input.Controls.Add(mSend);
        Controls.Add(mPlainTranscript.Visible ? mPlainTranscript : mTranscript);
        Controls.Add(side);
        Controls.Add(input);
        Controls.Add(strip);

        mSend.Click += async (_, _) => { string prompt = mPrompt.Text.Trim(); if (prompt.Length == 0) return; mPrompt.Clear(); await SendAsync(prompt); };
        mStop.Click += (_, _) => mTask?.Cancel();
        newChat.Click += (_, _) => { NewChat(); ConversationChanged?.Invoke(this, EventArgs.Empty); };
        mcp.Click += (_, _) => ShowMcpSetup();
        mAttach.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog { Multiselect = true, Filter = "PDF and text references|*.pdf;*.txt;*.md;*.csv;*.json;*.xml;*.log;*.ini;*.cfg;*.yaml;*.yml;*.cs|All files|*.*" };
            if (dialog.ShowDialog(this) == DialogResult.OK) AddAttachments(dialog.FileNames);
        };
        mClearAttachments.Click += (_, _) => { mAttachments.Clear(); UpdateView(); };
        mTranscript.FilesDropped += AddAttachments;
        mTranscript.CanDropFiles = () => mTask == null;
        mProvider.SelectedIndexChanged += (_, _) => { if (!mFilling) Edit(nameof(AiConfiguration.AI_Provider), s => s.AI_Provider = (AiProvider)mProvider.SelectedIndex); };
        mModel.DropDown += async (_, _) =>
        {
            try { string[] models = await GetModelsAsync(CancellationToken.None); mModel.Items.Clear(); mModel.Items.AddRange(models); }
            catch (Exception error) { SetActivity(error.Message); }
        };
        mModel.Leave += (_, _) => { if (!mFilling && mModel.Text.Trim() != Configuration.AI_Model) Edit(nameof(AiConfiguration.AI_Model), s => s.AI_Model = mModel.Text); };
        mModel.SelectedIndexChanged += (_, _) => { if (!mFilling && mModel.SelectedItem is string id) Edit(nameof(AiConfiguration.AI_Model), s => s.AI_Model = id); };
        mProposals.SelectedIndexChanged += (_, _) => mPreview.Text = mProposals.SelectedItem is AiAgentTools.Proposal p ? mTools.Preview(p) : "";
        mApply.Click += (_, _) => { if (mProposals.SelectedItem is AiAgentTools.Proposal p) Review(p, true); };
        mReject.Click += (_, _) => { if (mProposals.SelectedItem is AiAgentTools.Proposal p) Review(p, false); };
        mUndo.Click += (_, _) => Undo();
        mTools.Changed += (_, _) => OnUi(UpdateView);
        mTools.AutoApplied += text => OnUi(() => Add("AI Agent", "Applied automatically: " + text));
        Disposed += (_, _) => { mTask?.Cancel(); mMcp?.Cancel(); mClient.Dispose(); };
        AiAgentGridEditors.Register(mSettings(), this);
        UpdateMcp();
        UpdateView();
    }

    /// <summary>The AI settings of the current simulator file (the API key is held there for the session only).</summary>
    public AiConfiguration Configuration => mSettings();

    public Image AgentImage { get; } = PikaIcons.Create("window");

    #region Conversation
    /// <summary>Sends one prompt with the simulator tools and shows the answer; returns it (or the error shown).</summary>
    internal async Task<string> SendAsync(string prompt)
    {
        if (mTask != null) return "";
        var settings = mSettings();
        Add("You", prompt);
        string answer;
        using var task = mTask = new CancellationTokenSource(TimeSpan.FromMinutes(settings.AI_TaskMinutes));
        mSend.Enabled = false; mStop.Enabled = true;
        try
        {
            string key = Key();
            if (key.Length == 0) throw new InvalidOperationException("Enter an API key in Settings > AI Agent > API key.");
            if (settings.AI_Model.Length == 0) throw new InvalidOperationException("Choose or type a model ID first.");
            var attachments = mAttachments.ToArray();
            AiProviderClient.ValidateAttachments(settings.AI_Provider, attachments);
            mHadSharedContext |= settings.AI_ShareContext;
            answer = await mClient.ChatAsync(settings.AI_Provider, settings.AI_Model, key, prompt, settings.AI_ShareContext, mTools.Call, task.Token,
                settings.AI_WebSearch, text => SetActivity(text), attachments, settings.AI_OutputTokenBudget, settings.AI_TaskToolRounds, settings.AI_ContextCompaction);
        }
        catch (OperationCanceledException) when (task.IsCancellationRequested)
        {
            answer = "Stopped (Stop pressed or the " + settings.AI_TaskMinutes + "-minute task limit reached). Completed edits remain applied; send Continue to resume.";
        }
        catch (Exception error) { answer = error.Message; }
        finally { mTask = null; mSend.Enabled = true; mStop.Enabled = false; SetActivity(""); }
        Add("AI Agent", answer);
        ConversationChanged?.Invoke(this, EventArgs.Empty);
        return answer;
    }

    private void NewChat()
    {
        mTask?.Cancel();
        mClient.Clear();
        mMessages.Clear();
        mTranscript.Clear();
        mPlainTranscript.Clear();
        mConversationId = Guid.NewGuid().ToString("N");
        mHadSharedContext = false;
    }

    private void Add(string who, string body)
    {
        mMessages.Add((who, body));
        mTranscript.Add(who, body);
        mPlainTranscript.AppendText(who + "\r\n" + body + "\r\n\r\n");
    }

    private void SetActivity(string text)
    {
        mStatus.Text = text;
        mTranscript.SetActivity(text);
    }

    /// <summary>The conversation to save with the simulator file, or null when there is none.</summary>
    public AiConversationState? CaptureConversation() => mMessages.Count == 0 ? null : new AiConversationState
    {
        ConversationId = mConversationId, Provider = mSettings().AI_Provider.ToString(), Model = mSettings().AI_Model,
        HistoryJson = mClient.ExportHistory(), TranscriptJson = new JArray(mMessages.Select(m => new JObject { ["who"] = m.Who, ["body"] = m.Body })).ToString(Newtonsoft.Json.Formatting.None),
        HadSharedContext = mHadSharedContext, UseWebSearch = mSettings().AI_WebSearch,
    };

    /// <summary>Shows the conversation saved with a newly loaded simulator file; proposals of the previous file are dropped.</summary>
    public void RestoreConversation(AiConversationState? state)
    {
        NewChat();
        mTools.ResetSession();
        AiAgentGridEditors.Register(mSettings(), this);
        UpdateMcp();
        UpdateView();
        if (state == null) return;
        mConversationId = state.ConversationId ?? mConversationId;
        mHadSharedContext = state.HadSharedContext;
        foreach (var message in JArray.Parse(state.TranscriptJson ?? "[]")) Add((string?)message["who"] ?? "", (string?)message["body"] ?? "");
        try
        {
            if (state.Provider != mSettings().AI_Provider.ToString()) throw new ArgumentException("The saved conversation was with " + state.Provider + ".");
            if (!string.IsNullOrEmpty(state.HistoryJson)) mClient.ImportHistory(state.HistoryJson);
        }
        catch (Exception error) { Add("AI Agent", error.Message + " New messages start a fresh context."); }
    }
    #endregion

    #region Attachments and proposals
    internal void AddAttachments(string[] paths)
    {
        try
        {
            foreach (string path in paths)
            {
                if (mAttachments.Count >= 5) throw new ArgumentException("Attach at most five reference files.");
                mAttachments.Add(new AiProviderClient.ReferenceAttachment(path, File.ReadAllBytes(path)));
            }
        }
        catch (Exception error) { Add("AI Agent", "Attach files: " + error.Message); }
        UpdateView();
    }

    /// <summary>Applies or rejects a pending proposal; an apply that fails is reported and stays pending.</summary>
    internal void Review(AiAgentTools.Proposal proposal, bool apply)
    {
        try
        {
            if (apply) mTools.Apply(proposal); else mTools.Reject(proposal);
            Add("AI Agent", (apply ? "Applied: " : "Rejected: ") + proposal);
            if (apply) ConfigurationEdited?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception error) { Add("AI Agent", "Could not apply " + proposal + ": " + error.Message); }
    }

    internal void Undo()
    {
        try { mTools.Undo(); Add("AI Agent", "Undid the last applied agent edit."); ConfigurationEdited?.Invoke(this, EventArgs.Empty); }
        catch (Exception error) { Add("AI Agent", "Could not undo: " + error.Message); }
    }
    #endregion

    #region Configuration
    /// <summary>The key for the selected provider: the one entered this session, else the stored one where keys are remembered.</summary>
    private string Key()
    {
        var settings = mSettings();
        if (settings.AI_ApiKey.Length == 0 && settings.AI_RememberKey) settings.AI_ApiKey = AiKeyVault.Load(settings.AI_Provider);
        return settings.AI_ApiKey;
    }

    /// <summary>Acts on a changed AI_* setting (from the settings grid or this window).</summary>
    public void ApplyConfiguration(string propertyName)
    {
        var settings = mSettings();
        AiAgentGridEditors.Register(settings, this);
        if (propertyName == nameof(AiConfiguration.AI_ApiKey))
        {
            if (settings.AI_RememberKey && settings.AI_ApiKey.Length > 0) AiKeyVault.Save(settings.AI_Provider, settings.AI_ApiKey);
            else if (!settings.AI_RememberKey) AiKeyVault.Forget(settings.AI_Provider);
        }
        else if (propertyName == nameof(AiConfiguration.AI_Provider))
        {
            settings.AI_ApiKey = "";
            settings.AI_Model = AiModelPreferences.Load(settings.AI_Provider);
            mClient.Clear();
            if (mMessages.Count > 0) Add("AI Agent", "Provider changed to " + settings.AI_Provider + "; new messages start a fresh context.");
        }
        else if (propertyName == nameof(AiConfiguration.AI_Model)) AiModelPreferences.Save(settings.AI_Provider, settings.AI_Model);
        UpdateMcp();
        UpdateView();
    }

    public void NotifyConfigurationChanged()
    {
        UpdateView();
        ConfigurationChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Models the key offers for the selected provider (ChatGPT: the recommended ones among them).</summary>
    public async Task<string[]> GetModelsAsync(CancellationToken cancellation)
    {
        var provider = mSettings().AI_Provider;
        string[] models = await mClient.ListModelsAsync(provider, Key(), cancellation);
        return await mClient.RecommendedModelsAsync(provider, models, cancellation);
    }

    private void Edit(string propertyName, Action<CommunicationSimulatorSettings> change)
    {
        try
        {
            change(mSettings());
            ApplyConfiguration(propertyName);
            ConfigurationEdited?.Invoke(this, EventArgs.Empty);
            ConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception error) { SetActivity(error.Message); UpdateView(); }
    }

    private void UpdateView()
    {
        var settings = mSettings();
        mFilling = true;
        mProvider.SelectedIndex = (int)settings.AI_Provider;
        mModel.Text = settings.AI_Model;
        mFilling = false;
        mClearAttachments.Text = mAttachments.Count == 0 ? "No attachments" : "Remove " + string.Join(", ", mAttachments.Select(a => a.Name));
        mClearAttachments.Enabled = mAttachments.Count > 0;
        object? selected = mProposals.SelectedItem;
        mProposals.Items.Clear();
        mProposals.Items.AddRange(mTools.Pending.ToArray());
        if (selected != null && mProposals.Items.Contains(selected)) mProposals.SelectedItem = selected;
        else if (mProposals.Items.Count > 0) mProposals.SelectedIndex = 0;
        else mPreview.Clear();
        mApply.Enabled = mReject.Enabled = mProposals.Items.Count > 0;
        mUndo.Enabled = mTools.CanUndo;
    }

    private void OnUi(Action action)
    {
        if (InvokeRequired) BeginInvoke(action); else action();
    }
    #endregion

    #region MCP bridge
    /// <summary>Pipe the MCP bridge listens on: the same for this executable folder across restarts (under Mono a Unix
    /// socket, /tmp/CoreFxPipe_&lt;name&gt;). It speaks MCP's JSON-RPC, one message a line.</summary>
    internal static string McpPipeName => "CommunicationSimulator.MCP." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(AppDomain.CurrentDomain.BaseDirectory.ToLowerInvariant()))).Substring(0, 16);

    private void UpdateMcp()
    {
        if (mSettings().AI_AllowMcp == (mMcp != null)) return;
        if (mMcp != null) { mMcp.Cancel(); mMcp = null; return; }
        var stop = mMcp = new CancellationTokenSource();
        _ = Task.Run(() => ServeMcpAsync(stop.Token));
    }

    private async Task ServeMcpAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeServerStream(McpPipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                using (stop.Register(pipe.Dispose)) await pipe.WaitForConnectionAsync(stop);
                using var reader = new StreamReader(pipe, new UTF8Encoding(false));
                using var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                using (stop.Register(pipe.Dispose))
                    while (await reader.ReadLineAsync() is string line)
                        if (line.Trim().Length > 0 && McpAnswer(line) is JObject answer) await writer.WriteLineAsync(answer.ToString(Newtonsoft.Json.Formatting.None));
            }
            catch (Exception error) when (error is IOException || error is ObjectDisposedException || error is OperationCanceledException) { }
        }
    }

    /// <summary>One JSON-RPC request: initialize, ping, tools/list (AiAgentTools.Schemas) and tools/call (CallMcp).</summary>
    private JObject? McpAnswer(string line)
    {
        JObject request;
        try { request = JObject.Parse(line); }
        catch (Newtonsoft.Json.JsonException) { return new JObject { ["jsonrpc"] = "2.0", ["id"] = null, ["error"] = new JObject { ["code"] = -32700, ["message"] = "Parse error" } }; }
        if (request["id"] == null) return null;
        JObject result;
        switch ((string?)request["method"])
        {
            case "initialize":
                result = new JObject { ["protocolVersion"] = request["params"]?["protocolVersion"] ?? "2025-06-18", ["capabilities"] = new JObject { ["tools"] = new JObject() },
                    ["serverInfo"] = new JObject { ["name"] = "CommunicationSimulator", ["version"] = GetType().Assembly.GetName().Version.ToString() } };
                break;
            case "ping": result = new JObject(); break;
            case "tools/list": result = new JObject { ["tools"] = AiAgentTools.Schemas() }; break;
            case "tools/call":
                string name = (string?)request["params"]?["name"] ?? "";
                var args = request["params"]?["arguments"] as JObject ?? new JObject();
                try
                {
                    JObject value = InvokeRequired ? (JObject)Invoke(new Func<JObject>(() => mTools.CallMcp(name, args))) : mTools.CallMcp(name, args);
                    result = new JObject { ["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = value.ToString(Newtonsoft.Json.Formatting.None) }), ["isError"] = false };
                }
                catch (Exception error) { result = new JObject { ["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = error.GetBaseException().Message }), ["isError"] = true }; }
                break;
            default:
                return new JObject { ["jsonrpc"] = "2.0", ["id"] = request["id"], ["error"] = new JObject { ["code"] = -32601, ["message"] = "Method not found" } };
        }
        return new JObject { ["jsonrpc"] = "2.0", ["id"] = request["id"], ["result"] = result };
    }

    /// <summary>Shows how an MCP client reaches the bridge.</summary>
    public void ShowMcpSetup()
    {
        bool mono = Type.GetType("Mono.Runtime") != null;
        string address = mono ? Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + McpPipeName) : @"\\.\pipe\" + McpPipeName;
        string text = "MCP bridge: " + (mSettings().AI_AllowMcp ? "on" : "off (enable Settings > AI Agent > Allow MCP agents)") + "\r\n\r\n" +
            (mono ? "Unix socket: " : "Named pipe: ") + address + "\r\n\r\nMessages are MCP JSON-RPC 2.0, one per line (initialize, tools/list, tools/call). " +
            "For a client that starts a stdio server, use a relay command, e.g.\r\n" +
            (mono ? "socat STDIO UNIX-CONNECT:" + address : "a pipe-to-stdio relay for " + address) +
            "\r\n\r\nTools follow this file's permissions: proposals need review unless auto accept is on; device actions need Allow AI device control.";
        using var dialog = new Form { Text = "MCP setup", Width = 620, Height = 300, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false };
        dialog.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, Text = text });
        dialog.ShowDialog(this);
    }
    #endregion
}
