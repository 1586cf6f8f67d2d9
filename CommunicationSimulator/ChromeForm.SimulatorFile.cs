/*
 * Loads, resets and saves the simulator settings file and the per-install program state, and
 * restores or saves the docking layout. It also handles form closing, timed repeat sends and the
 * toolbar actions. LoadSimulatorFile stops the protocol sessions, migrates the XML in memory
 * through ReadSimulatorXmlWithMigration, deserializes it into mSimulatorSettings, attaches
 * SimulatorSettings_PropertyChanged, pushes the initial variables and rebinds the GUI.
 * LoadDesktopFile detaches every dock content and rebuilds the layout, with
 * GetContentFromPersistString mapping each saved entry back to a window instance.
 * MainForm_FormClosing is a re-entrant sequence driven by flags: it cancels the close, finishes
 * the EtherCAT master, web sniffer or recording work, and then calls Close again.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Timers;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Xml.Serialization;
using DynamicTypeDescriptor;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis;
using CommunicationsHandlerSystem;
using Common_UI;
using ScriptingHandlerSystem;
using FilterHandlerSystem;
using MessageHandlerSystem;
using CANBusHandlerSystem;
using Common;
using Common_DataTypes;
using SharpPcap;
using System.ComponentModel.Design;
using System.Text.Json;
using System.Xml.Linq;
using UglyToad.PdfPig;
using System.Text.Json.Nodes;
using System.Linq;
using PacketDotNet;
using PacketDotNet.Tcp;
using WeifenLuo.WinFormsUI.Docking;
using System.Xml;
using JsonException = System.Text.Json.JsonException;


namespace CommunicationSimulator
{
    public partial class ChromeForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Returns true only when the file exists and loads without an exception. A missing file or
        /// any exception installs default settings and returns false, so callers can tell a real
        /// load from a fallback.
        /// </summary>
        private bool LoadSimulatorFile(string file)
        {
            // These four sessions are stopped before anything else, even when the file turns out
            // to be missing, because their settings are about to be replaced.
            StopFdx();
            StopProfinet();
            StopModbus();
            StopOpcUa();
            DiagnosticLog.Write("INFO", "File", "Simulator load requested");
            try
            {
                if (File.Exists(file))
                {
                    // The output display and the message tracer are cleared so that traffic from
                    // the previous file does not appear under the new one.
                    mCommunicationsDockableWindow.ClearDisplay();
                    mMessageTracerDockableWindow.CommandAndResponsesHandler.Clear();

                    XmlSerializer SerializerObj = new XmlSerializer(typeof(CommunicationSimulatorSettings));

                    // The serializer reads the migrated XML text held in memory, not the raw file.
                    // The file on disk is not rewritten by this step.
                    TextReader Reader = new StringReader(ReadSimulatorXmlWithMigration(file));
                    mSimulatorSettings = (CommunicationSimulatorSettings)SerializerObj.Deserialize(Reader);
                    Reader.Close();
                    // The handler is attached to each newly created settings object, because the
                    // subscription on the previous instance does not carry over to the new one.
                    mSimulatorSettings.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(SimulatorSettings_PropertyChanged);
                    ResetPassiveModbus();
                    mVariableGraphWindow?.ResetForFile();
                    etherCatSnifferWindow?.BeginCapture();
                    mMessageHandler.LocalVariables.Clear();

                    // mIntiVariables must point at the new list before InitVariables runs, because
                    // InitVariables iterates this field.
                    mIntiVariables = mSimulatorSettings.InitVariableValues;
                    InitVariables();
                    PopulateDisplayNameToPropertyTable();

                    // The notes are printed only when non-empty, framed by tilde banner lines, so
                    // files without notes add nothing to the output window.
                    if (!String.IsNullOrEmpty(mSimulatorSettings.Notes))
                    {
                        mCommunicationsDockableWindow.OutputWindow.AppendText("~~~~~~~~~~~~~~~~~~ Simulator Notes ~~~~~~~~~~~~~~~~~~~~~\n" + mSimulatorSettings.Notes + "\n~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~\n\n");
                    }
                    // The send-box history is cleared here, and no commands are added back.
                    addDeviceCommandsToSendBox();

                    // The path is recorded only after deserialization and variable setup succeed.
                    // An exception before this point leaves the previous path in place, because
                    // the catch block does not touch it.
                    mCurrentFullPathForSimulator = file;

                    SetupGUIBinding();
                    HideOrExposePropertyGridSections();

                    mSimulatorSettingsPropertyGrid.Refresh();

                    // The script event is raised once the new settings are bound. All three exits
                    // (loaded, missing and failed) raise it.
                    SimulatorFileLoadedCallScriptEvent();

                    // The variable synchronizer is opened or closed to match the loaded file, so a
                    // file without multicast also closes a channel left open by the previous file.
                    if (mSimulatorSettings.VariableMulticast == true)
                    {
                        mCommunicationsHandlerVariablesynchroniser.OpenCommunications();
                    }
                    else
                    {
                        mCommunicationsHandlerVariablesynchroniser.CloseCommunications();
                    }

                    // The dirty flag is cleared last, after every setup step, so a freshly loaded
                    // file starts out marked as unmodified.
                    ClearDirtyFlag();

                    return true;
                }
                else //If we can't find the sim file then load the default settings
                {
                    // A missing file gets a fresh default object. The stored path, the notes
                    // output and the multicast state are left as they were, and the method returns
                    // false.
                    mSimulatorSettings = new CommunicationSimulatorSettings();
                    mIntiVariables = mSimulatorSettings.InitVariableValues;
                    mSimulatorSettings.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(SimulatorSettings_PropertyChanged);
                    SetupGUIBinding();
                    mSimulatorSettingsPropertyGrid.Refresh();
                    ResetPassiveModbus();
                    mVariableGraphWindow?.ResetForFile();
                    etherCatSnifferWindow?.BeginCapture();
                    mMessageHandler.LocalVariables.Clear();
                    SimulatorFileLoadedCallScriptEvent();
                    ClearDirtyFlag();

                    return false;
                }
            }
            catch (System.Exception ex)
            {
                // On any exception the settings are reset to defaults. Unlike the missing-file
                // path, this one refreshes the form title and does not clear the dirty flag, the
                // local variables or the passive Modbus state.
                DiagnosticLog.Write("ERROR", "File", "Simulator load failed; reset to defaults", ex);
                mSimulatorSettings = new CommunicationSimulatorSettings();
                mIntiVariables = mSimulatorSettings.InitVariableValues;
                mSimulatorSettings.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(SimulatorSettings_PropertyChanged);
                SetupGUIBinding();
                UpdateFormTitle();
                mSimulatorSettingsPropertyGrid.Refresh();
                SimulatorFileLoadedCallScriptEvent();
                return false;
            }
        }

        /// <summary>
        /// Reads the file into an XmlDocument with whitespace preserved, DTD processing prohibited
        /// and no resolver, so a file containing a DOCTYPE throws XmlException into
        /// LoadSimulatorFile's catch. It then upgrades version 1.0.0 content and returns the whole
        /// document as a string.
        /// </summary>
        private string ReadSimulatorXmlWithMigration(string filePath)
        {
            XmlDocument SettingsDoc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            using (XmlReader xr = XmlReader.Create(new StringReader(System.IO.File.ReadAllText(filePath)), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                SettingsDoc.Load(xr);
            }

            // The XPath is absolute from the root. A file without an XMLFileVersion element yields
            // null here, and no migration is applied.
            var migratedXMLNodeFileVersion = SettingsDoc.DocumentElement.SelectSingleNode("/CommunicationSimulatorSettings/XMLFileVersion");
            var migratedXMLNodeFileVersionString = migratedXMLNodeFileVersion?.InnerText;
            // Only the exact text "1.0.0" is migrated. Any other version string, or none, passes
            // through unchanged.
            if (migratedXMLNodeFileVersionString == "1.0.0")
            {
                {
                    XmlNode projectedXmlNode = SettingsDoc.DocumentElement.SelectSingleNode("/CommunicationSimulatorSettings/Receive_End_Mode");
                    // A missing Receive_End_Mode node gives a null oldValue, so neither rename
                    // below runs and the null node is never dereferenced.
                    string oldValue = projectedXmlNode != null ? projectedXmlNode.InnerText : null;

                    // Renames old enum names to the current ones. For example,
                    // <Receive_End_Mode>Bytes</Receive_End_Mode> becomes STX_ETX_Bytes and Count
                    // becomes Byte_Count; any other value is kept as is.
                    if (oldValue == "Bytes")
                    {
                        projectedXmlNode.InnerText = "STX_ETX_Bytes";
                    }

                    if (oldValue == "Count")
                    {
                        projectedXmlNode.InnerText = "Byte_Count";
                    }
                }
            }

            // OuterXml serializes the whole document, including the edits made above, as the input
            // for the XmlSerializer.
            return SettingsDoc.OuterXml;
        }

        /// <summary>
        /// Copies every saved name/value pair from mIntiVariables into the message handler through
        /// the shared helper, in list order. An empty list sets nothing.
        /// </summary>
        private void InitVariables()
        {
            //Now give all the variables that were in the MessageHandler their initial values
            foreach (AutoResponseStaticVariable var in mIntiVariables)
            {
                MessageHandlerSystem.Helpers.SetSimulatorVariableValue(var.Name, var.Value);
            }
        }

        /// <summary>
        /// Clear the device commands in the send box
        /// </summary>
        private void addDeviceCommandsToSendBox()
        {
            //When we have loaded a new simulator file we need to refresh the device commands
            this.Invoke((System.Windows.Forms.MethodInvoker)delegate
            {
                // The clear runs through Invoke so the combo box is changed on the UI thread.
                // Invoke needs the form's window handle to exist already.
                mCommunicationsDockableWindow.SendText.Items.Clear();
            });
        }

        /// <summary>
        /// Save the the state of the program and the last in the form CommunicationsSimulatorLocalInstance.settings for use the next time the program is run
        /// </summary>
        private void SaveProgramState()
        {
            // Only LastFileOpenPath is saved in the state file, which is written next to the
            // executable.
            ProgramState myProgramState = new ProgramState();

            myProgramState.LastFileOpenPath = mCurrentFullPathForSimulator;
            

            try
            {
                XmlSerializer SerializerObj = new XmlSerializer(myProgramState.GetType());
                // The path is built by joining the executable's folder and the file name with a
                // backslash.
                TextWriter WriteFileStream = new StreamWriter(Path.GetDirectoryName(Application.ExecutablePath) + "\\CommunicationsSimulatorLocalInstance.settings");
                SerializerObj.Serialize(WriteFileStream, myProgramState);
                WriteFileStream.Close();
                // The layout save is inside the same try block, so a failure while writing the
                // state file also skips saving the layout.
                SaveDesktopLayout();
            }
            catch (System.Exception ex)
            {
                DiagnosticLog.Write("WARN", "Settings", "Could not save local instance state", ex);
            }
        }

        /// <summary>
        /// Writes the dock layout as UTF-8 XML next to the executable under
        /// CommunicationsSimulatorDesktopFileName. Failures are only logged as warnings, so the
        /// closing sequence that calls this carries on.
        /// </summary>
        private void SaveDesktopLayout()
        {
            try
            {
                dockPanel1.SaveAsXml(Path.GetDirectoryName(Application.ExecutablePath) + "\\" + CommunicationsSimulatorDesktopFileName, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write("WARN", "Layout", "Could not save desktop layout", ex);
            }
        }
        /// <summary>
        /// Delegates to LoadDesktopFile, which falls back to a built-in default layout when this
        /// file does not exist.
        /// </summary>
        private void LoadDesktopLayout()
        {
            LoadDesktopFile(Path.GetDirectoryName(Application.ExecutablePath) + "\\" + CommunicationsSimulatorDesktopFileName);
        }

        /// <summary>
        /// Returns the deserialized state, or a new default ProgramState when the file is absent.
        /// Unlike the save path, deserialization errors here are not caught and reach the caller.
        /// </summary>
        private ProgramState LoadProgramState()
        {
            if (File.Exists(Path.GetDirectoryName(Application.ExecutablePath) + "\\CommunicationsSimulatorLocalInstance.settings"))
            {
                XmlSerializer SerializerObj = new XmlSerializer(typeof(ProgramState));

                TextReader Reader = new StreamReader(Path.GetDirectoryName(Application.ExecutablePath) + "\\CommunicationsSimulatorLocalInstance.settings");
                ProgramState myState = (ProgramState)SerializerObj.Deserialize(Reader);
                Reader.Close();
                return myState;
            }
            else
            {
                return new ProgramState();
            }
        }
        /// <summary>
        /// Given to dockPanel1.LoadFromXml as the deserializer, and called once per saved layout
        /// entry to return the window instance for that persist string. Protocol windows are stored
        /// as the full type name plus ".Client" or ".Server", and the first argument to each Show
        /// method selects the role (false for client, true for server). For these non-generic
        /// types, Type.ToString() gives the same namespace-qualified name as FullName, so both
        /// kinds of comparison match the same text.
        /// </summary>
        private WeifenLuo.WinFormsUI.Docking.IDockContent GetContentFromPersistString(string persistString)
        {
            // Some windows are created on demand through the Ensure methods before being returned;
            // the others are returned from fields that already exist.
            if (persistString == typeof(CommunityWindow).FullName)
            {
                EnsureCommunity();
                return communityWindow;
            }
            if (persistString == (typeof(ProfinetWindow).FullName + ".Client"))
            {
                return ShowProfinet(false, false);
            }
            if (persistString == (typeof(ProfinetWindow).FullName + ".Server"))
            {
                return ShowProfinet(true, false);
            }
            if (persistString == (typeof(FdxWindow).FullName + ".Client"))
            {
                return ShowFdx(false, false);
            }
            if (persistString == (typeof(FdxWindow).FullName + ".Server"))
            {
                return ShowFdx(true, false);
            }
            if (persistString == (typeof(ModbusWindow).FullName + ".Client"))
            {
                return ShowModbus(false, false);
            }
            if (persistString == (typeof(ModbusWindow).FullName + ".Server"))
            {
                return ShowModbus(true, false);
            }
            if (persistString == (typeof(OpcUaWindow).FullName + ".Client"))
            {
                return ShowOpcUa(false, false);
            }
            if (persistString == (typeof(OpcUaWindow).FullName + ".Server"))
            {
                return ShowOpcUa(true, false);
            }
            if (persistString == typeof(EtherCatMasterWindow).ToString())
            {
                // When the EtherCAT master feature is disabled, this entry yields null instead of
                // creating the window.
                if (!ApplicationFeatures.EtherCatMasterEnabled)
                    return null;
                EnsureEtherCatMaster();
                return etherCatMasterWindow;

            }
            if (persistString == typeof(EtherCatSnifferWindow).ToString())
            {
                EnsureEtherCatSniffer();
                return etherCatSnifferWindow;
            }
            if (persistString == typeof(AiAgentWindow).ToString())
            {
                return mAiAgentWindow;
            }
            if (persistString == typeof(ModbusSnifferWindow).ToString())
            {
                return EnsureModbusSniffer();
            }
            if (persistString == typeof(VariableGraphWindow).ToString())
            {
                return mVariableGraphWindow;
            }    
            else if (persistString == typeof(EditFiltersDockableWindow).ToString())
            {
                return mEditFiltersDockableWindow;
            }
            else if (persistString == typeof(CommunicationsDockableWindow).ToString())
            {
                return mCommunicationsDockableWindow;
            }
            else if (persistString == typeof(PropertyDockableWindow).ToString())
            {
                return mPropertyDockableWindow;
            }
            else if (persistString == typeof(DeviceCommandsEditorDockableWindow).ToString())
            {
                return mDeviceCommandEditorDockableWindow;
            }
            else if (persistString == typeof(InitVariablesDockableWindow).ToString())
            {
                return mInitVariablesDockableWindow;
            }
            else if (persistString == typeof(MessageHandlerSystem.LocalVariableToolDockableWindow).ToString())
            {
                return mLocalVariableToolDockableWindow;
            }
            else if (persistString == typeof(DeviceCommandsToolDockableWindow).ToString())
            {
                return mDeviceCommandsToolDockableWindow;
            }
            else if (persistString == typeof(ScriptingHandlerSystem.ScriptingSystemEditorDockableWindow).ToString())
            {
                return mScriptingSystemEditorDockableWindow;
            }
            else if (persistString == typeof(MessageHandlerSystem.AutoResponseEditor).ToString())
            {
                return mMessageHandler.are;
            }
            else if (persistString == typeof(MessageTracerDockableWindow).ToString())
            {
                return mMessageTracerDockableWindow;
            }
            else if (persistString == typeof(CanCommunication.CanTransmitDockableWindow).ToString())
            {
                return mCanTransmitDockableWindow;
            }
            else if (persistString == typeof(CanCommunication.CanReceiveDockableWindow).ToString())
            {
                return mCanReceiveDockableWindow;
            }
            else if (persistString == typeof(CanCommunication.CanWatchDockableWindow).ToString())
            {
                return mCanWatchDockableWindow;
            }
            else if (persistString == typeof(CanCommunication.CanStatisticsDockableWindow).ToString())
            {
                return mCanStatisticsDockableWindow;
            }
            else if (persistString == typeof(WebHttpClient.WebHttpClientDockableWindow).ToString())
            {
                return mWebHttpClientDockableWindow;
            }
            else if (persistString == typeof(WebHttpClient.WebSnifferWindow).ToString())
            {
                return webSniffer;
            }
            else if (persistString == typeof(NetStatHelperSystem.NetStatDockableWindow).ToString())
            {
                return mNetStatDockableWindow;
            }
            else if (persistString == typeof(SequenceHandlerSystem.SequenceBuilderDockableWindow).ToString())
            {
                return mSequenceBuilderDockableWindow;
            }
            // An unrecognized persist string shows two message boxes, the second containing the
            // string itself, and then returns null.
            MessageBox.Show("Trying to restore posision of a window not handled in function GetContentFromPersistString");
            MessageBox.Show(persistString);
            return null;
        }

        /// <summary>
        /// Pressing Enter in the send box sends its text. SuppressKeyPress stops the key from
        /// reaching the control, so no KeyPress event is raised for it.
        /// </summary>
        private void CommunicationsFormSendTextCombobox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter || e.KeyValue == (int)Keys.Enter)
            {
                CommunicationsFormSendButton_Click(null, null);
                e.SuppressKeyPress = true;

            }
        }

        /// <summary>
        /// A close request can pass through this handler several times. Each pass that needs to
        /// wait sets e.Cancel before returning, and a later Close call re-enters. Because the
        /// method is async void, e.Cancel is only observed up to the first await, so the recording
        /// wait cancels first and then calls Close again once it finishes.
        /// </summary>
        private async void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // While the EtherCAT master window is open, the host close is cancelled. The request
            // is recorded in closeHostAfterEtherCatWindow, and that window is closed first.
            if (etherCatMasterWindow != null)
            {
                e.Cancel = true;
                closeHostAfterEtherCatWindow = true;
                etherCatMasterWindow.Close();
                return;
            }
            // This is set only after the recording drain has finished, so the final Close call
            // passes straight through.
            if (recordingCloseReady)
                return;
            // Any close attempt made while recordings are still being saved, or while the save
            // prompt is being prepared, is refused.
            if (waitingForRecordingClose)
            {
                e.Cancel = true;
                return;
            }
            if (closePreparationPending)
            {
                e.Cancel = true;
                return;
            }
            // The save-prompt phase runs once per successful decision. closeDecisionAccepted then
            // stays true, so later re-entries after the sniffer or recording waits skip the
            // prompt.
            if (!closeDecisionAccepted)
            {
                // The flag is reset in the finally block, so choosing Cancel or a failed save
                // still re-enables this phase and the user is asked again on the next attempt.
                closePreparationPending = true;
                try
                {
                SaveDesktopLayout();

                StopRepeat();

                // Packet capture is stopped explicitly for both Pcap communication types before
                // the general close of all communications.
                if ((mSimulatorSettings.EffectiveCommunicationType == Common.CommunicationType.Pcap) || mSimulatorSettings.EffectiveCommunicationType == Common.CommunicationType.Pcapv2)
                {
                    mCommunicationsHandler1.PCAP_StopCapturing(mPcapDevice);
                }
                // Communications and the variable synchronizer are closed before the save prompt,
                // so choosing Cancel leaves the form open with them closed.
                CloseAllCommunications();

                mCommunicationsHandlerVariablesynchroniser.CloseCommunications();

                //Ask to save changes before exiting
                if (mSettingsDirty)
                {
                    DialogResult res = MessageBox.Show("Do you want to save changes?", mAppName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation);
                    if (res == System.Windows.Forms.DialogResult.Cancel)
                    {
                        e.Cancel = true;
                        return;
                    }
                    else if (res == System.Windows.Forms.DialogResult.Yes)
                    {
                        this.toolStripButton_Save_Click("", null);
                        // Saving can leave the settings dirty, for example when the save is
                        // cancelled or fails. In that case the close is aborted instead of
                        // discarding the changes.
                        if (mSettingsDirty)
                        {
                            e.Cancel = true;
                            return;
                        }
                        SaveMainFormSettings();
                        e.Cancel = false;
                    }
                    else if (res == System.Windows.Forms.DialogResult.No)
                    {
                        SaveMainFormSettings();
                        e.Cancel = false;
                    }
                }
                else
                {
                    SaveMainFormSettings();
                    e.Cancel = false;
                }
                    closeDecisionAccepted = true;
                }
                finally
                {
                    closePreparationPending = false;
                }
            }

            // The web sniffer must finish closing before the form does. The close is cancelled and
            // CompleteSnifferClose is started once, with snifferClosePending preventing a second
            // start on re-entry.
            if (!snifferCloseReady && webSniffer != null)
            {
                e.Cancel = true;
                if (!snifferClosePending)
                    CompleteSnifferClose();
                return;
            }

            // When every queued recording task has already completed, the close is allowed to go
            // ahead in this same pass without waiting.
            BeginRecordingDrain();
            var drainTask = Task.WhenAll(recordingDrains.ToArray());
            if (drainTask.IsCompleted)
            {
                recordingCloseReady = true;
                return;
            }

            // Otherwise the close is cancelled and the form disabled while the drain is awaited.
            // Afterwards, Close re-enters this handler and exits early on recordingCloseReady,
            // unless the form was disposed in the meantime.
            e.Cancel = true;
            waitingForRecordingClose = true;
            Enabled = false;
            toolStripStatusLabel_TimeDiff.Text = "Closing: queued recordings are being saved...";
            await drainTask;
            recordingCloseReady = true;
            waitingForRecordingClose = false;
            if (!IsDisposed)
            {
                Enabled = true;
                Close();
            }
            return;
        }
        #region Repeat functions

        /// <summary>
        /// The single button toggles between starting and stopping according to
        /// mCurrentlyRepeating.
        /// </summary>
        private void CommunicationsFormRepeatButton_Click(object sender, EventArgs e)
        {
            if (mCurrentlyRepeating == false)
            {
                StartRepeat();
            }
            else
            {
                StopRepeat();
            }
        }

        /// <summary>
        /// Starts a periodic send of the current send-box text. The delay box holds seconds, which
        /// are converted to a millisecond period. For example, "0.25" gives 250 ms, and anything
        /// below 0.001 is rewritten to "0.001", giving 1 ms.
        /// </summary>
        private void StartRepeat()
        {
            if (mCurrentlyRepeating == false)
            {
                // Text that does not parse as a number leaves repeat mode off and the buttons
                // unchanged.
                if (!double.TryParse(mCommunicationsDockableWindow.RepeatDelayTextbox.Text, out _))
                {
                    return;
                }
                this.mCommunicationsDockableWindow.RepeatButton.Text = "Stop";
                mCurrentlyRepeating = true;
                this.mCommunicationsDockableWindow.SendButton.Enabled = false;
                mCommunicationsDockableWindow.RepeatDelayTextbox.Enabled = false;
                if (Convert.ToDouble(mCommunicationsDockableWindow.RepeatDelayTextbox.Text) < .001)
                {
                    mCommunicationsDockableWindow.RepeatDelayTextbox.Text = Convert.ToString(.001);
                }

                // A new timer is created on each start, and StopRepeat stops the instance held in
                // mRepeatTimer.
                mRepeatTimer = new Multimedia.Timer();

                mRepeatTimer.Mode = Multimedia.TimerMode.Periodic;
                mRepeatTimer.Period = Convert.ToInt32(Convert.ToDouble(mCommunicationsDockableWindow.RepeatDelayTextbox.Text) * 1000);

                mRepeatTimer.Resolution = 1;  // Needed to make sure the timer event occurs immediately
                // Ticks are routed through the form as the synchronizing object, and
                // mmRepeatTimer_Tick reads the send text from the UI control.
                mRepeatTimer.SynchronizingObject = this;
                mRepeatTimer.Tick += new System.EventHandler(mmRepeatTimer_Tick);
                mRepeatTimer.Start();
            }
        }
        /// <summary>
        /// Restores the button text and the enabled state through Invoke. The null check covers a
        /// repeat that was never started, which happens when closing or starting a new file without
        /// ever repeating.
        /// </summary>
        private void StopRepeat()
        {
            this.Invoke((System.Windows.Forms.MethodInvoker)delegate
            {
                mCommunicationsDockableWindow.RepeatButton.Text = "Repeat";
                mCurrentlyRepeating = false;
                mCommunicationsDockableWindow.SendButton.Enabled = true;
                mCommunicationsDockableWindow.RepeatDelayTextbox.Enabled = true;
            });
            if (mRepeatTimer != null)
            {
                mRepeatTimer.Stop();
            }
        }
        /// <summary>
        /// Monitor.TryEnter does not wait. When a previous send still holds locker, this tick is
        /// skipped rather than queued, so a send slower than the period drops ticks instead of
        /// piling them up.
        /// </summary>
        private void mmRepeatTimer_Tick(object sender, EventArgs e)
        {
            if (System.Threading.Monitor.TryEnter(locker))  // Attempt to use the variable. 
            {
                try
                {
                    CommunicationsFormSend(mCommunicationsDockableWindow.SendText.Text);
                }
                finally
                {
                    System.Threading.Monitor.Exit(locker);
                }
            }
        }
        #endregion

        /// <summary>
        /// Uses the same save prompt as closing. Cancel, or a save that leaves the settings dirty,
        /// keeps the current file. Otherwise the tool windows are hidden, the sessions stopped and
        /// the settings replaced with defaults.
        /// </summary>
        private void toolStripButton_NewFile_Click(object sender, EventArgs e)
        {
            //Ask to save changes before exiting 
            if (mSettingsDirty)
            {
                DialogResult res = MessageBox.Show("Do you want to save changes?", mAppName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation);
                if (res == System.Windows.Forms.DialogResult.Cancel)
                {
                    return;
                }
                else if (res == System.Windows.Forms.DialogResult.Yes)
                {
                    this.toolStripButton_Save_Click("", null);
                    if (mSettingsDirty)
                    {
                        return;
                    }
                }
            }

            mCanReceiveDockableWindow.Hide();
            StopFdx();
            StopProfinet();
            StopModbus();
            StopOpcUa();
            mCanStatisticsDockableWindow.Hide();
            mCanTransmitDockableWindow.Hide();
            mCanStatisticsDockableWindow.Hide();
            mCanWatchDockableWindow.Hide();
            mNetStatDockableWindow.Hide();
            mSequenceBuilderDockableWindow.Hide();
            ResetPassiveModbus();
            mVariableGraphWindow?.ResetForFile();
            etherCatSnifferWindow?.BeginCapture();
            mMessageHandler.LocalVariables.Clear();
            
            mSimulatorSettings = new CommunicationSimulatorSettings();

            // A new CanBus instance is given to both the communications handler and the settings,
            // so both refer to the same bus object.
            mCanBus = new CanCommunication.CanBus();
            mCommunicationsHandler1.CANBus = mCanBus;
            mSimulatorSettings.CanBus = mCanBus;

            mIntiVariables = mSimulatorSettings.InitVariableValues;
            mSimulatorSettings.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(SimulatorSettings_PropertyChanged);

            PopulateDisplayNameToPropertyTable();
            // An empty path marks the settings as a new file with no location yet.
            mCurrentFullPathForSimulator = "";
            SetupGUIBinding();
            HideOrExposePropertyGridSections();
            ClearDirtyFlag();

            mMessageTracerDockableWindow.CommandAndResponsesHandler.Clear();
            mCommunicationsDockableWindow.ClearDisplay();
            // The zoom of the output window is reset to 1 along with its contents.
            mCommunicationsDockableWindow.OutputWindow.ZoomFactor = 1;
            mCommunicationsDockableWindow.Activate();
        }

        /// <summary>
        /// Dumps the receive buffer of one handler into the log. Only in MITM buffer mode does the
        /// second button select handler 2; otherwise handler 1 is used, and that buffer's warning
        /// count is reset.
        /// </summary>
        private void toolStripButton_DataInBuffer_Click(object sender, EventArgs e)
        {
            int bufferIndex = IsMitmBufferMode && sender == toolStripButton_DataInBuffer2 ? 1 : 0;
            CommunicationsHandlerSystem.CommunicationsHandler handler = bufferIndex == 0 ? mCommunicationsHandler1 : mCommunicationsHandler2;
            byte[] data = handler.DumpBuffer();
            bufferWarningCounts[bufferIndex] = 0;
            RefreshBufferWarnings();
            string stringFromBuff = "";
            if (mSimulatorSettings.Message_Window_Converter == MessageWindowConverter.Scripted) //if we are using a message window plugin must send bytes since we don't know what encoding
            {
                stringFromBuff = Utilities.ByteArrayToHexString(data);
            }
            else
            {
                // With Show_Whitespace on, whitespace characters are replaced by bracketed names
                // using the chosen Bracket_DataType; otherwise the decoded text is shown as is.
                if (mSimulatorSettings.Show_Whitespace)
                {
                    stringFromBuff = Utilities.ReplaceWhitespaceWithBracketsInString(mStandardStringEncoder.GetString(data), mSimulatorSettings.Bracket_DataType);
                }
                else
                {
                    stringFromBuff = mStandardStringEncoder.GetString(data);
                }
            }

            // In MITM mode the prefix names the device and its nickname, for example "Buffer Dump
            // Device 2 [name] :> ". Otherwise it is just "Buffer Dump :> ".
            mCommunicationsDockableWindow.AppendTextToLog((IsMitmBufferMode ? "Buffer Dump Device " + (bufferIndex + 1) + " [" + handler.Remote1_Nickname + "] :> " : "Buffer Dump :> ") + stringFromBuff + Environment.NewLine);
        }

        /// <summary>
        /// Edits the message-window script in a modal dialog. Only when the dialog returns OK is
        /// the code stored, compiled and the resulting assembly given to both the form and the
        /// message handler. Any other result leaves the stored script and the compiled assembly
        /// unchanged.
        /// </summary>
        private void toolStripButton_WindowTextScriptEditor_Click(object sender, EventArgs e)
        {
            ScriptingSystemEditor editorForm = new ScriptingSystemEditor();
            editorForm.ScriptCode = (string)mSimulatorSettings.ScriptingCode.ScriptCode.Clone();
            editorForm.Text = "Message Window Convert Script";
            editorForm.AllowDebug = mAllowDebug;
            editorForm.ShowDialog();

            if (editorForm.DialogResult == DialogResult.OK)
            {
                mSimulatorSettings.ScriptingCode.ScriptCode = editorForm.ScriptCode;

                CompilerResult results = CompileScript(mSimulatorSettings.ScriptingCode.ScriptCode, "SimulatorScripting");
                mCompiledScript = results.CompiledAssembly;
                mMessageHandler.CompiledScript = mCompiledScript;
            }
        }

        /// <summary>
        /// Removes the current send text from the history list only when it is an exact item, and
        /// leaves the list alone otherwise.
        /// </summary>
        private void removeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (mCommunicationsDockableWindow.SendText.Items.Contains(mCommunicationsDockableWindow.SendText.Text))
            {
                mCommunicationsDockableWindow.SendText.Items.Remove(mCommunicationsDockableWindow.SendText.Text);
            }
        }

        private void toolStripButton_DeviceCommands_Click(object sender, EventArgs e)
        {
            if (mDeviceCommandsToolDockableWindow.IsHidden == true)
            {
                // The dock state is set after Show, which first places the window on dockPanel1;
                // the same toggle pattern is used for the other tool windows below.
                mDeviceCommandsToolDockableWindow.Show(dockPanel1); //this will show it on the docking panel
                mDeviceCommandsToolDockableWindow.DockState = DockState.DockLeft;
            }
            else
            {
                mDeviceCommandsToolDockableWindow.Hide();
            }
        }

        private void dctw_ButtonPressed(object sender, EventArgs e)
        {
            //This function is called when a button on the DeviceCommandsToolDockableWindow is pressed

            if ((sender as System.Windows.Forms.Button).Tag is string) //If a string is associated with this button
            {
                string msg = (sender as System.Windows.Forms.Button).Tag as string;
                // A button's tag text is first tried as a script command against the compiled
                // script. A null error means it completed; otherwise the failure is logged. Only
                // when TryInvoke returns false is the text sent as a raw message.
                if (ScriptCommand.TryInvoke(msg, mCompiledScript, out var scriptError))
                    mCommunicationsDockableWindow.AppendTextToLog("SCRIPT COMMAND: " + (scriptError == null ? "Completed " + msg : "Failed: " + scriptError) + Environment.NewLine);
                else
                    CommunicationsFormSend(msg);
            }
        }

        private void toolStripButton_ShowVariableWindow_Click(object sender, EventArgs e)
        {
            if (mLocalVariableToolDockableWindow.IsHidden == true)
            {
                mLocalVariableToolDockableWindow.Show(dockPanel1); //this will show it on the docking panel
                mLocalVariableToolDockableWindow.DockState = DockState.DockRight;
            }
            else
            {
                mLocalVariableToolDockableWindow.Hide();
            }
        }

        private void toolStripButton_PlayEventToScript_Click(object sender, EventArgs e)
        {
            // The checked state that the toolbar button has after the click decides whether Start
            // or Stop is reported to the script.
            if (((ToolStripButton)sender).Checked == true)
            {
                mMessageHandler.UserPressedStartStopToolbarButtonViaScript(StartStopNotification.Start);
            }
            else
            {
                mMessageHandler.UserPressedStartStopToolbarButtonViaScript(StartStopNotification.Stop);
            }
        }
        /// <summary>
        /// Lets through only control keys, digits and a single decimal point. For example, typing
        /// '.' into "1.5" is rejected. Pasted text does not go through KeyPress, which is why
        /// StartRepeat still checks the value with TryParse.
        /// </summary>
        private void CommunicationsFormRepeatDelayTextbox_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && (e.KeyChar != '.'))
            {
                e.Handled = true;
            }

            // only allow one decimal point
            if (e.KeyChar == '.' && (sender as System.Windows.Forms.TextBox).Text.IndexOf('.') > -1)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Handles F1 for context help, Ctrl+Alt+C to open communications, Ctrl+Alt+D to close them
        /// and Ctrl+S to save. Returning true stops further processing of the key. The comparisons
        /// require exact combinations, so Ctrl+Shift+S, for instance, falls through to the base
        /// handler.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F1)
            {
                OpenHelp(CurrentHelpTopic());
                return true;
            }
            if ((int)keyData == (int)(Keys.C | Keys.Control | Keys.Alt)) // Open Communications
            {
                SetupAndOpenCommunications(true);
                return true;
            }
            if ((int)keyData == (int)(Keys.D | Keys.Control | Keys.Alt)) // Close Communications
            {
                CloseAllCommunications();
                return true;
            }
            if ((int)keyData == (int)(Keys.S | Keys.Control)) // Save
            {
                toolStripButton_Save_Click("Save", null);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void toolStripButton_EditDeviceCommands_Click(object sender, EventArgs e)
        {
            if (mDeviceCommandEditorDockableWindow.IsHidden == true)
            {
                mDeviceCommandEditorDockableWindow.Show(dockPanel1); //this will show it on the docking panel
                mDeviceCommandEditorDockableWindow.DockState = DockState.DockRight;
            }
            else
            {
                mDeviceCommandEditorDockableWindow.Hide();
            }
        }


        private void toolStripButton_InitVariableWindow_Click(object sender, EventArgs e)
        {
            if (mInitVariablesDockableWindow.IsHidden == true)
            {
                mInitVariablesDockableWindow.Show(dockPanel1); //this will show it on the docking panel
                mInitVariablesDockableWindow.DockState = DockState.DockRight;
            }
            else
            {
                mInitVariablesDockableWindow.Hide();
            }
        }


        /// <summary>
        /// Opens the file dialog in a Desktops folder beside the executable, creating the folder if
        /// needed. Any exception from loading is dropped here, and LoadDesktopFile already reports
        /// its own errors in a message box.
        /// </summary>
        private void toolStripButton_OpenDesktop_Click(object sender, EventArgs e)
        {
            openFileDialog1.Filter = "Desktop|*.Desktop";
            openFileDialog1.FileName = "";
            openFileDialog1.Title = "Open Simulator Desktop File";
            string desktopFolder = System.IO.Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Desktops");
            if (!System.IO.Directory.Exists(desktopFolder))
                System.IO.Directory.CreateDirectory(desktopFolder);
            openFileDialog1.InitialDirectory = desktopFolder;

            if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string file = openFileDialog1.FileName;
                try
                {
                    LoadDesktopFile(file);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Replaces the current dock layout with the one in the file. Every content is hidden and
        /// detached first, and LoadFromXml then calls GetContentFromPersistString for each saved
        /// entry.
        /// </summary>
        private void LoadDesktopFile(string file)
        {
            if (File.Exists(file))
            {
                try
                {
                    // Walks backwards because detaching a content from the panel can remove it
                    // from Contents, which would shift the later indexes in a forward loop.
                    for (int i = dockPanel1.Contents.Count - 1; i >= 0; i--)
                    {
                        dockPanel1.Contents[i].DockHandler.Hide();
                        dockPanel1.Contents[i].DockHandler.DockPanel = null;
                    }

                    DeserializeDockContent m_deserializeDockContent = new DeserializeDockContent(GetContentFromPersistString);
                    dockPanel1.LoadFromXml(file, m_deserializeDockContent);

                    // The desktop path is recorded only after the layout loads without an
                    // exception.
                    mCurrentFullPathForDesktop = file;

                    //If we fail to load the desktop setup the desktop with what we have
                }
                catch (System.Exception ex)
                {
                    // When the XML fails to load, a minimal layout with the communications and
                    // scripting windows is shown, the main pane is recorded, and the error message
                    // is displayed.
                    this.mCommunicationsDockableWindow.Show(dockPanel1);
                    mScriptingSystemEditorDockableWindow.Show(dockPanel1);
                    this.mCommunicationsDockableWindow.Show(dockPanel1);
                    this.mMainDockPane = mCommunicationsDockableWindow.Pane;
                    MessageBox.Show(ex.Message, "Error Loading Desktop XML");
                }

            }
            //If we can't find a desktop then just setup some one here
            else
            {
                // With no desktop file, the default layout also adds the property window docked on
                // the right.
                this.mCommunicationsDockableWindow.Show(dockPanel1);
                mScriptingSystemEditorDockableWindow.Show(dockPanel1);
                this.mCommunicationsDockableWindow.Show(dockPanel1);
                this.mMainDockPane = mCommunicationsDockableWindow.Pane;
                mPropertyDockableWindow.Show(dockPanel1);
                mPropertyDockableWindow.DockState = DockState.DockRight;
            }
            // The AI agent window is shown after every outcome: loaded, failed or missing file.
            ShowAiAgent();
        }
        

    }
}
