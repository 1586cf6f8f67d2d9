/*
 * Sets up and drives the simulator's main window. The constructor builds the settings object, a
 * UDP multicast handler for sharing variables, two device communications handlers, the CAN bus,
 * the repeat timers and every dockable window, and hooks the static Utilities events that scripts
 * raise. The EtherCAT master and sniffer windows are created only when first needed and their
 * fields are set back to null when they close, so the next request builds a fresh window. The
 * master pushes process samples into the variable graph recorder on one shared timeline. Help
 * entries open offline HTML pages, and changes to the settings are passed on to the CAN bus,
 * packet logging and the framing characters.
 */
using Common;
using Common_DataTypes;
using Common_UI;
using DynamicTypeDescriptor;
using Microsoft.Win32;
using Multimedia;
using NetStatHelperSystem;
using Newtonsoft.Json.Linq;
using ScriptingHandlerSystem;
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using System.Xml.Serialization;
using WeifenLuo.WinFormsUI.Docking;
using static CommunicationsHandlerSystem.CommunicationsHandler;
using Timer = System.Timers.Timer;
using static System.Collections.Specialized.BitVector32;

namespace CommunicationSimulator
{
    public partial class ChromeForm : Form
    {
        /// <summary>
        /// Throws when the EtherCAT master feature is disabled. The locals captured below belong to
        /// one window and live as long as it does, carrying timing state from one sample callback
        /// to the next.
        /// </summary>
        void EnsureEtherCatMaster()
        {
            if (!Common.ApplicationFeatures.EtherCatMasterEnabled)
                throw new InvalidOperationException("EtherCAT Master is disabled in application settings.");
            // An existing window is kept, so a repeat call neither rebuilds it nor resets the
            // captured timing state.
            if (etherCatMasterWindow != null) return;
            var graphRecorder = mVariableGraphWindow.Recorder;
            // elapsedOffset maps the master's sample seconds onto the recorder's elapsed time.
            // previousSeconds starts at -1 so a first sample with non-negative seconds is never
            // taken as a clock going backwards, and previousCycle starts at 0, which an unsigned
            // cycle count can never drop below.
            double elapsedOffset = graphRecorder.ElapsedSeconds, previousSeconds = -1;
            long generation = graphRecorder.Generation;
            ulong previousCycle = 0;
            // Arguments are the saved adapter id, a callback that stores a newly chosen adapter
            // and marks the settings dirty, a loader for the ESI catalog from the configured
            // folder relative to the executable, the cycle time, and the sink for process samples.
            etherCatMasterWindow = new EtherCatMasterWindow(mSimulatorSettings.EtherCAT_Master_Adapter,
                id => { mSimulatorSettings.EtherCAT_Master_Adapter = id; SetDirtyFlag(); },
                () => EtherCatCommunication.EsiCatalog.Load(mSimulatorSettings.EtherCAT_Master_ESI_Folder, ExecutableDirectory), mSimulatorSettings.EtherCAT_Master_CycleMilliseconds,
                (channels, sample) =>
                {
                    // A changed recorder generation means the recorder was reset, so the offset is
                    // re-anchored to place this sample at the recorder's current time. For
                    // example, recorder elapsed 12.5 and sample 3.0 give an offset of 9.5, so the
                    // sample plots at 12.5.
                    if (generation != graphRecorder.Generation) { generation = graphRecorder.Generation; elapsedOffset = graphRecorder.ElapsedSeconds - sample.Seconds; }
                    // Seconds or cycles going backwards means the master's clock restarted. A
                    // boundary is marked at the sample's UTC time and the offset is anchored
                    // again, so the new run does not overlap older points.
                    if (sample.Seconds < previousSeconds || sample.Cycles < previousCycle) { graphRecorder.ProcessBoundary(sample.Utc); elapsedOffset = graphRecorder.ElapsedSeconds - sample.Seconds; }
                    previousSeconds = sample.Seconds; previousCycle = sample.Cycles;
                    // Collects the short names that more than one channel shares; these get an
                    // index and subindex suffix so each graph alias stays unique.
                    var ambiguous = channels.GroupBy(c=>c.ShortName).Where(g=>g.Count()>1).Select(g=>g.Key).ToHashSet();
                    foreach (var c in channels) {
                        // For example, a shared name "Status" on index 0x6041, subindex 0 becomes
                        // the alias "Status-6041.00". A name used by only one channel stays as it
                        // is.
                        graphRecorder.SetAlias(c.DisplayName, c.ShortName + (ambiguous.Contains(c.ShortName) ? "-" + c.Index.ToString("X4") + "." + c.SubIndex.ToString("X2") : ""));
                        // An invalid sample is recorded with a NaN value and empty text instead of
                        // being decoded from the process image. The cycle count is cast to long to
                        // fit the diagnostic sample.
                        graphRecorder.AddProcessSample(c.DisplayName, new EtherCatCommunication.DiagnosticSample(sample.Seconds, sample.Utc, sample.Valid ? c.Numeric(sample.Image) : double.NaN, (long)sample.Cycles, sample.Valid ? c.Format(sample.Image) : "", null, c.SignalId), elapsedOffset);
                    }
                });
            etherCatMasterWindow.StatusMessage = text => mCommunicationsDockableWindow.AppendTextToLog("EtherCAT: " + text + Environment.NewLine);
            // These delegates read the settings each time they are called, so the window sees
            // later edits and not the values it had at construction.
            etherCatMasterWindow.ConfiguredAdapter = () => mSimulatorSettings.EtherCAT_Master_Adapter;
            etherCatMasterWindow.ConfiguredCycleMilliseconds = () => mSimulatorSettings.EtherCAT_Master_CycleMilliseconds;
            etherCatMasterWindow.WorkspaceBusyChanged += ShowSessionOnToolbar;
            // Clearing the field lets EnsureEtherCatMaster build a new window next time. The
            // boundary stops the next session's samples from joining this session's trace.
            etherCatMasterWindow.FormClosed += (_, _) => {
                etherCatMasterWindow = null;
                mVariableGraphWindow.Recorder.ProcessBoundary(DateTime.UtcNow);
                // Only in EtherCAT master mode does closing the window put the toolbar back into
                // its disconnected state and unlock the read-only properties.
                if (mSimulatorSettings.Communication_Type == CommunicationType.EtherCAT_Master) {
                    toolStripButtonOpenConnect.Enabled = toolStripButton_NewFile.Enabled = toolStripButton_Open.Enabled = true;
                    toolStripButtonCloseDisconnect.Enabled = false; SetConnectDisconnectReadonlys(false); mPropertyDockableWindow.Properties.Refresh();
                }
                // The flag is cleared before closing so this runs only once. BeginInvoke queues
                // Close to run after this FormClosed handler has returned.
                if (closeHostAfterEtherCatWindow && !IsDisposed) { closeHostAfterEtherCatWindow = false; BeginInvoke(new Action(Close)); }
            };
        }
        /// <summary>
        /// Hides every docked window except the selected one, the communications log, the AI agent
        /// and the properties. The log is shown first because its Pane becomes the main pane, which
        /// the AI agent and the selected window are then added to before the selected one is
        /// activated.
        /// </summary>
        void ShowEtherCatWorkspace(DockContent selected)
        {
            foreach (var content in dockPanel1.Contents.OfType<DockContent>().ToArray())
                if (content != selected && content != mCommunicationsDockableWindow && content != mAiAgentWindow && content != mPropertyDockableWindow)
                    content.Hide();
            mCommunicationsDockableWindow.Show(dockPanel1, DockState.Document);
            mMainDockPane = mCommunicationsDockableWindow.Pane;
            mAiAgentWindow.Show(mMainDockPane, null);
            selected.Show(mMainDockPane, null);
            selected.Activate();
        }
        void ShowEtherCatSniffer()
        {
            EnsureEtherCatSniffer();
            ShowEtherCatWorkspace(etherCatSnifferWindow);
        }
        /// <summary>
        /// Creates the sniffer window once. Its delegates open and close capture through the shared
        /// communications path, toggle recording, report whether log-to-file is checked, and report
        /// whether a sniffer capture is live, meaning the effective type is EtherCAT_Sniffer and
        /// Disconnect is enabled.
        /// </summary>
        void EnsureEtherCatSniffer()
        {
            if (etherCatSnifferWindow != null) return;
            etherCatSnifferWindow = new EtherCatSnifferWindow(
                () => { SetupAndOpenCommunications(true); },
                () => CloseAllCommunications(),
                enabled => ScriptMessageWindowRecording(enabled),
                () => mCommunicationsDockableWindow.LogToFileToolBarButton.Checked,
                () => mSimulatorSettings.EffectiveCommunicationType == CommunicationType.EtherCAT_Sniffer && toolStripButtonCloseDisconnect.Enabled,
                () => Volatile.Read(ref liveEtherCatSignals)?.Snapshot() ?? Array.Empty<EtherCatCommunication.LiveProcessSignal>(),
                () => mSimulatorSettings.EtherCAT_Sniffer_ESI_Folder,
                path => { if (!toolStripButtonOpenConnect.Enabled) throw new InvalidOperationException("Disconnect capture before changing the ESI folder."); mSimulatorSettings.EtherCAT_Sniffer_ESI_Folder = path; SetDirtyFlag(); },
                ShowVariableGraph, OpenRecordingFolder);
            etherCatSnifferWindow.StatusMessage = PassiveActivity;
            // Clearing the field on close lets EnsureEtherCatSniffer build a new window. The
            // Disposed handler below disposes a sniffer that is still open when the main form goes
            // away.
            etherCatSnifferWindow.FormClosed += (_, _) => etherCatSnifferWindow = null;
            Disposed += (_, _) => etherCatSnifferWindow?.Dispose();
        }
                /// <summary>
                /// Adds a Help split button: its main part opens the "start" topic and its
                /// drop-down launches the portable updater. Right-clicking the time-difference
                /// status label shows a menu that opens the "timing" topic.
                /// </summary>
                void InitializeHelp()
                {
                    var help = new ToolStripSplitButton { Name="helpMenu", Text="Help", ToolTipText="Practical guides and common use cases (F1)", DisplayStyle=ToolStripItemDisplayStyle.Text };
                    help.ButtonClick += (a,b)=>OpenHelp("start");
                    toolStrip1.Items.Add(help);
                    var updates = new ToolStripMenuItem { Name = "updatesMenu", Text = "Check for update", ToolTipText = "Launch the separate portable updater to check, download and install a signed update" };
                    updates.Click += (a, b) => PortableUpdater.Launch(this);
                    help.DropDownItems.Add(updates);
                    toolStripStatusLabel_TimeDiff.ToolTipText = "Select timestamped messages to calculate elapsed time. Right-click for help.";
                    // The menu is created in the form's components container, so it is disposed
                    // along with the form.
                    var timingHelp = new ContextMenuStrip(components);
                    timingHelp.Items.Add("Timing and status bar help", null, (a, b) => OpenHelp("timing"));
                    toolStripStatusLabel_TimeDiff.MouseUp += (sender, e) => { if (e.Button == MouseButtons.Right) timingHelp.Show(Cursor.Position); };
                }
        /// <summary>
        /// Turns the effective communication type, formatted as its name, into a help anchor. The
        /// three sniffer kinds share "lan-sniffer", client and server pairs share one topic, and
        /// any name not listed falls back to "tcp".
        /// </summary>
        string CurrentHelpTopic()
        {
            switch (CommunicationTypeNames.Format(mSimulatorSettings.EffectiveCommunicationType))
            {
                case "Serial": return "serial";
                case "Serial_Sniffer": return "serial-sniffer";
                case "Serial_MITM": return "serial-mitm";
                case "TCP_MITM": return "tcp-mitm";
                case "UDP_MITM": return "udp-mitm";
                case "LAN_Sniffer": case "Ethernet_Sniffer": case "EtherCAT_Sniffer":
                    return "lan-sniffer";
                case "UDP": return "udp";
                case "FDX_Client": case "FDX_Server": return "fdx";
                case "PROFINET_Client": case "PROFINET_Server": return "profinet";
                case "CAN": return "can";
                default: return "tcp";
            }
        }
        void OpenHelp(string topic)
        {
            try
            {
                // The help index is looked up next to the executing assembly. A missing file
                // raises an exception whose message, like any launch error, is shown in a message
                // box and not passed to the caller.
                string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "documentation", "help", "index.html");
                if (!File.Exists(path)) throw new FileNotFoundException("The offline help files are missing. Restore the documentation/help folder from the application package.", path);
                // AbsoluteUri turns the path into an escaped file URI, and the topic becomes the
                // fragment, for example "...index.html#serial-mitm"; shell execute opens it in the
                // default handler.
                Process.Start(new ProcessStartInfo(new Uri(path).AbsoluteUri + "#" + topic) { UseShellExecute = true });
            }
            catch (Exception error) { MessageBox.Show(this, error.Message, "Communication Simulator Help", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }

        void OpenBuildReference()
        {
            try
            {
                // The page goes into a shared temp subfolder under a name that holds the process
                // id, so a second call from the same process overwrites the earlier page.
                string folder = Path.Combine(Path.GetTempPath(), "CommunicationSimulatorHelp");
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, "reference-" + Process.GetCurrentProcess().Id + ".html");
                string text = "SCRIPTING REFERENCE\n\n" + AiScriptingReference.Read() + "\n\nAUTO RESPONSE REFERENCE\n\n" + AiAutoResponseReference.Read();
                // HtmlEncode makes characters such as < and & in the reference text appear
                // literally inside the pre block instead of being read as markup.
                File.WriteAllText(path, "<!doctype html><html lang=\"en\"><meta charset=\"utf-8\"><title>Current build reference</title><style>body{font:16px system-ui;margin:40px;max-width:1100px;color:#172b43}pre{white-space:pre-wrap;overflow-wrap:anywhere;background:#f0f5fa;padding:24px;border-radius:16px}h1{color:#086e78}</style><h1>Current build reference</h1><p>Generated from this running application's compiled API and embedded source. Use your browser's Find command to locate an exact method or token. No simulator configuration or credentials are included.</p><pre>" + WebUtility.HtmlEncode(text) + "</pre></html>");
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception error) { MessageBox.Show(this, error.Message, "Build reference", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }
        /// <summary>
        /// Plot names are compared ordinally, so matching is exact and case-sensitive.
        /// </summary>
        readonly System.Collections.Generic.HashSet<string> passivePlots = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

        readonly object passivePlotGate = new object();

        System.Collections.Generic.Dictionary<string, ModuleJob> moduleJobs = new System.Collections.Generic.Dictionary<string, ModuleJob>();
        /// <summary>
        /// A new 32-byte key is drawn from the cryptographic random generator for each form
        /// instance.
        /// </summary>
        readonly byte[] webRevisionKey = RandomNumberGenerator.GetBytes(32);
        Dictionary<string, WebHttpClient.WebRequestDraft> webDraftSnapshots = new Dictionary<string, WebHttpClient.WebRequestDraft>();
        readonly object aiTrafficGate = new object();
        readonly Queue<Newtonsoft.Json.Linq.JObject> aiTraffic = new Queue<Newtonsoft.Json.Linq.JObject>();
        string mAppName = "Communication Simulator";
        string mMainFormTitle = "";
        string mAppTempFolderPath = "";
        string mAppTempFolderCurrentInstancePath = "";
        string CommunicationsSimulatorDesktopFileName = "CommunicationsSimulatorDesktop.settings";


        VariableBrodcast mVariableBrodcast = new VariableBrodcast();

        string mCurrentFullPathForSimulator = "";
        string mCurrentFullPathForDesktop = "";
        /// <summary>
        /// ISO-8859-1 maps every byte value 0 to 255 to exactly one character, so converting bytes
        /// to text and back loses nothing.
        /// </summary>
        System.Text.Encoding mStandardStringEncoder = System.Text.Encoding.GetEncoding("iso-8859-1");
        bool mAllowDebug = true;
        /// <summary>
        /// Captured during field initialization, which runs on the thread constructing the form
        /// before the constructor body.
        /// </summary>
        SynchronizationContext mSynchronizationContext = SynchronizationContext.Current;
        readonly System.Collections.Generic.List<Task> recordingDrains = new System.Collections.Generic.List<Task>();
        System.Windows.Forms.Timer mUpdateDataPropertyGridDelay = new System.Windows.Forms.Timer();
        System.Windows.Forms.Timer mGeneralStatus = new System.Windows.Forms.Timer();
        System.Timers.Timer mBlinkBufferButton = new System.Timers.Timer();
        System.Timers.Timer mRestartListeningDelay = new System.Timers.Timer();
        System.Timers.Timer mPingTimer = new System.Timers.Timer();
        readonly List<KeyValuePair<object, ConnectionArgs>> pendingUdpOpened = new List<KeyValuePair<object, ConnectionArgs>>();
        readonly List<KeyValuePair<object, ConnectionArgs>> pendingSerialOpened = new List<KeyValuePair<object, ConnectionArgs>>();
        readonly int[] bufferWarningCounts = new int[2];

        /// <summary>
        /// InitializeComponent runs first so that the toolbar and status strip exist for the items
        /// added next. The handlers and settings are created before the Construct calls, and the
        /// filter handler is created last, using mMessageHandler.
        /// </summary>
        public ChromeForm()
        {
            InitializeComponent();
            PikaIcons.Watch(this);
            var statusSpacer = new ToolStripStatusLabel { Name = "donateSpacer", Spring = true };
            var donate = new ToolStripStatusLabel { Name = "donateLink", Text = "Donate", IsLink = true, LinkColor = Color.Blue, VisitedLinkColor = Color.Blue, Margin = new Padding(8, 3, 12, 2), ToolTipText = "Buy me a coffee" };
            // The donate dialog is shown modally and disposed once it closes.
            donate.Click += (a, b) => { using (var d = new DonateForm()) d.ShowDialog(this); };
            statusStrip1.Items.Add(statusSpacer);
            statusStrip1.Items.Add(donate);
            InitializeHelp();
            // Temp paths are <exe folder>\temp\ and, below it, a folder named after the process
            // id, for example ...\temp\4242, so instances running at the same time use separate
            // folders.
            mAppTempFolderPath = Path.GetDirectoryName(Application.ExecutablePath) + "\\temp\\";
            mAppTempFolderCurrentInstancePath = mAppTempFolderPath + Process.GetCurrentProcess().Id.ToString();

            //Make sure temp folder and settings file for file menu is present
            CleanUpTempFiles();

            mSimulatorSettings = new CommunicationSimulatorSettings();
            mSimulatorSettings.PropertyChanged+=SimulatorSettings_PropertyChanged;

            mGlobalVariables = new SyncList<AutoResponseStaticVariable>(this);
            mGlobalVariables.ListChanged += new ListChangedEventHandler(MGlobalVariables_ListChanged);

            mCommunicationsHandlerVariablesynchroniser = new CommunicationsHandlerSystem.CommunicationsHandler();
            mCommunicationsHandlerVariablesynchroniser.UDP_SetupCommunications(20000, "224.0.0.200", 20000, "224.0.0.200");
            mCommunicationsHandlerVariablesynchroniser.ReceiveTermMode=ReceiveTermMode.Message;
            mCommunicationsHandlerVariablesynchroniser.MessageReceived += new CommunicationsHandlerSystem.CommunicationsHandler.MessageReceviedEventHandler(MCommunicationsHandlerVariablesynchroniser_MessageReceived);

            mCommunicationsHandler1 = new CommunicationsHandlerSystem.CommunicationsHandler();
            // Each captured EtherCAT frame goes to the raw recorder, the live signal decoder and
            // the sniffer window, and each of these is skipped when absent. The two fields are
            // read with volatile semantics because they are replaced outside this handler.
            mCommunicationsHandler1.EtherCatFrameCaptured += frame =>
            {
                Volatile.Read(ref etherCatRawRecorder)?.Append(frame);
                Volatile.Read(ref liveEtherCatSignals)?.Append(frame);
                etherCatSnifferWindow?.Append(frame);
            };
            // The two handlers are tagged Device1 and Device2 so their messages can be told apart.
            // Only handler 1 is given the CAN bus.
            mCommunicationsHandler1.DeviceID = MessageSource.Device1;

            //CAN BUS
            mCanBus = new CanCommunication.CanBus();
            mCommunicationsHandler1.CANBus = mCanBus;

            mCommunicationsHandler2 = new CommunicationsHandlerSystem.CommunicationsHandler();
            mCommunicationsHandler2.DeviceID = MessageSource.Device2;

            // Utilities events are static and would keep this form referenced, so these four are
            // removed again in the Disposed handler below.
            Utilities.SimulatorWindowVisibilityRequested += ScriptWindowVisibilityRequested;
            Utilities.SimulatorWindowLayoutRequested += ScriptWindowLayoutRequested;
            Utilities.MessageWindowClearRequested += ScriptClearMessageWindow;
            Utilities.MessageWindowRecordingRequested += ScriptMessageWindowRecording;
            // Buffered file output is flushed both when the form closes and when it is disposed.
            FormClosed += delegate {
                flushfileBufferToFileAndClose();
                };
            
            Disposed += delegate { flushfileBufferToFileAndClose();
                Utilities.SimulatorWindowVisibilityRequested -= ScriptWindowVisibilityRequested;
                Utilities.SimulatorWindowLayoutRequested -= ScriptWindowLayoutRequested;
                Utilities.MessageWindowClearRequested -= ScriptClearMessageWindow;
                Utilities.MessageWindowRecordingRequested -= ScriptMessageWindowRecording; };
            
            Utilities.SimulatorVariablesReference = mGlobalVariables;

            //Method for sending messages via Sequence Builder
            Utilities.SendMessageEvent += RemoteModuleSendMessage;
            // The CAN-send and send-to-device subscriptions are removed when the form closes.
            Utilities.SendMessageToDeviceEvent += RemoteModuleSendMessageToDevice;
            Utilities.SendCanMessageEvent += ScriptSendCanMessage;
            FormClosed += (sender, args) => { Utilities.SendCanMessageEvent -= ScriptSendCanMessage; };
            FormClosed += (sender, args) => { Utilities.SendMessageToDeviceEvent -= RemoteModuleSendMessageToDevice; };

            Utilities.SimulatorConnectEvent += Utilities_SimulatorConnectEvent;
            Utilities.SimulatorDisconnectEvent += Utilities_SimulatorDisconnectEvent;
            Utilities.WriteToOutputWindowEvent += Utilities_ScriptWriteToOutputWindow;
            Utilities.RepeatCurrentSendBoxValueEvent += Utilities_RepeatCurrentSendBoxValueEvent;
            Utilities.SetSendBoxTextEvent += Utilities_SetSendBoxTextEvent;

            // --------------------------------------
            //CONSTRUCTING WINDOWS
            // --------------------------------------
            ConstructEditFiltersWindow();
            ConstructCommunicationsForm();
            ConstructDeviceCommandEditorWindow();
            ConstructInitVariablesWindow();
            ConstructLocalVarWindow();
            ConstructDeviceCommandsToolWindow();
            ConstructScriptEditorWindow();
            ConstructAutoResponseSystem();
            ConstructMessageTracerWindow();
            ConstructPropertyWindow();
            ConstructWebClientWindow();
            ConstructNetStatWindow();
            ConstructAiAgent();
            ConstructCommunity();
            ConstructVariableGraph();
            ConstructModbus();
            ConstructProtocolSniffers();
            ConstructFdx();
            ConstructProfinet();
            ConstructOpcUa();
            ConstructWindowMenuIcons();

            mSequenceHandler = new SequenceHandlerSystem.SequenceHandler();
            mSequenceHandler.SendMessageEvent += RemoteModuleSendMessage;
            
            ConstructSeqBuilderWindow();
            ConstructCanReceiveDockableWindow();
            ConstructCanTransmitDockableWindow();
            ConstructCanWatchDockableWindow();
            ConstructCanStatisticsDockableWindow();

            // The two System.Timers timers are only configured here (500 ms for the GUI, 100 ms
            // for data) and are not started.
            mCAN_GUI_RepeatTimer = new System.Timers.Timer();
            mCAN_GUI_RepeatTimer.Elapsed += RepeatTimer_Elapsed;
            mCAN_GUI_RepeatTimer.Interval = 500;

            mCAN_DATA_RepeatTimer = new System.Timers.Timer();
            mCAN_DATA_RepeatTimer.Elapsed += MCAN_DATA_RepeatTimer_Elapsed;
            mCAN_DATA_RepeatTimer.Interval = 100;

            // Periodic multimedia timer at 50 ms with 1 ms resolution; with the form as
            // synchronizing object, Tick is raised through the form.
            mCANTransmit_RepeatTimer = new Multimedia.Timer();
            mCANTransmit_RepeatTimer.Mode = TimerMode.Periodic;
            mCANTransmit_RepeatTimer.Period = 50;
            mCANTransmit_RepeatTimer.Resolution = 1;
            mCANTransmit_RepeatTimer.SynchronizingObject = this;
            mCANTransmit_RepeatTimer.Tick += MRepeatTimer_Tick;

            mScriptingSystemEditorDockableWindow.PlayButtonPressed += ScriptingSystemEditorDockableWindow_PlayButtonPressed1;

            // Built from the saved filtering mode and rules. The sequence handler then gets the
            // same message handler.
            mFilterHandlerSystem = new FilterHandlerSystem.FilterHandler(mSimulatorSettings.FilteringMode, mSimulatorSettings.FilterRules, mMessageHandler);

            mSequenceHandler.MessageHandler = mMessageHandler;

        }


        private void ScriptingSystemEditorDockableWindow_PlayButtonPressed1(object sender, EventArgs e)
        {
            // The button's Checked state after the click decides whether a start or a stop request
            // is passed to the message handler.
            if (((ToolStripButton)sender).Checked)
            {
                mMessageHandler.UserPressedStartStopToolbarButtonViaScript(StartStopNotification.PleaseStart);
            }
            else
            {
                mMessageHandler.UserPressedStartStopToolbarButtonViaScript(StartStopNotification.PleaseStop);
            }
        }


        /// <summary>
        /// Passes single setting changes on to the objects that hold copies of them; a property
        /// name with no case here is ignored.
        /// </summary>
        private void SimulatorSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "CAN_NumberFormat":
                    {
                        mCanBus.MessageIDRenderType = mSimulatorSettings.CanBus.MessageIDRenderType;
                        mCanBus.DataRenderType = mSimulatorSettings.CanBus.MessageIDRenderType;
              
                        break;
                    }
                case "CAN_TimeDeltaFormat":
                    {
                        mCanBus.DeltaAsMs = mSimulatorSettings.CanBus.DeltaAsMs;
                        break;
                    }
                case "PacketLogging_Options":
                    {
                        mCommunicationsHandler1.PacketLogging_Options = mSimulatorSettings.PacketLogging_Options;
                        break;
                    }
                case "Send_Start_Chars":
                    {
                        // Start characters that contain "<02>" set the matching end characters to
                        // "<03>". The receive side below follows the same rule.
                        if (mSimulatorSettings.Send_Start_Chars.Contains("<02>"))
                        {
                            mSimulatorSettings.Send_End_Chars = "<03>";
                        }
                        break;
                    }
                case "Receive_Start_Chars":
                    {
                        if (mSimulatorSettings.Receive_Start_Chars.Contains("<02>"))
                        {
                            mSimulatorSettings.Receive_End_Chars = "<03>";
                        }
                        break;
                    }
            }
        }

    }

}
