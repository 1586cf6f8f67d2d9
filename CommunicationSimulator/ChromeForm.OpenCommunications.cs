/*
 * Reacts to edits in the settings property grid and opens communications in the selected mode. A
 * change is first routed by property name: the web sniffer guard and the name-prefix groups each
 * return early. Anything not caught there goes through label-based handling. That handling writes
 * defaults for a new communication type, shows or hides mode windows, pushes settings into both
 * communications handlers, the CAN bus and the toolbar, and marks the settings dirty so the title
 * gains an asterisk. Opening goes through SetupAndOpenCommunications, which logs and counts the
 * attempt and wraps the core so any exception is logged and followed by CloseAllCommunications.
 * The core hands window-driven modes to their windows and prepares the capture runtime and adapter
 * for sniffers. It then rewires handler events, configures handler 1 (and handler 2 for paired and
 * MITM modes) by type, and finally starts capture or opens communications.
 */
using System;
using System.ComponentModel;
using System.Resources;
using CommunicationsHandlerSystem;
using WeifenLuo.WinFormsUI.Docking;
using System.Windows.Forms;
using FilterHandlerSystem;
using Common;
using System.Net;
using System.Collections.Generic;
using System.IO;

namespace CommunicationSimulator
{
    /// <summary>
    /// The Form for the application, driving Simulator.
    /// </summary>
    public partial class ChromeForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Event handler to manage updating defaults when a switch in communications is made.
        /// </summary>
        private void propertyGrid1_PropertyValueChanged(System.Object s, System.Windows.Forms.PropertyValueChangedEventArgs e)
        {
            // The descriptor may be null, so every name test below uses null-conditional access; a
            // null name matches none of the name branches and falls through to the label-based
            // handling further down.
            PropertyDescriptor changedProperty = e.ChangedItem.PropertyDescriptor;
            // While the web sniffer proxy is running, a new communication type is rejected by
            // writing the old value back into mSimulatorSettings and refreshing the grid. The
            // early return skips SetDirtyFlag, because the settings end up unchanged.
            if (changedProperty?.Name == "Communication_Type" && webSniffer?.ProxyRunning == true)
            {
                changedProperty.SetValue(mSimulatorSettings, e.OldValue);
                mSimulatorSettingsPropertyGrid.Refresh();
                MessageBox.Show(this, "Stop Proxy before changing communication type.", "Web Sniffer");
                return;
            }
            // WebSniffer_ properties are applied to the live sniffer at once. If
            // SyncWebSnifferSettings throws, the previous value is restored and the message shown,
            // so the dirty flag is only set when the sync succeeds.
            if (changedProperty?.Name?.StartsWith("WebSniffer_", StringComparison.Ordinal) == true)
            {
                try
                {
                    SyncWebSnifferSettings();
                    SetDirtyFlag();
                }
                catch (Exception ex)
                {
                    changedProperty.SetValue(mSimulatorSettings, e.OldValue);
                    mSimulatorSettingsPropertyGrid.Refresh();
                    MessageBox.Show(this, ex.Message, "Web Sniffer settings");
                }
                return;
            }
            // The two CAN display formats only mark the settings dirty; returning here also skips
            // the support-system update and the label checks below.
            if (changedProperty?.Name == "CAN_NumberFormat" || changedProperty?.Name == "CAN_TimeDeltaFormat")
            {
                SetDirtyFlag();
                return;
            }
            // Protocol-prefixed properties can change which grid sections apply, so visibility is
            // recomputed before the refresh. Each of these four prefix branches returns, so none
            // of them reaches the handler updates further down.
            if (changedProperty?.Name?.StartsWith("Profinet_", StringComparison.Ordinal) == true)
            {
                HideOrExposePropertyGridSections();
                mSimulatorSettingsPropertyGrid.Refresh();
                SetDirtyFlag();
                return;
            }
            if (changedProperty?.Name?.StartsWith("Fdx_", StringComparison.Ordinal) == true)
            {
                HideOrExposePropertyGridSections();
                mSimulatorSettingsPropertyGrid.Refresh();
                SetDirtyFlag();
                return;
            }
            if (changedProperty?.Name?.StartsWith("Modbus_", StringComparison.Ordinal) == true)
            {
                HideOrExposePropertyGridSections();
                mSimulatorSettingsPropertyGrid.Refresh();
                SetDirtyFlag();
                return;
            }
            if (changedProperty?.Name?.StartsWith("OpcUa_", StringComparison.Ordinal) == true)
            {
                HideOrExposePropertyGridSections();
                mSimulatorSettingsPropertyGrid.Refresh();
                SetDirtyFlag();
                return;
            }
            // AI settings are handed to the agent window by property name. Unlike the web sniffer
            // branch, a failure is only reported: the new value stays in the grid and is still
            // marked dirty.
            if (changedProperty?.Name?.StartsWith("AI_", StringComparison.Ordinal) == true)
            {
                try
                {
                    mAiAgentWindow.ApplyConfiguration(changedProperty.Name);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "AI Agent settings");
                }
                mSimulatorSettingsPropertyGrid.Refresh();
                SetDirtyFlag();
                return;
            }
            // Any property ending in _Nickname renames the remote endpoints of both handlers
            // (slots 1 and 2), then refreshes buffer warnings so they use the new names.
            if (changedProperty?.Name?.EndsWith("_Nickname", StringComparison.Ordinal) == true)
            {
                UpdateCommunicationNicknames(mCommunicationsHandler1, 1);
                UpdateCommunicationNicknames(mCommunicationsHandler2, 2);
                RefreshBufferWarnings();
                SetDirtyFlag();
                return;
            }
            // This branch does not return, so a decode protocol change also runs the generic
            // handling below, including the support-system update and a second SetDirtyFlag at the
            // end.
            if (changedProperty?.Name == "Ethernet_Decode_Protocol" || changedProperty?.Name == "Serial_Decode_Protocol")
            {
                HideOrExposePropertyGridSections();
                mSimulatorSettingsPropertyGrid.Refresh();
                SetDirtyFlag();
            }
            // From here most tests match the displayed label rather than the property name. Only
            // the tests that use changed see the trimmed text; the later ones compare
            // e.ChangedItem.Label as it is.
            string changed = e.ChangedItem.Label.Trim();

            if (e.ChangedItem.PropertyDescriptor != null &&
                e.ChangedItem.PropertyDescriptor.Name == "Bracket_DataType")
            {
                // The previous bracket type is passed in so stored bracket codes can be converted
                // from the old format to the new one. The tracer window then switches mode and
                // re-renders with the converted codes.
                mSimulatorSettings.ConvertPropertyGridBracketCodes((BracketDataType)e.OldValue);
                mMessageTracerDockableWindow.BracketMode = mSimulatorSettings.Bracket_DataType;
                mMessageTracerDockableWindow.Render(true);
                mSimulatorSettingsPropertyGrid.Refresh();
            }

            // BlankLineAfter is set by type group: TCP server, UDP command line and UDP multicast
            // get DoubleCR; TCP client and serial command line get TripleCR; MITM, UDP
            // local/remote, NCBE serial and TCP sniffer get OctaCR. Every other type keeps its
            // current value.
            if (changed == "Communication Type")
            {
                if ((CommunicationType)e.ChangedItem.Value == Common.CommunicationType.TCP_Server ||
                    (CommunicationType)e.ChangedItem.Value == Common.CommunicationType.UDP_CommandLine ||
                    (CommunicationType)e.ChangedItem.Value == Common.CommunicationType.UDP_Multicast)
                {
                    mSimulatorSettings.BlankLineAfter = Common_DataTypes.CRPoints.DoubleCR;
                }

                if (((CommunicationType)e.ChangedItem.Value) == CommunicationType.TCP_Client ||
                    ((CommunicationType)e.ChangedItem.Value) == CommunicationType.Serial_CommandLine)
                {
                    mSimulatorSettings.BlankLineAfter = Common_DataTypes.CRPoints.TripleCR;
                }
                if (((CommunicationType)e.ChangedItem.Value) == CommunicationType.TCP_MITM ||
                    ((CommunicationType)e.ChangedItem.Value) == CommunicationType.UDP_LocalRemote ||
                    ((CommunicationType)e.ChangedItem.Value) == CommunicationType.Serial_NCBE ||
                    ((CommunicationType)e.ChangedItem.Value) == CommunicationType.TCP_Sniffer)
                {
                    mSimulatorSettings.BlankLineAfter = Common_DataTypes.CRPoints.OctaCR;
                }

                // Buffer warnings are cleared on every type change, before any mode window is
                // shown.
                ResetBufferWarnings();
                if ((CommunicationType)e.ChangedItem.Value == Common.CommunicationType.WebSniffer)
                {
                    ShowWebSniffer();
                }
                if ((CommunicationType)e.ChangedItem.Value == Common.CommunicationType.EtherCatMaster)
                {
                    ShowEtherCatMaster();
                }
                // This test reads EffectiveCommunicationType from the settings object instead of
                // the grid's new value, so the EtherCAT sniffer window follows whatever type the
                // settings resolve to.
                if (mSimulatorSettings.EffectiveCommunicationType == Common.CommunicationType.EtherCatSniffer)
                {
                    ShowEtherCatSniffer();
                }
                if ((CommunicationType)e.ChangedItem.Value == Common.CommunicationType.Profinet_Controller ||
                    (CommunicationType)e.ChangedItem.Value == Common.CommunicationType.Profinet_Device)
                {
                    // The boolean chooses the side the window plays: true for the PROFINET device,
                    // false for the controller. FDX server, Modbus slave and OPC UA server follow
                    // the same pattern below, and the second argument is passed as true in each
                    // case.
                    ShowProfinet((CommunicationType)e.ChangedItem.Value == Common.CommunicationType.Profinet_Device, true);
                }
                if ((CommunicationType)e.ChangedItem.Value == Common.CommunicationType.Fdx_Client ||
                    (CommunicationType)e.ChangedItem.Value == Common.CommunicationType.Fdx_Server)
                {
                    ShowFdx((CommunicationType)e.ChangedItem.Value == Common.CommunicationType.Fdx_Server, true);
                }
                if ((CommunicationType)e.ChangedItem.Value == Common.CommunicationType.Modbus_TCP_Master ||
                    (CommunicationType)e.ChangedItem.Value == Common.CommunicationType.Modbus_TCP_Slave)
                {
                    ShowModbus((CommunicationType)e.ChangedItem.Value == Common.CommunicationType.Modbus_TCP_Slave, true);
                }
                if ((CommunicationType)e.ChangedItem.Value == Common.CommunicationType.OpcUa_Client ||
                    (CommunicationType)e.ChangedItem.Value == Common.CommunicationType.OpcUa_Server)
                {
                    ShowOpcUa((CommunicationType)e.ChangedItem.Value == Common.CommunicationType.OpcUa_Server, true);
                }

                // For UDP local/remote and multicast, the receive end mode is overwritten with
                // CarriageReturnTimeSinceLast whatever it was before.
                if ((CommunicationType)e.ChangedItem.Value == Common.CommunicationType.UDP_LocalRemote ||
                    (CommunicationType)e.ChangedItem.Value == Common.CommunicationType.UDP_Multicast)
                {
                    //If the communication type is a UDP Client/Server then Enforce the End Mode to Blank Line
                    mSimulatorSettings.Receive_End_Mode = Common.ReceiveTermMode.CarriageReturnTimeSinceLast;
                }


                //Logic to manage auto windows
                if ((CommunicationType)e.ChangedItem.Value == Common.CommunicationType.CAN)
                {
                    // CAN windows open only for the CAN type and are hidden for every other type,
                    // so switching away from CAN removes them from view.
                    OpenAllCanWindows();
                }
                else
                {
                    HideAllCanWindows();

                }


                // Section visibility is recomputed last, after all type-dependent defaults above
                // have been written.
                HideOrExposePropertyGridSections();
            }

            //Refresh Resources reliant on converter scripts
            if (changed == "Converter Script" || changed == "Send/Receive Script")
            {
                // The third argument is the handler's slot, 1 or 2. The second argument is the
                // flag that SetupAndOpenCommunicationsCore passes as compileScripts. It is true
                // only for handler 1 and only when a script property changed; handler 2 always
                // gets false.
                UpdateSupportSystemsWithCurrentSettings(mCommunicationsHandler1, true, 1);
                UpdateSupportSystemsWithCurrentSettings(mCommunicationsHandler2, false, 2);
            }
            else
            {
                UpdateSupportSystemsWithCurrentSettings(mCommunicationsHandler1, false, 1);
                UpdateSupportSystemsWithCurrentSettings(mCommunicationsHandler2, false, 2);
            }

            if (e.ChangedItem.Label == "Channel 1 Baud")
            {
                // The grid holds the baud as a string, and Convert.ToInt32 parses it for the
                // device. Nothing is sent when no CAN device is attached to the handler.
                if (mCommunicationsHandler1.CanDevice != null)
                {
                    mCommunicationsHandler1.CanDevice.SetChannelBaudRate(1, System.Convert.ToInt32((string)e.ChangedItem.Value));
                }
            }

            if (e.ChangedItem.PropertyDescriptor != null && e.ChangedItem.PropertyDescriptor.Name == "CAN_Device_ID")
            {
                // Changing the CAN device ID re-reads the capabilities of the selected device.
                RefreshCanCapabilities();
            }
            if (e.ChangedItem.Label == "Channel 2 Baud")
            {
                // The channel 2 rate is also applied through the first handler's CAN device, with
                // channel index 2.
                if (mCommunicationsHandler1.CanDevice != null)
                {
                    mCommunicationsHandler1.CanDevice.SetChannelBaudRate(2, System.Convert.ToInt32((string)e.ChangedItem.Value));
                }
            }

            if (e.ChangedItem.Label == "Auto Respond")
            {
                // The toolbar button mirrors the boolean setting; the cast relies on the grid
                // item's value being a bool.
                toolStripButton_AutoRespond.Checked = (bool)e.ChangedItem.Value;
            }

            if (e.ChangedItem.Label == "Heartbeat Enabled")
            {
                toolStripButton_Heartbeat.Checked = (bool)e.ChangedItem.Value;
            }

            if (e.ChangedItem.Label == "Pause Message Window")
            {
                mCommunicationsDockableWindow.PauseOutputWindowToolBarButton.Checked = (bool)e.ChangedItem.Value;
                // Setting Checked is followed by a direct call to the button's check-state handler
                // with the button as sender, so the pause logic also runs when the change comes
                // from the grid.
                PauseOutputWindowToolBarButton_CheckStateChanged(mCommunicationsDockableWindow.PauseOutputWindowToolBarButton, EventArgs.Empty);
            }

            if (e.ChangedItem.Label == "Show Whitespace")
            {
                mCommunicationsDockableWindow.ShowWhiteSpaceToolBarButton.Checked = (bool)e.ChangedItem.Value;
            }

            if (e.ChangedItem.Label == "Variable Multicasting")
            {
                // Toggling variable multicasting opens or closes the variable synchroniser's
                // handler at once, separately from the main connection.
                if ((bool)e.ChangedItem.Value)
                {
                    mCommunicationsHandlerVariablesynchroniser.OpenCommunications();
                }
                else
                {
                    mCommunicationsHandlerVariablesynchroniser.CloseCommunications();
                }
            }

            if (e.ChangedItem.Label == "Channel 1 Descriptor File")
            {
                // A descriptor file is reloaded from the saved path as soon as its setting
                // changes, whether or not communications are open.
                mCanBus.Channel1CanBusDescriptorFile.LoadFile(mSimulatorSettings.CAN_Channel_1_Descriptor_File);
            }
            if (e.ChangedItem.Label == "Channel 2 Descriptor File")
            {
                mCanBus.Channel2CanBusDescriptorFile.LoadFile(mSimulatorSettings.CAN_Channel_2_Descriptor_File);
            }
            if (e.ChangedItem.Label == "Enable Channel 1")
            {
                // Channel enable flags are copied straight from the settings to the CAN bus
                // object.
                mCanBus.Channel1Enabled = mSimulatorSettings.CAN_Channel_1_Enabled;
            }
            if (e.ChangedItem.Label == "Enable Channel 2")
            {
                mCanBus.Channel2Enabled = mSimulatorSettings.CAN_Channel_2_Enabled;
            }
            // Every path that reaches the end of the handler marks the settings as unsaved.
            SetDirtyFlag();
        }//END - propertyGrid1_PropertyValueChanged

        /// <summary>
        /// Both dirty-flag helpers change mSettingsDirty and then redraw the title, so the asterisk
        /// always matches the flag.
        /// </summary>
        private void SetDirtyFlag()
        {
            mSettingsDirty = true;
            UpdateFormTitle();
        }

        private void ClearDirtyFlag()
        {
            mSettingsDirty = false;
            UpdateFormTitle();
        }

        /// <summary>
        /// With a path, the title is the file name without extension, then " - ", then
        /// mMainFormTitle; without a path it is "New - " plus mMainFormTitle. An asterisk is
        /// prefixed while dirty. Example: path ending in plant.sim, dirty, gives "*plant - "
        /// followed by the main title.
        /// </summary>
        private void UpdateFormTitle()
        {

            if (!string.IsNullOrEmpty(mCurrentFullPathForSimulator))
            {
                if (mSettingsDirty)
                {
                    this.Text = "*" + System.IO.Path.GetFileNameWithoutExtension(mCurrentFullPathForSimulator) + " - " + mMainFormTitle;
                }
                else
                {
                    this.Text = System.IO.Path.GetFileNameWithoutExtension(mCurrentFullPathForSimulator) + " - " + mMainFormTitle;
                }
            }
            else
            {
                if (mSettingsDirty)
                {
                    this.Text = "*New - " + mMainFormTitle;
                }
                else {
                    this.Text = "New - " + mMainFormTitle;
                }
            }
        }

        private void toolStripButtonOpenConnect_Click(object sender, EventArgs e)
        {
            // The toolbar Connect button always asks for script compilation.
            SetupAndOpenCommunications(true);
        }

        /// <summary>
        /// Checks whether the packet capture runtime can be loaded.
        /// </summary>
        private static bool CaptureRuntimeAvailable()
        {
            try
            {
                // Reading the device list instance forces the native capture library to load; the
                // value itself is discarded. The four caught exception types count as an
                // unavailable runtime; any other exception propagates to the caller.
                _ = SharpPcap.LibPcap.LibPcapLiveDeviceList.Instance;
                return true;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            catch (BadImageFormatException)
            {
                return false;
            }
            catch (TypeInitializationException)
            {
                return false;
            }
            catch (SharpPcap.PcapException)
            {
                return false;
            }
        }

        private void SetupAndOpenCommunications(bool compileScripts = true)
        {
            // A disabled Connect button, as ShowSessionOnToolbar leaves it while a session runs,
            // makes the request a no-op before anything is logged or counted.
            if (!toolStripButtonOpenConnect.Enabled)
            {
                return;
            }
            DiagnosticLog.Write("INFO", "Connection", "Open requested; mode=" + CommunicationTypeNames.Format(mSimulatorSettings.Communication_Type), null);
            // The attempt counter rises before the core runs, so failed attempts are counted too.
            communicationsAttempt++;
            try
            {
                SetupAndOpenCommunicationsCore(compileScripts);
            }
            catch (Exception ex)
            {
                // Any exception from the core is logged as an error and echoed to the
                // communications log with a SYSTEM header and the mode name.
                // CloseAllCommunications then runs so no partly configured handler stays open.
                DiagnosticLog.Write("ERROR", "Connection", "Open failed", ex);
                mCommunicationsDockableWindow.AppendTextToLog(GenerateMessageHeader("SYSTEM", DateTime.Now) + "Could not open " + CommunicationTypeNames.Format(mSimulatorSettings.Communication_Type) + ": " + ex.Message + Environment.NewLine);
                CloseAllCommunications();
            }
        }

        /// <summary>Connect and Disconnect on the toolbar show the session a mode's window runs (Modbus, FDX, PROFINET, EtherCAT master): called on each change of its state.</summary>
        private void ShowSessionOnToolbar(bool active)
        {
            // Chained assignment gives Connect, New and Open the value !active, while Disconnect
            // gets active. SetConnectDisconnectReadonlys receives the same flag.
            toolStripButtonOpenConnect.Enabled = toolStripButton_NewFile.Enabled = toolStripButton_Open.Enabled = !active;
            toolStripButtonCloseDisconnect.Enabled = active; SetConnectDisconnectReadonlys(active);
        }

        private void SetupAndOpenCommunicationsCore(bool compileScripts)
        {
            // Window-driven modes are dispatched first and return at once, so they bypass the
            // adapter selection and the handler event wiring below. The null-conditional call
            // covers a Show method that returns no window.
            if (IsProfinetMode)
            {
                var profinet = ShowProfinet(mSimulatorSettings.Communication_Type == Common.CommunicationType.Profinet_Device, true);
                profinet?.Connect();
                return;
            }
            if (IsFdxMode)
            {
                var fdx = ShowFdx(mSimulatorSettings.Communication_Type == Common.CommunicationType.Fdx_Server, true);
                // FDX, Modbus and OPC UA connections are started with ConnectAsync without
                // awaiting, so this method returns before they finish and their results are not
                // observed here.
                fdx?.ConnectAsync();
                return;
            }
            if (IsModbusMode)
            {
                var modbus = ShowModbus(mSimulatorSettings.Communication_Type == Common.CommunicationType.Modbus_TCP_Slave, true);
                modbus?.ConnectAsync();
                return;
            }
            if (IsOpcUaMode)
            {
                var opcUa = ShowOpcUa(mSimulatorSettings.Communication_Type == Common.CommunicationType.OpcUa_Server, true);
                opcUa?.ConnectAsync();
                return;
            }
            if (mSimulatorSettings.Communication_Type == Common.CommunicationType.WebSniffer)
            {
                StartWebSnifferMode();
                return;
            }
            if (mSimulatorSettings.Communication_Type == Common.CommunicationType.EtherCatMaster)
            {
                // With the EtherCAT master feature disabled, a connect request in that mode does
                // nothing.
                if (!ApplicationFeatures.EtherCatMasterEnabled)
                    return;
                ShowEtherCatMaster();
                etherCatMasterWindow.ConnectLine();
                return;
            }
            if (!toolStripButtonOpenConnect.Enabled)
            {
                return;
            }
            ResetBufferWarnings();
            CommunicationsHandlerSystem.PCAP_Adapter pcapAdapter = null;
            PickNetworkAdapterWindow pickNetworkAdapterWindow = null;
            if (mSimulatorSettings.EffectiveCommunicationType == Common.CommunicationType.TCP_Sniffer ||
                mSimulatorSettings.EffectiveCommunicationType == Common.CommunicationType.EtherCatSniffer)
            {
                // For both sniffer types, a runtime that cannot load is reported in the log and by
                // a modal prompt, and opening stops before any handler is touched.
                if (!CaptureRuntimeAvailable())
                {
                    mCommunicationsDockableWindow.AppendTextToLog(GenerateMessageHeader("SYSTEM", DateTime.Now) +
                        "Packet capture stopped: a compatible capture runtime could not be loaded. Install or repair Npcap separately, then restart the simulator. Official download: https://npcap.com/#download" + Environment.NewLine);
                    using (CaptureDriverPrompt captureDriverPrompt = new CaptureDriverPrompt())
                    {
                        captureDriverPrompt.ShowDialog(this);
                    }
                    return;
                }
            }
            if (mSimulatorSettings.EffectiveCommunicationType == Common.CommunicationType.TCP_Sniffer ||
                mSimulatorSettings.EffectiveCommunicationType == Common.CommunicationType.EtherCatSniffer)
            {
                // The EtherCAT sniffer prefers its own adapter setting and falls back to the
                // default sniffer adapter IP when that setting is null. The TCP sniffer always
                // uses the default.
                var adapterIp = mSimulatorSettings.EffectiveCommunicationType == Common.CommunicationType.EtherCatSniffer
                    ? (mSimulatorSettings.EtherCAT_Sniffer_Adapter ?? mSimulatorSettings.Sniffer_DefaultLocalAdapterIP)
                    : mSimulatorSettings.Sniffer_DefaultLocalAdapterIP;
                pickNetworkAdapterWindow = new PickNetworkAdapterWindow();
                pickNetworkAdapterWindow.CommunicationsHelper = mCommunicationsHandler1;
                // Init tries to resolve an adapter from the saved IP. A null result opens the
                // picker dialog, and Cancel or no selection abandons the open.
                pcapAdapter = pickNetworkAdapterWindow.Init(adapterIp);
                if (pcapAdapter == null)
                {
                    pickNetworkAdapterWindow.ShowDialog();
                    if (pickNetworkAdapterWindow.DialogResult == System.Windows.Forms.DialogResult.Cancel || pickNetworkAdapterWindow.SelectedAdapter == null)
                        return;
                    pcapAdapter = pickNetworkAdapterWindow.SelectedAdapter;
                }
            }

            // A false result from StartPassiveModbus stops opening before the handler events are
            // rewired.
            if (!StartPassiveModbus())
            {
                return;
            }

            // Events on both handlers are detached first and then subscribed again. Both handlers
            // feed the same callbacks, so one set of handlers serves messages from either side.
            DetachCommunicationsEvents();
            mLastStartOfCommunicationWasDevice1 = false;
            mCommunicationsHandler1.MessageReceived += MessagePacketReceived;
            mCommunicationsHandler1.ConnectionEvents += ConnectionEvents;
            mCommunicationsHandler1.BufferHasDataTimeout += BufferHasDataTimeout;
            mCommunicationsHandler1.PacketRecevied += DataPacketRecevied;
            mCommunicationsHandler1.UdpMitmDatagramForwarded += UdpMitmDatagramForwarded;
            mCommunicationsHandler2.MessageReceived += MessagePacketReceived;
            mCommunicationsHandler2.ConnectionEvents += ConnectionEvents;
            mCommunicationsHandler2.BufferHasDataTimeout += BufferHasDataTimeout;
            mCommunicationsHandler2.PacketRecevied += DataPacketRecevied;
            mCommunicationsHandler2.UdpMitmDatagramForwarded += UdpMitmDatagramForwarded;

            // Both handlers take their response wait timeout from the heartbeat message timeout
            // setting.
            mCommunicationsHandler1.WaitOnResponseTimeoutMS = mSimulatorSettings.Heartbeat_Message_Timeout;
            mCommunicationsHandler2.WaitOnResponseTimeoutMS = mSimulatorSettings.Heartbeat_Message_Timeout;

            // The switch uses the effective type. Paired UDP, paired serial and MITM return from
            // inside it; the other cases break out to the shared support update and the open step
            // at the end.
            switch (mSimulatorSettings.EffectiveCommunicationType)
            {
                case Common.CommunicationType.UDP_LocalRemote:
                    {
                        SetupAndOpenPairedUdp(compileScripts);
                        return;
                    }
                case Common.CommunicationType.TCP_Client:
                    {
                        mCommunicationsHandler1.DeviceID = CommunicationsHandler.MessageSource.Source1;
                        // A false result from TCP client setup closes everything and returns
                        // before the nickname is set or anything is opened.
                        if (!mCommunicationsHandler1.TCP_Connect_SetupCommunications(mSimulatorSettings.TCP_Remote_IP, mSimulatorSettings.TCP_Port))
                        {
                            CloseAllCommunications();
                            return;
                        }
                        mCommunicationsHandler1.Remote1_Nickname = mSimulatorSettings.TCP_Remote_Nickname;
                        break;
                    }
                case Common.CommunicationType.TCP_Server:
                    {
                        mCommunicationsHandler1.DeviceID = CommunicationsHandler.MessageSource.Source1;
                        // TCP server setup has no result check here; the listener port, remote
                        // nickname and auto-disconnect time are applied in sequence.
                        mCommunicationsHandler1.TCP_Listen_SetupCommunications(mSimulatorSettings.TCP_Port);
                        mCommunicationsHandler1.Remote1_Nickname = mSimulatorSettings.TCP_Remote_Nickname;
                        mCommunicationsHandler1.AutoTCPListenDisconnectTimeMS = mSimulatorSettings.AutoTCPListenDisconnectTimeMS;
                        break;
                    }
                case Common.CommunicationType.UDP_Multicast:
                    {
                        mCommunicationsHandler1.DeviceID = CommunicationsHandler.MessageSource.Source1;
                        mCommunicationsHandler1.UDP_Multicast_SetupCommunications(mSimulatorSettings.UDP_Multicast_Group,
                                                                                    mSimulatorSettings.UDP_Multicast_Port,
                                                                                    mSimulatorSettings.UDP_Multicast_Interface_IP,
                                                                                    mSimulatorSettings.UDP_Multicast_Operation,
                                                                                    mSimulatorSettings.UDP_Multicast_TTL,
                                                                                    mSimulatorSettings.UDP_Multicast_Loopback,
                                                                                    mSimulatorSettings.UDP_Multicast_Share_Port);
                        mCommunicationsHandler1.Remote1_Nickname = mSimulatorSettings.UDP_Multicast_Nickname;
                        break;
                    }
                case Common.CommunicationType.UDP_CommandLine:
                    {
                        mCommunicationsHandler1.DeviceID = CommunicationsHandler.MessageSource.Source1;
                        mCommunicationsHandler1.UDP_SetupCommunications(mSimulatorSettings.UDP_Receive_Port,
                                                                        mSimulatorSettings.UDP_Local_IP,
                                                                        mSimulatorSettings.UDP_Destination_Port,
                                                                        mSimulatorSettings.UDP_Remote_IP);                        
                        mCommunicationsHandler1.Remote1_Nickname = mSimulatorSettings.UDP_Remote_Nickname;
                        break;
                    }
                case Common.CommunicationType.Serial_CommandLine:
                    {
                        mCommunicationsHandler1.DeviceID = CommunicationsHandler.MessageSource.Source1;
                        mCommunicationsHandler1.Serial_SetupCommunications(mSimulatorSettings.Serial_Port_Name,
                                                         mSimulatorSettings.Serial_BaudRate,
                                                         mSimulatorSettings.Serial_DataBits,
                                                         mSimulatorSettings.Serial_Parity,
                                                         mSimulatorSettings.Serial_StopBits,
                                                         mSimulatorSettings.Serial_Handshake);
                        mCommunicationsHandler1.Remote1_Nickname = mSimulatorSettings.Serial_Remote_Nickname;
                        break;
                    }
                case Common.CommunicationType.Serial_NCBE:
                case Common.CommunicationType.Serial_LocalRemote:
                    {
                        SetupAndOpenPairedSerial(compileScripts);
                        return;
                    }
                case Common.CommunicationType.TCP_Sniffer:
                    {
                        // In passive Modbus mode capture setup is delegated to
                        // ConfigurePassiveTcpCapture. Otherwise the filters below are built from
                        // the device settings.
                        if (IsPassiveModbus)
                        {
                            ConfigurePassiveTcpCapture(mCommunicationsHandler1);
                        }
                        else
                        {
                        mCommunicationsHandler1.PassiveTcpDecoderOnly = false;
                        mCommunicationsHandler1.DeviceID = CommunicationsHandler.MessageSource.Source_AUTOSECOND;

                        // IPAddress.Parse throws FormatException on text that is not an address.
                        // That exception reaches the catch in SetupAndOpenCommunications and
                        // becomes a logged failure followed by CloseAllCommunications.
                        mCommunicationsHandler1.Device1IP = System.Net.IPAddress.Parse(mSimulatorSettings.Device1_IP);
                        mCommunicationsHandler1.Device2IP = System.Net.IPAddress.Parse(mSimulatorSettings.Device2_IP);
                        // Each filter list is cleared and refilled from the per-device flags. For
                        // example, with only Device2_As_Destination and Device1_As_Source set,
                        // DestinationIpFilters holds Device2's address and SourceIpFilters holds
                        // Device1's.
                        mCommunicationsHandler1.DestinationIpFilters.Clear();
                        if (mSimulatorSettings.Device1_As_Destination)
                        {
                            mCommunicationsHandler1.DestinationIpFilters.Add(System.Net.IPAddress.Parse(mSimulatorSettings.Device1_IP));
                        }
                        if (mSimulatorSettings.Device2_As_Destination)
                        {
                            mCommunicationsHandler1.DestinationIpFilters.Add(System.Net.IPAddress.Parse(mSimulatorSettings.Device2_IP));
                        }
                        mCommunicationsHandler1.SourceIpFilters.Clear();
                        if (mSimulatorSettings.Device1_As_Source)
                        {
                            mCommunicationsHandler1.SourceIpFilters.Add(System.Net.IPAddress.Parse(mSimulatorSettings.Device1_IP));
                        }
                        if (mSimulatorSettings.Device2_As_Source)
                        {
                            mCommunicationsHandler1.SourceIpFilters.Add(System.Net.IPAddress.Parse(mSimulatorSettings.Device2_IP));
                        }
                        // Both port filters are replaced with a one-item list holding
                        // TCP_Sniffer_Port.
                        mCommunicationsHandler1.SourcePortsFilters = new List<int> { mSimulatorSettings.TCP_Sniffer_Port };
                        mCommunicationsHandler1.DestinationPortsFilters = new List<int> { mSimulatorSettings.TCP_Sniffer_Port };

                        mCommunicationsHandler1.Remote1_Nickname = mSimulatorSettings.Device1_Nickname;
                        mCommunicationsHandler1.Remote2_Nickname = mSimulatorSettings.Device2_Nickname;
                        mCommunicationsHandler1.SnifferProtocol = IsPassiveModbus ? Lan_Protocol.Modbus_TCP : mSimulatorSettings.Sniffer_Protocol;
                        mCommunicationsHandler1.PacketLogging_Options = mSimulatorSettings.PacketLogging_Options;
                        mCommunicationsHandler1.ShowPings = mSimulatorSettings.Sniffer_ShowPings;
                        mCommunicationsHandler1.ShowSynAckFin = mSimulatorSettings.Sniffer_ShowSynAckFins;
                        }
                        break;
                    }
                case Common.CommunicationType.EtherCatSniffer:
                    {
                        // The EtherCAT sniffer only sets the device ID and clears the nickname
                        // here; capture starts after the switch, once the adapter is known.
                        mCommunicationsHandler1.DeviceID = CommunicationsHandler.MessageSource.Source_AUTOSECOND;
                        mCommunicationsHandler1.Remote1_Nickname = "";
                        break;
                    }
                case Common.CommunicationType.TCP_MITM:
                    {
                        // MITM starts with checkingTcpMitmEndpoints set and the failure and probe
                        // flags cleared. Handler 1 then listens for device 1, and handler 2
                        // connects out to device 2.
                        checkingTcpMitmEndpoints = true;
                        tcpMitmCheckFailed = false;
                        tcpMitmRemoteProbe = false;
                        mCommunicationsHandler1.DeviceID = CommunicationsHandler.MessageSource.Source_AUTOSECOND;
                        mCommunicationsHandler1.Remote1_Nickname = mSimulatorSettings.TCP_MITM_Device1_Nickname;
                        mCommunicationsHandler2.DeviceID = CommunicationsHandler.MessageSource.Source2;
                        mCommunicationsHandler2.Remote1_Nickname = mSimulatorSettings.TCP_MITM_Device2_Nickname;
                        //Setup TCP and Open
                        bool requestedConnectionConfigured = false;
                        try
                        {
                            // A failure setting up the outbound leg is turned into a
                            // PortFailedToOpen event for handler 2 instead of aborting, and
                            // requestedConnectionConfigured stays false.
                            requestedConnectionConfigured = mCommunicationsHandler2.TCP_Connect_SetupCommunications(
                                mSimulatorSettings.TCP_MITM_Device2_Connection_IP,
                                mSimulatorSettings.TCP_MITM_Device2_Connection_Port);
                        }
                        catch (Exception ex)
                        {
                            ConnectionEvents(mCommunicationsHandler2, new ConnectionArgs
                            {
                                connectionEventTypes = ConnectionEventTypes.PortFailedToOpen,
                                Message = "Could not configure TCP destination " + mSimulatorSettings.TCP_MITM_Device2_Connection_IP +
                                    ":" + mSimulatorSettings.TCP_MITM_Device2_Connection_Port + ": " + ex.Message
                            });
                        }

                        bool listenerConfigured = false;
                        try
                        {
                            // A listener failure is reported the same way for handler 1, and
                            // listenerConfigured stays false, which later skips opening handler 1.
                            mCommunicationsHandler1.TCP_Listen_SetupCommunications(mSimulatorSettings.TCP_MITM_Device1_Listen_Port);
                            listenerConfigured = true;
                        }
                        catch (Exception ex)
                        {
                            ConnectionEvents(mCommunicationsHandler1, new ConnectionArgs
                            {
                                connectionEventTypes = ConnectionEventTypes.PortFailedToOpen,
                                Message = "Could not open TCP MITM Device 1 listener on port " + mSimulatorSettings.TCP_MITM_Device1_Listen_Port +
                                    ": " + ex.Message
                            });
                        }
                        //Start Scripts for outputs not running (not opening)
                        UpdateSupportSystemsWithCurrentSettings(mCommunicationsHandler1, compileScripts, 1);
                        // Support systems are updated before anything opens. Handler 1 may compile
                        // scripts; handler 2 never does.
                        UpdateSupportSystemsWithCurrentSettings(mCommunicationsHandler2, false, 2);
                        // Because of the short-circuit, OpenCommunications on handler 1 runs only
                        // when its listener was configured.
                        var device1Opened = listenerConfigured && mCommunicationsHandler1.OpenCommunications();
                        // When handler 1 did not open but the device 2 leg was configured, a
                        // remote probe is flagged and OpenTcpMitmDestination is tried. A true
                        // result returns with checkingTcpMitmEndpoints still set.
                        if (!device1Opened && requestedConnectionConfigured)
                        {
                            tcpMitmRemoteProbe = true;
                            if (OpenTcpMitmDestination())
                            {
                                return;
                            }
                        }
                        // Otherwise the check ends here, and everything is closed if a check
                        // failure was recorded or handler 1 did not open.
                        checkingTcpMitmEndpoints = false;
                        if (tcpMitmCheckFailed || !device1Opened)
                        {
                            CloseAllCommunications();
                        }
                        return;
                    }
                case Common.CommunicationType.CAN:
                    {
                        // CAN setup passes the device ID and both channel bauds, with empty
                        // strings in the two remaining arguments. The channel enable flags are
                        // then copied to the CAN bus.
                        mCommunicationsHandler1.CAN_SetupCommunications(mSimulatorSettings.CAN_Device_ID,
                                                                                        mSimulatorSettings.CAN_Channel_1_Baud,
                                                                                        "",
                                                                                        mSimulatorSettings.CAN_Channel_2_Baud,
                                                                                        "");
                        mCanBus.Channel1Enabled = mSimulatorSettings.CAN_Channel_1_Enabled;
                        mCanBus.Channel2Enabled = mSimulatorSettings.CAN_Channel_2_Enabled;
                        break;
                    }
            }
            // Only cases that break out of the switch reach this point. Handler 1 compiles scripts
            // when asked; handler 2 never does.
            UpdateSupportSystemsWithCurrentSettings(mCommunicationsHandler1, compileScripts, 1);
            UpdateSupportSystemsWithCurrentSettings(mCommunicationsHandler2, false, 2);

            if (mSimulatorSettings.EffectiveCommunicationType == Common.CommunicationType.TCP_Sniffer && pickNetworkAdapterWindow != null)
            {
                // pcapAdapter is non-null here, because it came from Init or from the dialog and a
                // cancel returned earlier. pickNetworkAdapterWindow is only non-null when the
                // sniffer branch above ran.
                mPcapDevice = pcapAdapter.Device;

                //Pass this to the communication system
                mCommunicationsHandler1.PCAP_StartCapturing(mPcapDevice, Common.CommunicationType.TCP_Sniffer);
                return;
            }
            if (mSimulatorSettings.EffectiveCommunicationType == Common.CommunicationType.EtherCatSniffer && pickNetworkAdapterWindow != null)
            {
                mPcapDevice = pcapAdapter.Device;
                // For the EtherCAT sniffer, signal handling starts before packet capture begins.
                StartEtherCatSignals();
                mCommunicationsHandler1.PCAP_StartCapturing(mPcapDevice, Common.CommunicationType.EtherCatSniffer);
                return;
            }
            if (mSimulatorSettings.Communication_Type == Common.CommunicationType.CAN)
            {
                // If CAN fails to open, everything is closed. The descriptor files are loaded only
                // after a successful open.
                if (!mCommunicationsHandler1.OpenCommunications())
                {
                    CloseAllCommunications();
                    return;
                }
                //Still wanting to open these Windows so they can be opened manually
                mCommunicationsHandler1.CANBus.Channel1CanBusDescriptorFile.LoadFile(mSimulatorSettings.CAN_Channel_1_Descriptor_File);
                mCommunicationsHandler1.CANBus.Channel2CanBusDescriptorFile.LoadFile(mSimulatorSettings.CAN_Channel_2_Descriptor_File);
            }
            else
            {
                // Every remaining type opens handler 1 without checking the result.
                mCommunicationsHandler1.OpenCommunications();
            }
        }
    }
}
