using System.ComponentModel;
using CanCommunication;
using Common;
using Common_DataTypes;
using Common_UI;
using CommunicationSimulator.OpcUa;
using CommunicationSimulator.Sniffing;
using CommunicationsHandlerSystem;
using EtherCatCommunication;
using FilterHandlerSystem;
using MessageHandlerSystem;
using Newtonsoft.Json.Linq;
using ScriptingHandlerSystem;
using SequenceHandlerSystem;
using WeifenLuo.WinFormsUI.Docking;

namespace CommunicationSimulator
{
    /// <summary>The main window's fields and the members its parts call that no part declares.</summary>
    public partial class ChromeForm
    {
        #region Fields
        CommunicationSimulatorSettings mSimulatorSettings;
        CommunicationsHandler mCommunicationsHandler1, mCommunicationsHandler2, mCommunicationsHandlerVariablesynchroniser;
        CanBus mCanBus;
        MessageHandler mMessageHandler;
        SequenceHandler mSequenceHandler;
        FilterHandler mFilterHandlerSystem;
        PropertyGrid mSimulatorSettingsPropertyGrid;
        SyncList<AutoResponseStaticVariable> mGlobalVariables;
        BindingList<AutoResponseStaticVariable> mIntiVariables;
        object mCompiledScript, mAiConversationSession, aiTrafficSession;
        SharpPcap.ICaptureDevice mPcapDevice;
        Multimedia.Timer mRepeatTimer, mCANTransmit_RepeatTimer;
        System.Timers.Timer mCAN_GUI_RepeatTimer, mCAN_DATA_RepeatTimer, mHeartbeatMessageTimer;
        System.Windows.Forms.Timer passivePoll;
        Dictionary<string, string> mDisplayNameToPropertyTable;
        IntPtr mMainWindowHandle;
        JObject lastCanDiscovery;
        MessageFileRecorder messageRecorder;
        RawRecorder etherCatRawRecorder;
        LiveProcessCapture liveEtherCatSignals;
        ModbusPassiveDecoder passiveModbus;
        DockPane mMainDockPane;

        CommunicationsDockableWindow mCommunicationsDockableWindow;
        PropertyDockableWindow mPropertyDockableWindow;
        MessageTracerDockableWindow mMessageTracerDockableWindow;
        ScriptingSystemEditorDockableWindow mScriptingSystemEditorDockableWindow;
        EditFiltersDockableWindow mEditFiltersDockableWindow;
        InitVariablesDockableWindow mInitVariablesDockableWindow;
        DeviceCommandsToolDockableWindow mDeviceCommandsToolDockableWindow;
        DeviceCommandsEditorDockableWindow mDeviceCommandEditorDockableWindow;
        LocalVariableToolDockableWindow mLocalVariableToolDockableWindow;
        SequenceBuilderDockableWindow mSequenceBuilderDockableWindow;
        NetStatHelperSystem.NetStatDockableWindow mNetStatDockableWindow;
        WebHttpClient.WebHttpClientDockableWindow mWebHttpClientDockableWindow;
        WebHttpClient.WebSnifferWindow webSniffer;
        CanReceiveDockableWindow mCanReceiveDockableWindow;
        CanTransmitDockableWindow mCanTransmitDockableWindow;
        CanWatchDockableWindow mCanWatchDockableWindow;
        CanStatisticsDockableWindow mCanStatisticsDockableWindow;
        AiAgentWindow mAiAgentWindow;
        VariableGraphWindow mVariableGraphWindow;
        EtherCatMasterWindow etherCatMasterWindow;
        EtherCatSnifferWindow etherCatSnifferWindow;
        ModbusSnifferWindow modbusSnifferWindow;
        OpcUaWindow opcUaClientWindow, opcUaServerWindow;
        ModbusWindow modbusClientWindow, modbusServerWindow;
        FdxWindow fdxClientWindow, fdxServerWindow;
        ProfinetWindow profinetClientWindow, profinetServerWindow;
        CommunityWindow communityWindow;

        int recordingGeneration, passiveCaptureRunning, canGuiScheduled, canDrainScheduled, canRepeatRecoveryScheduled, canCapabilityRequest,
            transmitFreqFilterCounter, communicationsAttempt, aiTrafficOmitted;
        long passiveSampleSequence, aiTrafficSequence;
        bool mCurrentlyRepeating, mSettingsDirty, mLastStartOfCommunicationWasDevice1, busy, canRepeatSuspendedForInvalidData,
            checkingTcpMitmEndpoints, checkingSerialEndpoints, checkingUdpMitmEndpoints, tcpMitmRemoteProbe, tcpMitmCheckFailed,
            udpMitmSessionReady, closingCommunications, closeHostAfterEtherCatWindow, closePreparationPending, closeDecisionAccepted,
            recordingCloseReady, waitingForRecordingClose, snifferClosePending, snifferCloseReady;

        string ExecutableDirectory => FolderInstanceGuard.ExecutableDirectory();
        #endregion

        #region Modbus, FDX and PROFINET windows (after ChromeForm.OpcUa.cs)
        bool ModbusActive => modbusClientWindow?.Connected == true || modbusServerWindow?.Connected == true;
        bool FdxActive => fdxClientWindow?.Connected == true || fdxServerWindow?.Connected == true;
        bool ProfinetActive => profinetClientWindow?.Connected == true || profinetServerWindow?.Connected == true;
        bool IsModbusMode => mSimulatorSettings.Communication_Type == CommunicationType.Modbus_Client || mSimulatorSettings.Communication_Type == CommunicationType.Modbus_Server;
        bool IsFdxMode => mSimulatorSettings.Communication_Type == CommunicationType.FDX_Client || mSimulatorSettings.Communication_Type == CommunicationType.FDX_Server;
        bool IsProfinetMode => mSimulatorSettings.Communication_Type == CommunicationType.PROFINET_Client || mSimulatorSettings.Communication_Type == CommunicationType.PROFINET_Server;

        void ConstructModbus() => AddRoleMenuItems("Modbus Client", "Modbus Server", server => ShowModbus(server));
        void ConstructFdx() => AddRoleMenuItems("FDX Client", "FDX Server", server => ShowFdx(server));
        void ConstructProfinet() => AddRoleMenuItems("PROFINET Controller", "PROFINET Device", server => ShowProfinet(server));

        void AddRoleMenuItems(string client, string server, Action<bool> show)
        {
            foreach (var role in new[] { false, true })
            {
                var item = new ToolStripMenuItem(role ? server : client) { ToolTipText = "Select " + (role ? server : client) + " mode and open its window." };
                item.Click += (_, _) => show(role);
                toolStripSplitButton1.DropDownItems.Add(item);
            }
        }

        ModbusWindow ShowModbus(bool server, bool show = true) => ShowRoleWindow(ref server ? ref modbusServerWindow : ref modbusClientWindow, show, () => SelectModbusMode(server),
            () => new ModbusWindow(server, () => server ? mSimulatorSettings.Modbus_Server : mSimulatorSettings.Modbus_Client)
            {
                SelectMode = () => SelectModbusMode(server),
                StatusMessage = text => mCommunicationsDockableWindow.AppendTextToLog(text + Environment.NewLine),
                StateChanged = () => { ApplyModbusPropertyLocks(); mSimulatorSettingsPropertyGrid.Refresh(); SetDirtyFlag(); ShowSessionOnToolbar(ModbusActive); }
            });

        FdxWindow ShowFdx(bool server, bool show = true) => ShowRoleWindow(ref server ? ref fdxServerWindow : ref fdxClientWindow, show, () => SelectRoleMode(server ? CommunicationType.FDX_Server : CommunicationType.FDX_Client, "FDX"),
            () => new FdxWindow(server, () => server ? mSimulatorSettings.Fdx_Server : mSimulatorSettings.Fdx_Client, SetDirtyFlag)
            {
                SelectMode = () => SelectRoleMode(server ? CommunicationType.FDX_Server : CommunicationType.FDX_Client, "FDX"),
                StatusMessage = text => mCommunicationsDockableWindow.AppendTextToLog(text + Environment.NewLine),
                StateChanged = () => { ApplyFdxPropertyLocks(); mSimulatorSettingsPropertyGrid.Refresh(); SetDirtyFlag(); ShowSessionOnToolbar(FdxActive); }
            });

        ProfinetWindow ShowProfinet(bool server, bool show = true) => ShowRoleWindow(ref server ? ref profinetServerWindow : ref profinetClientWindow, show, () => SelectRoleMode(server ? CommunicationType.PROFINET_Server : CommunicationType.PROFINET_Client, "PROFINET"),
            () => new ProfinetWindow(server, () => server ? mSimulatorSettings.Profinet_Server : mSimulatorSettings.Profinet_Client)
            {
                SelectMode = () => SelectRoleMode(server ? CommunicationType.PROFINET_Server : CommunicationType.PROFINET_Client, "PROFINET"),
                StatusMessage = text => mCommunicationsDockableWindow.AppendTextToLog(text + Environment.NewLine),
                StateChanged = () => { ApplyProfinetPropertyLocks(); mSimulatorSettingsPropertyGrid.Refresh(); SetDirtyFlag(); ShowSessionOnToolbar(ProfinetActive); }
            });

        T ShowRoleWindow<T>(ref T window, bool show, Func<bool> select, Func<T> create) where T : DockContent
        {
            if (show && !select()) return null;
            if (window == null || window.IsDisposed) window = create();
            if (show) ShowDockWindow(window);
            return window;
        }

        bool SelectRoleMode(CommunicationType selected, string title)
        {
            if (mSimulatorSettings.Communication_Type == selected) return true;
            if (ProfinetActive || OpcUaActive || FdxActive || ModbusActive || !toolStripButtonOpenConnect.Enabled || mCommunicationsHandler1.PortsAlreadyOpen || mCommunicationsHandler2.PortsAlreadyOpen || webSniffer.ProxyRunning)
            {
                MessageBox.Show(this, "Disconnect the current mode before selecting another " + title + " role. Run a second simulator copy for the other role.", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            mSimulatorSettings.Communication_Type = selected; HideAllCanWindows(); HideOrExposePropertyGridSections();
            mSimulatorSettingsPropertyGrid.Refresh(); SetDirtyFlag();
            return true;
        }

        void StopModbus() { modbusClientWindow?.Disconnect(); modbusServerWindow?.Disconnect(); }
        void StopFdx() { fdxClientWindow?.Disconnect(); fdxServerWindow?.Disconnect(); }
        void StopProfinet() { profinetClientWindow?.Disconnect(); profinetServerWindow?.Disconnect(); }

        void ApplyFdxPropertyLocks() => ApplyPropertyLocks("Fdx_", config => config.CurrentFdxSettings.Locked || FdxActive);
        void ApplyProfinetPropertyLocks() => ApplyPropertyLocks("Profinet_", config => config.CurrentProfinetSettings.Locked || ProfinetActive);

        void ApplyPropertyLocks(string prefix, Func<CommunicationSimulatorSettings, bool> locked)
        {
            if (mSimulatorSettingsPropertyGrid?.SelectedObject is not CommunicationSimulatorSettings config) return;
            bool readOnly = locked(config);
            foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(config))
                if (descriptor.Name.StartsWith(prefix, StringComparison.Ordinal)) config.m_dctd.GetProperty(descriptor.Name)?.SetIsReadOnly(readOnly);
        }
        #endregion

        #region Community, menu icons, passive capture, script methods, AI status
        void ConstructCommunity()
        {
            var item = new ToolStripMenuItem("Community Simulators") { ToolTipText = "Browse, download and share simulator files." };
            item.Click += (_, _) => { EnsureCommunity(); ShowDockWindow(communityWindow); };
            toolStripSplitButton1.DropDownItems.Add(item);
        }

        void EnsureCommunity()
        {
            if (communityWindow != null && !communityWindow.IsDisposed) return;
            communityWindow = new CommunityWindow { ReportActivity = text => mCommunicationsDockableWindow.AppendTextToLog(text + Environment.NewLine) };
        }

        void ConstructWindowMenuIcons()
        {
            var icons = new WindowMenuIcons();
            icons.Apply(toolStripSplitButton1.DropDownItems);
            Disposed += (_, _) => icons.Dispose();
            mCommunicationsDockableWindow.SendText.ContextMenuStrip = contextMenuStrip_SendText;
        }

        void CapturePassiveChannel1(PassiveCaptureChunk chunk) => new ChromeModbusMenu { form = this }.FeedPrimaryCapture(chunk);
        void CapturePassiveChannel2(PassiveCaptureChunk chunk) => new ChromeModbusMenu { form = this }.FeedSecondaryCapture(chunk);

        private sealed partial class ChromeModbusMenu
        {
            internal ChromeForm form;
            internal ToolStripMenuItem menu;
        }

        /// <summary>The elevated web sniffer restart's handshake (ChromeForm.PassiveCapture.cs).</summary>
        private sealed class ElevatedRestartHandshake
        {
            internal EventWaitHandle ready, proceed;
            internal bool closed;
            internal bool WaitForReady() => ready.WaitOne(30000);
            internal void OnFormClosed(object sender, FormClosedEventArgs e) { closed = true; proceed.Set(); }
        }

        /// <summary>OPC UA server methods: the applied script's public methods.</summary>
        (Action<OpcUaMethodDefinition> ValidateMethod, Func<OpcUaMethodDefinition, object[], object[]> InvokeMethod) ModuleCatalog() =>
            (definition => UaServer.ResolveScript(mCompiledScript, definition), (definition, inputs) => UaServer.CallScript(mCompiledScript, definition, inputs));

        JObject AiConnectionStatus() => new JObject
        {
            ["communicationType"] = CommunicationTypeNames.Format(mSimulatorSettings.Communication_Type),
            ["connected"] = mCommunicationsHandler1.PortsAlreadyOpen || mCommunicationsHandler2.PortsAlreadyOpen || OpcUaActive || ModbusActive || FdxActive || ProfinetActive || (webSniffer?.ProxyRunning ?? false),
            ["connectEnabled"] = toolStripButtonOpenConnect.Enabled,
            ["sendReady"] = mCommunicationsDockableWindow.SendButton.Enabled,
            ["capturedUtc"] = DateTime.UtcNow.ToString("o")
        };

        static IEnumerable<Control> DescendantControls(Control control) => EnumerateControls(control);

        /// <summary>SystemInformation.PowerStatus: Mono's X11 driver has none (NotImplementedException), so mains power then.</summary>
        static bool OnBatteryPower() { try { return SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline; } catch (NotImplementedException) { return false; } }

        void ResetHeartbeatTimer()
        {
            if (mHeartbeatMessageTimer == null) { mHeartbeatMessageTimer = new System.Timers.Timer(); mHeartbeatMessageTimer.Elapsed += MHeartbeatMessageTimer_Elapsed; }
            mHeartbeatMessageTimer.Stop();
            if (!mSimulatorSettings.Heartbeat_Enabled || mSimulatorSettings.Heartbeat_Message_Repeat_Time <= 0) return;
            mHeartbeatMessageTimer.Interval = mSimulatorSettings.Heartbeat_Message_Repeat_Time;
            mHeartbeatMessageTimer.Start();
        }
        #endregion

        #region Window menu and layout
        DockContent[] CanWindows => new DockContent[] { mCanReceiveDockableWindow, mCanTransmitDockableWindow, mCanWatchDockableWindow, mCanStatisticsDockableWindow };
        static readonly DockState[] CanWindowStates = { DockState.Document, DockState.DockBottom, DockState.DockRight, DockState.DockRight };

        void OpenAllCanWindows()
        {
            for (int i = 0; i < CanWindows.Length; i++)
                if (CanWindows[i].DockPanel == null) CanWindows[i].Show(dockPanel1, CanWindowStates[i]); else CanWindows[i].Show(dockPanel1);
        }

        void HideAllCanWindows() { foreach (var window in CanWindows) window.Hide(); }

        void resetCanWindowLayoutsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < CanWindows.Length; i++) CanWindows[i].Show(dockPanel1, CanWindowStates[i]);
        }

        void toolStripMenuItem_ResetWindowLayout_Click(object sender, EventArgs e)
        {
            foreach (var content in dockPanel1.Contents.ToArray()) content.DockHandler.DockPanel = null;
            LoadDesktopFile("");
            if (mSimulatorSettings.Communication_Type == CommunicationType.CAN) OpenAllCanWindows();
        }

        /// <summary>Moves the main window onto the screen in the item's Tag.</summary>
        void TempScreenMenuItem_Click(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Normal;
            Bounds = Screen.AllScreens[(int)((ToolStripItem)sender).Tag].WorkingArea;
        }

        void generateTileGridMenuItems()
        {
            toolStripMenuItem_MoveToScreen.DropDownItems.Clear();
            for (int i = 0; i < Screen.AllScreens.Length; i++)
                toolStripMenuItem_MoveToScreen.DropDownItems.Add(new ToolStripMenuItem("Screen " + (i + 1) + " (" + Screen.AllScreens[i].Bounds.Width + "x" + Screen.AllScreens[i].Bounds.Height + ")", null, TempScreenMenuItem_Click) { Tag = i });
        }

        void ShowDockWindow(DockContent window) { window.Show(dockPanel1); window.Activate(); }
        void toolStripButton_MessageTracer_Click(object sender, EventArgs e) => ShowDockWindow(mMessageTracerDockableWindow);
        void toolStripMenuItem_SequenceBuilder_Click(object sender, EventArgs e) => ShowDockWindow(mSequenceBuilderDockableWindow);
        void toolStripMenuItem_NetStat_Click(object sender, EventArgs e) => ShowDockWindow(mNetStatDockableWindow);
        void webClientToolStripMenuItem1_Click(object sender, EventArgs e) => ShowDockWindow(mWebHttpClientDockableWindow);
        void toolStripMenuItem_OpenAllCanWindows_Click(object sender, EventArgs e) => OpenAllCanWindows();
        void toolStripMenuItem_CanWindow_Click(object sender, EventArgs e) => ShowDockWindow(CanWindows[((ToolStripItem)sender).Owner.Items.IndexOf((ToolStripItem)sender) - 1]);
        void toolStripMenuItem_AsciiTable_Click(object sender, EventArgs e) => new AsciiTableForm().Show(this);
        void toolStripMenuItem_UpdateCheck_Click(object sender, EventArgs e) { using var window = new UpdateCheckWindow(); window.ShowDialog(this); }
        void toolStripStatusLabel_VersionNumber_Click(object sender, EventArgs e) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ExecutableDirectory) { UseShellExecute = true });
        #endregion
    }
}
