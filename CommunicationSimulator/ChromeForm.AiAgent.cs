/*
 * Connects an AI agent window to the main simulator form by giving it callbacks that read and
 * change the live settings, script code, device commands, auto responses and global variables, and
 * that report whether any connection is busy. Script activation and auto response refresh return
 * undo actions, so the agent can roll back a change that is later rejected. Device tools are
 * chosen by name and cover status, reading output, connecting, disconnecting and sending text. The
 * rest of the code adds menu entries for the strip chart, the EtherCAT master and sniffer, and the
 * web sniffer. It also feeds live EtherCAT signal samples into the variable graph recorder and
 * handles web sniffer shutdown when the form closes.
 */
using CommunicationsHandlerSystem;
using CommunicationSimulator.Properties;
using Common;
using Common_DataTypes;
using Common_UI;
using FilterHandlerSystem;
using EtherCatCommunication;
using System;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;
using MessageHandlerSystem;
using ScriptingHandlerSystem;
using System.CodeDom.Compiler;

namespace CommunicationSimulator
{
    public partial class ChromeForm : Form
    {
        /// <summary>
        /// Builds the AiAgentTools callback set and the agent window, then inserts an "AI Agent"
        /// menu item. The tools are passed by position, so changing their order here changes what
        /// each callback means to the agent.
        /// </summary>
        void ConstructAiAgent()
        {
            // The settings and script text are read through lambdas rather than captured values.
            // This way the agent always sees the current objects, even after mSimulatorSettings is
            // replaced by a newly loaded file.
            var tools = new AiAgentTools(
                () => mSimulatorSettings,
                () => mScriptingSystemEditorDockableWindow.ScriptCode,
                code =>
                {
                    // Writes the script to both the editor and the persisted settings so the two
                    // stay in step, then marks the document dirty. This does not compile or
                    // activate the script; AiActivateScript does that.
                    mScriptingSystemEditorDockableWindow.ScriptCode = code;
                    mSimulatorSettings.ScriptingCode.ScriptCode = code;
                    SetDirtyFlag();
                },
                () =>
                {
                    // Runs after the agent changes mSimulatorSettings and pushes each
                    // settings-derived value back into the UI. It covers both communications
                    // handlers (channels 1 and 2), the filter system, the toolbar, the sequence
                    // selection and the web sniffer.
                    HideOrExposePropertyGridSections();
                    UpdateSupportSystemsWithCurrentSettings(mCommunicationsHandler1,
                        false, 1);
                    UpdateSupportSystemsWithCurrentSettings(mCommunicationsHandler2,
                        false, 2);
                    mFilterHandlerSystem.FilterSystemMode = mSimulatorSettings.FilteringMode;
                    mEditFiltersDockableWindow.FilterSystemMode = mSimulatorSettings.FilteringMode;
                    mCommunicationsDockableWindow.FilterOutputWindowToolBarButton.Checked =
                        mSimulatorSettings.FilterSystemEnabled;
                    mCommunicationsDockableWindow.RepeatDelayTextbox.Text =
                        mSimulatorSettings.RepeatValue.ToString(System.Globalization.CultureInfo.CurrentCulture);
                    mSequenceHandler.SelectedSeqIndex = mSimulatorSettings.SelectedSeqIndex;
                    SyncWebSnifferSettings();
                    mSimulatorSettingsPropertyGrid.Refresh();
                    SetDirtyFlag();
                },
                () => OpcUaActive || FdxActive || ModbusActive || mCommunicationsHandler1.PortsAlreadyOpen ||
                    mCommunicationsHandler2.PortsAlreadyOpen || !toolStripButtonOpenConnect.Enabled ||
                    (webSniffer?.ProxyRunning ?? false),
                () =>
                {
                    // Device command edits made by the agent are pushed to both the command editor
                    // and the commands tool window.
                    mDeviceCommandEditorDockableWindow.DeviceCommands = mSimulatorSettings.Device_Commands;
                    mDeviceCommandsToolDockableWindow.Commands = mSimulatorSettings.Device_Commands;
                    SetDirtyFlag();
                },
                AiActivateScript,
                AiDeviceCall,
                AiRefreshAutoResponses,
                () => new Newtonsoft.Json.Linq.JArray(mGlobalVariables.Select(v => new Newtonsoft.Json.Linq.JObject
                {
                    ["name"] = v.Name,
                    ["value"] = v.Value
                })),
                () =>
                {
                    // Refuses AI changes while the Auto Response Editor holds unapplied edits, so
                    // those edits are not overwritten behind the user's back.
                    if (mMessageHandler.are.HasUnappliedChanges)
                    {
                        throw new InvalidOperationException(
                            "Apply or discard current Auto Response Editor edits before applying AI changes.");
                    }
                },
                AiModuleCall);

            // The window also gets a settings getter rather than the object itself, so it follows
            // settings swaps.
            mAiAgentWindow = new AiAgentWindow(tools, () => mSimulatorSettings);
            mAiAgentWindow.ConfigurationChanged += (_, __) => mSimulatorSettingsPropertyGrid.Refresh();
            mAiAgentWindow.ConfigurationEdited += (_, __) => SetDirtyFlag();
            // Records which settings object owns the current conversation. BindAiConversation
            // compares against this by reference to detect a swap.
            mAiConversationSession = mSimulatorSettings;
            mAiAgentWindow.ConversationChanged += (_, __) =>
            {
                var state = mAiAgentWindow.CaptureConversation();
                // When there was no conversation before and none now, the early return keeps the
                // dirty flag from being set for nothing.
                if (state == null && mSimulatorSettings.AiConversation == null)
                    return;
                mSimulatorSettings.AiConversation = state;
                SetDirtyFlag();
            };
            var agentMenu = new ToolStripMenuItem("AI Agent")
            {
                Name = "toolStripMenuItem_AiAgent",
                ToolTipText = "Open the AI Agent chat and simulator tools",
                Image = mAiAgentWindow.AgentImage
            };
            // Ensures the agent window is docked and shown, then activates it. ShowAiAgent itself
            // ends by activating the communications window.
            agentMenu.Click += (_, __) =>
            {
                ShowAiAgent();
                mAiAgentWindow.Activate();
            };
            // Places the item just after the auto response script editor entry. If that entry is
            // absent, IndexOf returns -1 and the item goes at index 0.
            var insertIndex = toolStripSplitButton1.DropDownItems.IndexOf(toolStripButton_AutoresponseScriptEditor);
            toolStripSplitButton1.DropDownItems.Insert(insertIndex + 1, agentMenu);
        }

        /// <summary>
        /// Reloads init variables and auto responses from settings into the message handler, its
        /// engine and the init variables window, then applies each init value. It returns an action
        /// that rebuilds mGlobalVariables from a snapshot taken first. If any step throws, it runs
        /// that restore itself and rethrows.
        /// </summary>
        Action AiRefreshAutoResponses()
        {
            // The snapshot holds new AutoResponseStaticVariable objects built from the current
            // entries, and restore builds another fresh set from them.
            var before = mGlobalVariables.Select(v => new AutoResponseStaticVariable(v)).ToArray();
            Action restore = () =>
            {
                mGlobalVariables.Clear();
                foreach (var v in before)
                    mGlobalVariables.Add(new AutoResponseStaticVariable(v));
            };
            try
            {
                mIntiVariables = mSimulatorSettings.InitVariableValues;
                mMessageHandler.IntiVariables = mIntiVariables;
                mMessageHandler.AutoResponseLines = mSimulatorSettings.Autoresponses;
                mMessageHandler.are.AutoResponseLines = mSimulatorSettings.Autoresponses;
                mMessageHandler.are.IntiVariables = mIntiVariables;
                mInitVariablesDockableWindow.InitVariables = mIntiVariables;
                mInitVariablesDockableWindow.Init();
                // busy is forced true while the init values are applied and put back to its prior
                // value in finally. An outer busy state therefore survives, even when
                // SetVariableValue throws.
                var wasBusy = busy;
                busy = true;
                try
                {
                    foreach (var v in mIntiVariables)
                        mMessageHandler.SetVariableValue(v.Name, v.Value);
                }
                finally
                {
                    busy = wasBusy;
                }
                SetDirtyFlag();
                return restore;
            }
            catch
            {
                restore();
                throw;
            }
        }

        void ShowAiAgent()
        {
            // Shows the window only when it was never docked or is hidden. It joins the
            // communications window's pane as a tab when that pane exists, and otherwise opens as
            // a document in dockPanel1.
            if (mAiAgentWindow.DockPanel == null || mAiAgentWindow.IsHidden)
            {
                if (mCommunicationsDockableWindow.Pane != null)
                    mAiAgentWindow.Show(mCommunicationsDockableWindow.Pane, null);
                else
                    mAiAgentWindow.Show(dockPanel1, DockState.Document);
            }
            mCommunicationsDockableWindow.Activate();
        }

        /// <summary>
        /// Called when settings may have been replaced. It does nothing before the agent window
        /// exists or when the same settings object is still bound. Otherwise it loads the stored
        /// conversation of the new settings into the window.
        /// </summary>
        void BindAiConversation()
        {
            if (mAiAgentWindow == null || ReferenceEquals(mAiConversationSession, mSimulatorSettings))
                return;
            mAiConversationSession = mSimulatorSettings;
            mAiAgentWindow.RestoreConversation(mSimulatorSettings.AiConversation);
        }

        /// <summary>
        /// Wraps activation so any failure is logged as a warning and rethrown to the agent.
        /// mCompiledScript changes only at the end of AiActivateScriptCore, so a throw leaves the
        /// old script running.
        /// </summary>
        Action AiActivateScript(string code)
        {
            try
            {
                return AiActivateScriptCore(code);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write("WARN", "AI scripting", "Activation failed; previous script retained", ex);
                throw;
            }
        }

        /// <summary>
        /// Compiles, validates and instantiates the script, and only then swaps it into the form
        /// and the message handler. The returned action restores the previous script and undoes the
        /// editor's applied marking.
        /// </summary>
        Action AiActivateScriptCore(string code)
        {
            var result = ScriptingHandlerSystem.ScriptingHelpers.CompileScript(code,
                mAllowDebug, mAppTempFolderCurrentInstancePath);
            // Only real errors, not warnings, go into the message, one per line as "Line N: text".
            if (result.Errors.HasErrors)
            {
                throw new InvalidOperationException("Script compilation failed; previous active script retained.\r\n" +
                    string.Join("\r\n", result.Errors.Cast<CompilerError>()
                        .Where(e => !e.IsWarning)
                        .Select(e => "Line " + e.Line + ": " + e.ErrorText)));
            }
            var type = result.CompiledAssembly.GetType("SimulatorScripting");
            AiScriptingReference.ValidateScriptContract(type);
            // Some settings need specific script methods. For example, Receive_End_Mode
            // PACKET_RECEIVED requires a PacketReceived method, while other modes add null, which
            // the Where drops.
            foreach (var required in new[]
            {
                mSimulatorSettings.Receive_End_Mode == ReceiveTermMode.PACKET_RECEIVED ? "PacketReceived" : null,
                mSimulatorSettings.Send_Box_Converter == SendBoxConverter.SECOND ? "SendBoxConverter" : null,
                mSimulatorSettings.Message_Window_Converter == MessageWindowConverter.SECOND ? "MessageWindowConverter" : null
            }.Where(n => n != null))
            {
                // Type.GetMethod(string) finds only public methods, so a private callback fails
                // this check.
                if (type.GetMethod(required) == null)
                    throw new InvalidOperationException("Current simulator settings require script callback " + required + ".");
            }
            object script;
            try
            {
                // A constructor exception inside the script is wrapped with its innermost message;
                // a null instance becomes the "must define" error.
                script = ScriptingHandlerSystem.ScriptingHelpers.CreateScriptInstance(result, "SimulatorScripting") ??
                    throw new InvalidOperationException("Script must define SimulatorScripting.");
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Script initialization failed; previous active script retained. " +
                    ex.GetBaseException().Message, ex);
            }
            // The previous instance is captured before the swap so the undo action can put it back
            // in both places.
            var previous = mCompiledScript;
            mCompiledScript = script;
            mMessageHandler.CompiledScript = script;
            var undoEditor = mScriptingSystemEditorDockableWindow.MarkScriptApplied(result);
            DiagnosticLog.Write("INFO", "AI scripting", "Script validated and activated");
            return () =>
            {
                mCompiledScript = previous;
                mMessageHandler.CompiledScript = previous;
                undoEditor();
            };
        }

        /// <summary>
        /// Device tools are chosen by name. Status, read and disconnect work in any mode, while
        /// connect and send_text are gated by the communication mode. Unknown names end in
        /// ArgumentException.
        /// </summary>
        Newtonsoft.Json.Linq.JObject AiDeviceCall(string name, Newtonsoft.Json.Linq.JObject args)
        {
            if (name == "connection_status")
                return AiConnectionStatus();
            if (name == "read_messages")
            {
                // Defaults to 16000 characters. The argument must be a JSON integer that fits in
                // int and lies between 1 and 50000.
                var max = 16000;
                if (args["maxCharacters"] != null)
                {
                    if (args["maxCharacters"].Type != Newtonsoft.Json.Linq.JTokenType.Integer ||
                        !int.TryParse(args["maxCharacters"].ToString(), out max))
                        throw new System.ArgumentException("maxCharacters must be an integer.");
                }
                if (max < 1 || max > 50000)
                    throw new System.ArgumentException("maxCharacters must be 1-50000.");
                var whole = mCommunicationsDockableWindow.OutputWindow.Text;
                // Keeps the last max characters: with 20000 characters and max 16000,
                // Substring(4000) returns the final 16000 and truncated is true. With 100
                // characters, Substring(0) returns all of them.
                var text = whole.Substring(Math.Max(0, whole.Length - max));
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["text"] = text,
                    ["totalCharacters"] = whole.Length,
                    ["truncated"] = whole.Length > max,
                    ["paused"] = mCommunicationsDockableWindow.Paused,
                    ["messageConverter"] = mSimulatorSettings.Message_Window_Converter.ToString(),
                    ["showWhitespace"] = mSimulatorSettings.Show_Whitespace,
                    ["capturedUtc"] = DateTime.UtcNow.ToString("o"),
                    ["connection"] = AiConnectionStatus()
                };
            }
            if (name == "disconnect")
            {
                // A running web proxy is stopped as a background module job. Otherwise all
                // communications are closed and the status is returned right away.
                if (webSniffer.ProxyRunning)
                {
                    return StartModuleJob("web_sniffer", () => webSniffer.StopProxyAsync(), null);
                }
                CloseAllCommunications();
                return AiConnectionStatus();
            }
            // The EtherCAT master feature flag is checked before connect or send, so a disabled
            // master mode cannot be used from the agent.
            var mode = mSimulatorSettings.Communication_Type;
            if (mode == CommunicationType.EtherCAT_Master && !ApplicationFeatures.EtherCatMasterEnabled)
                throw new InvalidOperationException("The selected communication feature is disabled in application settings.");
            if (name == "connect")
            {
                if (IsOpcUaMode) throw new InvalidOperationException("Connect OPC UA from its dedicated window. Typed OPC UA AI tools are not available yet.");
                if (IsModbusMode) throw new InvalidOperationException("Connect Modbus from its dedicated window. Typed Modbus AI tools are not available yet.");
                if (mode == CommunicationType.Web)
                {
                    SyncWebSnifferSettings();
                    return StartModuleJob("web_sniffer", () => StartWebSnifferMode(), null);
                }
                // When a connection is already open or the connect button is disabled, it returns
                // the current status instead of opening again.
                if (mCommunicationsHandler1.PortsAlreadyOpen || !toolStripButtonOpenConnect.Enabled)
                    return AiConnectionStatus();
                // Activates the editor's script before opening, so a compile failure throws here
                // and no connection is attempted. The script is then persisted to settings.
                AiActivateScript(mScriptingSystemEditorDockableWindow.ScriptCode);
                mSimulatorSettings.ScriptingCode.ScriptCode = mScriptingSystemEditorDockableWindow.ScriptCode;
                SetupAndOpenCommunications(false);
                return AiConnectionStatus();
            }
            if (name == "send_text")
            {
                if (IsModbusMode)
                    throw new InvalidOperationException("Use typed requests in the dedicated Modbus Client window.");
                if (IsOpcUaMode)
                    throw new InvalidOperationException("Use typed writes in the dedicated OPC UA window.");
                if (mode == CommunicationType.CAN_Simulation || mode == CommunicationType.CAN_Replay ||
                    mode == CommunicationType.EtherCAT_Sniffer || mode == CommunicationType.CAN_Monitor_Receive_Only)
                    throw new InvalidOperationException("This mode requires CAN frame sends or passive capture; generic text sending is unavailable.");
                // text must be a JSON string of 1 to 10000 characters, and the device must show an
                // enabled Send button with open ports.
                if (!(args["text"]?.Type == Newtonsoft.Json.Linq.JTokenType.String))
                    throw new System.ArgumentException("text must be a string.");
                var text = (string)args["text"];
                if (string.IsNullOrEmpty(text) || text.Length > 10000) throw new System.ArgumentException("Provide 1-10000 characters.");
                if (!mCommunicationsDockableWindow.SendButton.Enabled || !mCommunicationsHandler1.PortsAlreadyOpen)
                    throw new InvalidOperationException("Device is not ready to send. Connect and check connection_status first.");
                mCommunicationsDockableWindow.SendText.Text = text;
                // MITM buffer mode sends from source 2, and all other modes from source 1.
                var source = IsMitmBufferMode ? 2 : 1;
                var submitted = CommunicationsFormSendToDevice(text, source);
                if (!submitted)
                    throw new InvalidOperationException("Send rejected by the configured converter. Check the Message Window.");
                // The result only confirms submission. deviceAcknowledged is always false, so the
                // caller must read messages to see the reply.
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["submitted"] = true,
                    ["deviceAcknowledged"] = false,
                    ["queuedUntilResponse"] = mCommunicationsHandler1.QueueSendsUntilReponse,
                    ["connection"] = AiConnectionStatus(),
                    ["note"] = "Submitted once using the configured converter and terminators. Read device responses to verify; do not blindly retry."
                };
            }
            throw new System.ArgumentException("Unknown device tool.");
        }

        /// <summary>
        /// Stops any earlier capture first so only one LiveProcessCapture feeds the recorder. It
        /// then loads the ESI catalog and starts a new capture whose samples go to the variable
        /// graph.
        /// </summary>
        void StartEtherCatSignals()
        {
            StopEtherCatSignals();
            etherCatSnifferWindow?.BeginCapture();
            var recorder = mVariableGraphWindow.Recorder;
            EsiCatalog catalog;
            // For a blank or default "ESI" folder, it makes sure the folder exists beside the
            // executable. IO and access errors are logged to the communications window and do not
            // stop the capture.
            if (string.IsNullOrWhiteSpace(mSimulatorSettings.EtherCAT_Sniffer_ESI_Folder) ||
                mSimulatorSettings.EtherCAT_Sniffer_ESI_Folder == "ESI")
            {
                try { Directory.CreateDirectory(EsiCatalog.ResolveFolder(
                    "ESI", ExecutableDirectory)); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                { mCommunicationsDockableWindow.AppendTextToLog("Could not create ESI folder: " + ex.Message + Environment.NewLine); }
            }
            catalog = EsiCatalog.Load(mSimulatorSettings.EtherCAT_Sniffer_ESI_Folder, ExecutableDirectory);
            // offset maps capture time onto the recorder's timeline. When the recorder's
            // Generation changes, offset is recomputed so the current sample lands at the
            // recorder's elapsed time: with elapsed 12.5 and sample.Seconds 2.0, offset becomes
            // 10.5.
            double offset = recorder.ElapsedSeconds;
            long generation = recorder.Generation;
            liveEtherCatSignals = new LiveProcessCapture(catalog, (signal, sample) =>
            {
                if (generation != recorder.Generation)
                {
                    generation = recorder.Generation;
                    offset = recorder.ElapsedSeconds - sample.Seconds;
                }
                recorder.AddNamedProcessSample(signal.Name, sample, offset, signal.ShortName);
            }, frame => recorder.ProcessBoundary(frame.CaptureUtc), message =>
            {
                try
                {
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new Action(() =>
                        {
                            if (!IsDisposed)
                                mCommunicationsDockableWindow.AppendTextToLog(
                                    message + Environment.NewLine);
                        }));
                }
                catch (InvalidOperationException) { }
            });
            // At most 20 ESI catalog warnings are written to the log.
            foreach (var warning in catalog.Warnings.Take(20))
                mCommunicationsDockableWindow.AppendTextToLog("ESI: " + warning + Environment.NewLine);
        }

        void StopEtherCatSignals()
        {
            // Interlocked.Exchange clears the field atomically, so only one caller gets and
            // disposes a given capture; a null result means nothing was running.
            var capture = System.Threading.Interlocked.Exchange(ref liveEtherCatSignals, null);
            if (capture == null) return;
            capture.Dispose();
            // The capture's signals are handed to the sniffer window after disposal, and the
            // recorder is given a boundary at the stop time.
            etherCatSnifferWindow?.RetainSignals(capture.Snapshot());
            mVariableGraphWindow?.Recorder.ProcessBoundary(DateTime.UtcNow);
        }

        void ConstructVariableGraph()
        {
            mVariableGraphWindow = new VariableGraphWindow(mGlobalVariables);
            // The graph window loads the ESI catalog on demand from the folder that is current at
            // that moment.
            mVariableGraphWindow.LoadEsiCatalog = () => EsiCatalog.Load(
                mSimulatorSettings.EtherCAT_Sniffer_ESI_Folder, ExecutableDirectory);
            var stripChartMenuItem = new ToolStripMenuItem("Strip Chart", Resources.StripChart)
            {
                Name = "toolStripMenuItem_VariableGraph",
                ToolTipText = "Strip Chart: plot local variable assignments over time."
            };
            stripChartMenuItem.Click += (sender, e) => ShowVariableGraph();

            var masterMenu = new ToolStripMenuItem("EtherCAT Master",
                CreateEtherCatMenuIcon(false))
            {
                Name = "toolStripMenuItem_EtherCatMaster",
                ToolTipText = "Open EtherCAT Master to configure and operate a dedicated EtherCAT line."
            };
            var snifferMenu = new ToolStripMenuItem("EtherCAT Sniffer",
                CreateEtherCatMenuIcon(true))
            {
                Name = "toolStripMenuItem_EtherCatSniffer",
                ToolTipText = "Open the dockable EtherCAT Sniffer to capture frames, monitor signals and record sessions."
            };
            masterMenu.Click += (_, _) =>
            {
                if (SelectEtherCatMode(CommunicationType.EtherCAT_Master))
                    ShowEtherCatMaster();
            };
            snifferMenu.Click += (_, _) =>
            {
                if (!SelectEtherCatMode(CommunicationType.EtherCAT_Sniffer))
                    return;
                ShowEtherCatSniffer();
            };
            // The EtherCAT entries go right after the CAN windows menu. The master item is
            // inserted only when its feature is enabled, and the index is bumped so the sniffer
            // follows it.
            var insertIndex = toolStripSplitButton1.DropDownItems.IndexOf(
                toolStripMenuItem_CanWindowsMenu) + 1;
            if (ApplicationFeatures.EtherCatMasterEnabled)
                toolStripSplitButton1.DropDownItems.Insert(insertIndex++, masterMenu);
            toolStripSplitButton1.DropDownItems.Insert(insertIndex, snifferMenu);
            var traceIndex = toolStripSplitButton1.DropDownItems.IndexOf(toolStripButton_MessageTracer) + 1;
            toolStripSplitButton1.DropDownItems.Insert(traceIndex, stripChartMenuItem);
            // On form disposal, capture stops and the graph window and icon bitmaps are freed. The
            // master item is disposed directly only when it was never inserted into the menu.
            Disposed += (sender, e) =>
            {
                StopEtherCatSignals();
                mVariableGraphWindow.Dispose();
                masterMenu.Image?.Dispose();
                snifferMenu.Image?.Dispose();
                if (!ApplicationFeatures.EtherCatMasterEnabled) masterMenu.Dispose();
            };
        }

        static System.Drawing.Bitmap CreateEtherCatMenuIcon(bool sniffer)
        {
            return PikaIcons.Create(sniffer ? "role-sniffer" : "role-client", 16);
        }

        void ShowVariableGraph()
        {
            mVariableGraphWindow.Show(dockPanel1);
            mVariableGraphWindow.Activate();
        }

        /// <summary>
        /// Returns true when the mode is already selected or was switched. A switch is refused,
        /// with a message, while any connection, proxy or proxy operation is active, or when the
        /// master feature is off.
        /// </summary>
        bool SelectEtherCatMode(CommunicationType type)
        {
            if (type == CommunicationType.EtherCAT_Master && !ApplicationFeatures.EtherCatMasterEnabled)
                return false;
            if (mSimulatorSettings.EffectiveCommunicationType == type)
                return true;
            if (!toolStripButtonOpenConnect.Enabled || mCommunicationsHandler1.PortsAlreadyOpen ||
                mCommunicationsHandler2.PortsAlreadyOpen || webSniffer.ProxyRunning || webSniffer.OperationRunning)
            {
                MessageBox.Show(this, "Disconnect communications and stop the proxy before changing the EtherCAT mode.",
                    "EtherCAT", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            // After a switch, the CAN windows are hidden, buffer warnings are reset and the
            // property grid sections are re-shown for the new mode before refreshing.
            mSimulatorSettings.Communication_Type = type;
            HideAllCanWindows();
            ResetBufferWarnings();
            HideOrExposePropertyGridSections();
            mSimulatorSettingsPropertyGrid.Refresh();
            SetDirtyFlag();
            return true;
        }

		void SyncWebSnifferSettings()
		{
			// Builds a fresh sniffer configuration from the port, hosts, body capture and Windows
			// proxy settings each time it is called.
			webSniffer.ApplyConfiguration(new WebHttpClient.WebSnifferWindow.Configuration(
				mSimulatorSettings.WebSniffer_Port, mSimulatorSettings.WebSniffer_Hosts,
				mSimulatorSettings.WebSniffer_CaptureBodies, mSimulatorSettings.WebSniffer_WindowsProxy));
		}

		internal void ShowWebSniffer()
		{
			// Settings are pushed only while the proxy is stopped, so opening the window does not
			// reconfigure a running proxy.
			if (!webSniffer.ProxyRunning)
			{
				SyncWebSnifferSettings();
			}
			webSniffer.Show(dockPanel1);
		}

		async Task StartWebSnifferMode()
		{
			// After StartAsync, a proxy that is still not running counts as a failure, and the
			// sniffer's State text becomes the exception message.
			await webSniffer.StartAsync();
			if (!webSniffer.ProxyRunning)
				throw new InvalidOperationException(webSniffer.State);
		}

		void ConstructWebSniffer()
		{
			webSniffer = new WebHttpClient.WebSnifferWindow(OpenRecordingFolder, Resources.gotofolder);
			webSniffer.SessionActivity += text => mCommunicationsDockableWindow.AppendTextToLog(
				"Web Sniffer: " + text + Environment.NewLine);
			// Only in Web mode does the sniffer drive the toolbar. Connect is enabled only when
			// the proxy is idle, and Disconnect only when it is running with no operation in
			// progress.
			webSniffer.SessionChanged += () =>
			{
				if (mSimulatorSettings.Communication_Type == CommunicationType.Web)
				{
					toolStripButtonOpenConnect.Enabled = !webSniffer.ProxyRunning && !webSniffer.OperationRunning;
					toolStripButtonCloseDisconnect.Enabled = webSniffer.ProxyRunning && !webSniffer.OperationRunning;
				}
			};
			var webToolMenu = new ToolStripMenuItem("Web Sniffer", Resources.web)
			{
				ToolTipText = "Open Web Sniffer to inspect local HTTP and HTTPS traffic with explicit debugging trust."
			};
			// The menu item goes right after the web client entry in that entry's parent dropdown.
			// When the parent is not a dropdown item, the null-conditional skips the whole
			// insertion.
			webToolMenu.Click += (_, _) => ShowWebSniffer();
			(webClientToolStripMenuItem1.OwnerItem as ToolStripDropDownItem)?.DropDownItems.Insert(
				(webClientToolStripMenuItem1.OwnerItem as ToolStripDropDownItem).DropDownItems.IndexOf(
					webClientToolStripMenuItem1) + 1, webToolMenu);
		}

		/// <summary>
		/// Handles form close while the sniffer is active. It yields, awaits shutdown, and on
		/// success sets snifferCloseReady and calls Close again; on failure it clears
		/// closeDecisionAccepted. snifferClosePending is true only while shutdown is awaited.
		/// </summary>
		async Task CompleteSnifferClose()
		{
			snifferClosePending = true;
			// Task.Yield lets the caller, such as the closing handler, return before the shutdown
			// work continues.
			await Task.Yield();
			bool closed = await webSniffer.ShutdownAsync();
			snifferClosePending = false;
			if (closed)
			{
				snifferCloseReady = true;
				Close();
			}
			else
			{
				closeDecisionAccepted = false;
			}
		}

		/// <summary>
		/// async void, so every exception is caught here. A failed shutdown or restart dismisses
		/// the elevation approval instead of reaching the caller.
		/// </summary>
		async void RestartElevated()
		{
			try
			{
				await webSniffer.ShutdownAsync();
				webSniffer.RestartElevated();
			}
			catch
			{
				webSniffer.DismissCompletedElevationApproval();
			}
		}

		/// <summary>
		/// Does nothing when the master feature is disabled; otherwise it makes sure the master
		/// window exists and shows it in the EtherCAT workspace.
		/// </summary>
		void ShowEtherCatMaster()
		{
			if (!ApplicationFeatures.EtherCatMasterEnabled)
				return;
			EnsureEtherCatMaster();
			ShowEtherCatWorkspace(etherCatMasterWindow);
		}

    }
}
