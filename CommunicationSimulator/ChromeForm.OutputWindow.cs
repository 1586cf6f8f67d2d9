/*
 * Handles the simulator form's output-window toolbar, time-difference readouts, script and
 * remote-module sends, file recording, window-settings persistence and the initial push of loaded
 * settings into every dockable window and subsystem. Outgoing API messages are built from raw
 * bytes and then pass through filtering, printing, the sending manipulation script and the message
 * tracer before the chosen communications handler transmits them. Recording uses one current pair
 * of recorder fields plus a generation counter. CreateNewLogFile replaces the recorders,
 * WriteToFile appends to whichever is current, and StopRecordingInBackground detaches them and
 * awaits their drains. Faults come back through RecordingFailed, which ignores generations that
 * have already been replaced, and flushfileBufferToFileAndClose disposes the recorders and blocks
 * until every recorded drain has finished.
 */
#pragma warning disable 1591

using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CommunicationSimulator {
    /// <summary>
    /// Chrome form.
    /// </summary>
    public partial class ChromeForm : System.Windows.Forms.Form {

        /// <summary>
        /// Opens the current recording destination in Windows Explorer.
        /// </summary>
        private void OpenRecordingFolder()
        {
            // Resolving the folder, creating it and launching the shell all share one try, so any
            // failure shows up as a message box and nothing is thrown.
            try
            {
                var folder = RecordingFolder();
                // The configured or default Logs folder may not exist before the first recording,
                // and creating it lets the shell open it. The call does nothing if the folder
                // already exists.
                Directory.CreateDirectory(folder);
                // UseShellExecute makes the shell open the folder path in Explorer instead of
                // trying to run it as an executable.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(folder)
                    {
                        UseShellExecute = true
                    });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Open Log File Folder",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Logs to file tool bar button_ click.
        /// </summary>
        private void LogToFileToolBarButton_Click(object sender, EventArgs e) {
            // The click has already toggled Checked, so the new state decides whether recording
            // starts or stops.
            if ((mCommunicationsDockableWindow.LogToFileToolBarButton.Checked)) {
                mSimulatorSettings.Log_To_File = true;
                try
                {
                    // If the recorder cannot be created, the setting and the button are set back
                    // so the UI does not show recording as active. The error goes to the
                    // diagnostic log and the output window.
                    CreateNewLogFile();
                }
                catch (Exception ex)
                {
                    mSimulatorSettings.Log_To_File = false;
                    mCommunicationsDockableWindow.LogToFileToolBarButton.Checked = false;
                    DiagnosticLog.Write("ERROR", "Recording", "Could not start recording", ex);
                    mCommunicationsDockableWindow.AppendTextToLog("SYSTEM: Could not start recording: " + ex.Message + Environment.NewLine);
                }
            }
            else {
                mSimulatorSettings.Log_To_File = false;
                // Stopping is asynchronous, so this returns while queued messages are still being
                // written.
                StopRecordingInBackground();
            }
        }
        
        /// <summary>
        /// Shows the white space tool bar button_ click.
        /// </summary>
        private void ShowWhiteSpaceToolBarButton_Click(object sender, EventArgs e) {
            // The checked state reaches Show_Whitespace through the binding made in
            // SetupGUIBinding. The delay timer refreshes the property grid later, and the settings
            // are marked as changed.
            mUpdateDataPropertyGridDelay.Start();
            SetDirtyFlag();
        }
        
        /// <summary>
        /// Filters the output window tool bar button_ click.
        /// </summary>
        private void FilterOutputWindowToolBarButton_Click(object sender, EventArgs e) {
            // Writes the same FilterSystemEnabled value that the CheckStateChanged handler below
            // sets.
            mSimulatorSettings.FilterSystemEnabled = mCommunicationsDockableWindow.FilterOutputWindowToolBarButton.Checked;
        }
        
        /// <summary>
        /// Edits the filter window tool bar button_ click.
        /// </summary>
        private void EditFilterWindowToolBarButton_Click(object sender, EventArgs e) {
            // Toggles the filter editor. When it is shown, it is first attached to dockPanel1 and
            // then docked along the bottom edge.
            if ((mEditFiltersDockableWindow.IsHidden)) {
                mEditFiltersDockableWindow.Show(this.dockPanel1);
                mEditFiltersDockableWindow.DockState = WeifenLuo.WinFormsUI.Docking.DockState.DockBottom;
            }
            else {
                mEditFiltersDockableWindow.Hide();
            }
        }
        
        /// <summary>
        /// Filters the output window tool bar button_ check state changed.
        /// </summary>
        private void FilterOutputWindowToolBarButton_CheckStateChanged(object sender, EventArgs e) {
            // The direct cast requires that this handler be attached only to a ToolStripButton.
            if (((System.Windows.Forms.ToolStripButton)(sender)).Checked) {
                mSimulatorSettings.FilterSystemEnabled = true;
            }
            else {
                mSimulatorSettings.FilterSystemEnabled = false;
            }
        }
        
        /// <summary>
        /// Pauses the output window tool bar button_ check state changed.
        /// </summary>
        private void PauseOutputWindowToolBarButton_CheckStateChanged(object sender, EventArgs e) {
            // Mirrors the pause button into Freeze_Communication_Output_Window, and the delayed
            // grid refresh then shows the new value.
            if (((System.Windows.Forms.ToolStripButton)(sender)).Checked) {
                mSimulatorSettings.Freeze_Communication_Output_Window = true;
            }
            else {
                mSimulatorSettings.Freeze_Communication_Output_Window = false;
            }
            mUpdateDataPropertyGridDelay.Start();
        }
        
        /// <summary>
        /// Callback used to handle the mCommunication form output window selection changed event.
        /// </summary>
        private void mCommunicationsFormOutputWindow_SelectionChanged(object sender, EventArgs e) {
            DateTime lStartTime;
            DateTime lEndTime;
            TimeSpan lTimeSpan;
            // While the output window is updating, its selection is not measured and the label
            // shows zero.
            if (mCommunicationsDockableWindow.UpdatingDisplay) {
                toolStripStatusLabel_TimeDiff.Text = "0min(s) 0sec(s) 0mil(s)";
                return;
            }
            // Finds every hh:mm:ss.fff time stamp in the selected text. The unescaped dot matches
            // any character in that position.
            System.Text.RegularExpressions.MatchCollection lMatcher = System.Text.RegularExpressions.Regex.Matches(((System.Windows.Forms.RichTextBox)(sender)).SelectedText, "\\d\\d:\\d\\d:\\d\\d.\\d\\d\\d");
            // At least two stamps are needed, and only the first and the last are used. For
            // example, a selection that starts at 12:00:01.250 and ends at 12:00:03.100 yields
            // 0min(s) 1sec(s) 850mil(s).
            if ((lMatcher.Count > 1)) {
                // Parsing a time-only string gives both values the same current date, so only the
                // time of day is compared.
                lStartTime = System.DateTime.Parse(lMatcher[0].Value);
                lEndTime = System.DateTime.Parse(lMatcher[(lMatcher.Count - 1)].Value);
                lTimeSpan = lEndTime.Subtract(lStartTime);
                // Only the Minutes, Seconds and Milliseconds components are shown, and hours are
                // dropped. A span of 1:02:03.004 displays as 2min(s) 3sec(s) 4mil(s).
                this.toolStripStatusLabel_TimeDiff.Text = ((((lTimeSpan.Minutes.ToString() + "min(s) ") 
                                + (lTimeSpan.Seconds.ToString() + "sec(s) ")) 
                                + (lTimeSpan.Milliseconds.ToString() + "mil(s) ")));
            }
            else {
                toolStripStatusLabel_TimeDiff.Text = "0min(s) 0sec(s) 0mil(s)";
            }
        }
        
        /// <summary>
        /// Callback used to handle the data grid view selection changed event.
        /// </summary>
        private void DataGridView_SelectionChanged(object sender, EventArgs e) {
            System.Text.RegularExpressions.Match lMatchStart;
            System.Text.RegularExpressions.Match lMatchEnd;
            DateTime lStartTime;
            DateTime lEndTime;
            TimeSpan lTimeSpan;
            // The first path applies when at least two cells are selected and both the first and
            // the last belong to the TIMESTAMP column.
            if (((((System.Windows.Forms.DataGridView)(sender)).SelectedCells.Count > 1) 
                        && ((System.Windows.Forms.DataGridView)(sender)).SelectedCells[0].OwningColumn.Name.Equals("TIMESTAMP")) 
                        && ((System.Windows.Forms.DataGridView)(sender)).SelectedCells[(((System.Windows.Forms.DataGridView)(sender)).SelectedCells.Count - 1)].OwningColumn.Name.Equals("TIMESTAMP")) {
                try {
                    // The cell values are cast to DateTime and reformatted. A non-DateTime or null
                    // value throws here, the empty catch swallows it, and the row-based path runs
                    // next.
                    string lEndString = ((System.DateTime)(((System.Windows.Forms.DataGridView)(sender)).SelectedCells[(((System.Windows.Forms.DataGridView)(sender)).SelectedCells.Count - 1)].Value)).ToString(("MM/dd/yyyy HH:mm:ss.fff"));
                    string lStartString = ((System.DateTime)(((System.Windows.Forms.DataGridView)(sender)).SelectedCells[0].Value)).ToString(("MM/dd/yyyy HH:mm:ss.fff"));
                    lMatchStart = System.Text.RegularExpressions.Regex.Match(lStartString, "\\d\\d:\\d\\d:\\d\\d.\\d\\d\\d");
                    lMatchEnd = System.Text.RegularExpressions.Regex.Match(lEndString, "\\d\\d:\\d\\d:\\d\\d.\\d\\d\\d");
                    if ((lMatchStart.Success && lMatchEnd.Success)) {
                        lStartTime = System.DateTime.Parse(lStartString);
                        lEndTime = System.DateTime.Parse(lEndString);
                        // Subtracts the last selected cell from the first. For a first value of
                        // 10:00:05.500 and a last of 10:00:02.000, the label shows 0min(s) 3sec(s)
                        // 500mil(s). If the order is reversed, the components are negative.
                        lTimeSpan = lStartTime.Subtract(lEndTime);
                        this.toolStripStatusLabel_TimeDiff.Text = ((((lTimeSpan.Minutes.ToString() + "min(s) ") 
                                        + (lTimeSpan.Seconds.ToString() + "sec(s) ")) 
                                        + (lTimeSpan.Milliseconds.ToString() + "mil(s) ")));
                        // Returning skips both the row-based fallback and the zero reset at the
                        // end.
                        return;
                    }
                }
                catch {
                }

            }
            // Fallback for selections of whole rows. It reads the text of column 0 in the first
            // and the last selected row.
            if ((((System.Windows.Forms.DataGridView)(sender)).SelectedRows.Count > 1)) {
                try {
                    // A null value in column 0 throws on ToString. The catch absorbs it and the
                    // label resets to zero.
                    string lEndString = ((System.Windows.Forms.DataGridView)(sender)).SelectedRows[(((System.Windows.Forms.DataGridView)(sender)).SelectedRows.Count - 1)].Cells[0].Value.ToString();
                    string lStartString = ((System.Windows.Forms.DataGridView)(sender)).SelectedRows[0].Cells[0].Value.ToString();
                    lMatchStart = System.Text.RegularExpressions.Regex.Match(lStartString, "\\d\\d:\\d\\d:\\d\\d.\\d\\d\\d");
                    lMatchEnd = System.Text.RegularExpressions.Regex.Match(lEndString, "\\d\\d:\\d\\d:\\d\\d.\\d\\d\\d");
                    if ((lMatchStart.Success && lMatchEnd.Success)) {
                        // Only the matched time portion is parsed, so any date or other text in
                        // the cell is ignored.
                        lStartTime = System.DateTime.Parse(lMatchStart.Value);
                        lEndTime = System.DateTime.Parse(lMatchEnd.Value);
                        lTimeSpan = lStartTime.Subtract(lEndTime);
                        this.toolStripStatusLabel_TimeDiff.Text = ((((lTimeSpan.Minutes.ToString() + "min(s) ") 
                                            + (lTimeSpan.Seconds.ToString() + "sec(s) ")) 
                                            + (lTimeSpan.Milliseconds.ToString() + "mil(s) ")));
                        return;
                    }
                }
                catch {
                }
            }
            // Reached when neither path produced a difference, including every parse or cast
            // failure.
            toolStripStatusLabel_TimeDiff.Text = "0min(s) 0sec(s) 0mil(s)";
        }
        
        /// <summary>
        /// Saves the main form settings.
        /// </summary>
        private void SaveMainFormSettings() {
            // Failures while saving are ignored. If the lock is not obtained in time, the position
            // and size are simply not saved.
            try 
            {
                // Location and Size are saved under a cross-process lock so that several running
                // instances do not write the user settings at the same moment.
                WithWindowSettingsLock(() =>
                {
                    CommunicationSimulator.Properties.Settings.Default.MainForm_Location = this.Location;
                    CommunicationSimulator.Properties.Settings.Default.MainForm_Size = this.Size;
                    CommunicationSimulator.Properties.Settings.Default.Save();
                });
            }
            catch {
            }
        }

        /// <summary>
        /// Runs the action only while holding a named mutex. The Local prefix limits the mutex to
        /// the current session. If the mutex cannot be acquired within 2000 ms, the action is
        /// skipped silently and no exception is thrown.
        /// </summary>
        internal static void WithWindowSettingsLock(Action action)
        {
            using (var mutex = new System.Threading.Mutex(false, "Local\\CommunicationSimulator.WindowSettings"))
            {
                var owned = false;
                try
                {
                    try
                    {
                        // WaitOne returns false on timeout, and owned stays false in that case, so
                        // neither the action nor the release runs.
                        owned = mutex.WaitOne(2000);
                    }
                    catch (System.Threading.AbandonedMutexException)
                    {
                        // AbandonedMutexException means this thread did acquire the mutex after a
                        // previous owner exited without releasing it, so the action still runs.
                        owned = true;
                    }

                    if (owned)
                        action();
                }
                finally
                {
                    // ReleaseMutex may only be called by the owning thread, so it is guarded by
                    // the same flag that allowed the action.
                    if (owned)
                        mutex.ReleaseMutex();
                }
            }
        }
        
        /// <summary>
        /// Utilities_s the script write to output window.
        /// </summary>
        private void Utilities_ScriptWriteToOutputWindow(string message) {
            // Appends a newline so that each script write appears as its own line in the output
            // window.
            this.mCommunicationsDockableWindow.AppendTextToLog((message + Environment.NewLine));
        }
        
        /// <summary>
        /// Remotes the module-y send message.
        /// </summary>
        private void RemoteModuleSendMessage(byte[] message, bool includeTerminators) => RemoteModuleSendMessageViaHandler(message, includeTerminators, mCommunicationsHandler1);
        /// <summary>
        /// Device 1 selects the first handler, and any other number selects the second. For
        /// example, device 3 also uses mCommunicationsHandler2. Both the MITM mode and the open
        /// state are checked before anything is built.
        /// </summary>
        private void RemoteModuleSendMessageToDevice(int device, byte[] message, bool includeTerminators)
        {
            if (!IsMitmBufferMode)
                throw new InvalidOperationException("SendMessageToDevice requires Serial, TCP or UDP MITM mode.");
            var handler = device == 1 ? mCommunicationsHandler1 : mCommunicationsHandler2;
            if (!handler.PortsAlreadyOpen)
                throw new InvalidOperationException("MITM Device " + device + " is not open/connected.");
            RemoteModuleSendMessageViaHandler(message, includeTerminators, handler);
        }
        private void ScriptSendCanMessage(int channel, uint id, byte[] data, bool extended)
        {
            // The CAN send exists only in CAN_Bus mode and always uses the CAN device of the first
            // handler.
            if (mSimulatorSettings.Communication_Type != Common.CommunicationType.CAN_Bus)
                throw new InvalidOperationException("SendCanMessage requires CAN communication mode.");
            var device = mCommunicationsHandler1.CanDevice;
            if (device == null || !device.IsOpen)
                throw new InvalidOperationException("Select and connect a CAN adapter first.");
            // Channel and ID are formatted with the invariant culture, and extended IDs get an "x"
            // suffix. For example, channel 1 with ID 291 extended is sent as "1" and "291x".
            device.TransmitMessage(channel.ToString(System.Globalization.CultureInfo.InvariantCulture), id.ToString(System.Globalization.CultureInfo.InvariantCulture) + (extended ? "x" : ""), data);
        }
        private void RemoteModuleSendMessageViaHandler(byte[] message, bool includeTerminators, CommunicationsHandlerSystem.CommunicationsHandler handler)
        {
            // A multicast handler that is receive-only is rejected before any packet is built.
            if (mSimulatorSettings.Communication_Type == Common.CommunicationType.UDP_Multicast && !handler.UDP_Multicast_SendEnabled)
                throw new InvalidOperationException("UDP Multicast is ReceiveOnly. Disconnect and select SendOnly or SendAndReceive to transmit.");
            Common.DataPacket lData = new Common.DataPacket();
            lData.Data = message;
            lData.DeviceNickname = this.mSimulatorSettings.Local_Nickname;
            lData.TimeStamp = System.DateTime.Now;
            Common_DataTypes.MessagePacket lMessage;
            // With terminators, Data is the framed copy returned by AppendSendingTerminators, and
            // DataPacket.Data keeps the raw bytes. STX and ETX are recorded in both branches.
            if (includeTerminators) {
                lMessage = new Common_DataTypes.MessagePacket {
                    DataPacket = lData,
                    Data = handler.AppendSendingTerminators(message),
                    STX = handler.StartTerminatorsForSending,
                    ETX = handler.EndTerminatorsForSending,
                    TimeStamp = lData.TimeStamp
                };
            }
            else {
                lMessage = new Common_DataTypes.MessagePacket {
                    DataPacket = lData,
                    Data = message,
                    STX = handler.StartTerminatorsForSending,
                    ETX = handler.EndTerminatorsForSending,
                    TimeStamp = lData.TimeStamp
                };
            }
            // If the data is null or the handler is not open, the method returns without printing
            // or sending, and no exception is raised.
            if (((lMessage.Data != null) 
                        && handler.PortsAlreadyOpen)) {
                // 65507 is the IPv4 UDP payload limit, 65535 minus the 20-byte IP header and the
                // 8-byte UDP header. It is checked after terminators have been appended.
                if (mSimulatorSettings.Communication_Type == Common.CommunicationType.UDP_Multicast && lMessage.Data.Length > 65507)
                    throw new ArgumentException("IPv4 UDP multicast datagrams cannot exceed 65507 bytes including terminators.");
                // The order matters. The packet is filtered, then printed as filtered, then passed
                // through the sending manipulation script. The traced and transmitted bytes are
                // therefore the post-script bytes and can differ from what was printed. The
                // heartbeat timer is reset just before sending.
                lMessage = mFilterHandlerSystem.Filter(lMessage, mSimulatorSettings.Bracket_DataType, CommunicationsHandlerSystem.CommunicationsHandler.MessageSource.API, mSimulatorSettings.FilterSystemEnabled);
                PrintMessagePacketToOutputWindow(lMessage, CommunicationsHandlerSystem.CommunicationsHandler.MessageSource.API);
                lMessage = mMessageHandler.SendingBytesManipulationScript(lMessage);
                SetAsCurrentCommandForMessageTracer(lMessage);
                ResetHeartbeatTimer();
                handler.SendData(lMessage);
            }
        }
        
        /// <summary>
        /// Sets the as current command for message tracer.
        /// </summary>
        private void SetAsCurrentCommandForMessageTracer(Common_DataTypes.MessagePacket messagePacket) {
            // Replaces the tracer's current command with this packet.
            this.mMessageTracerDockableWindow.CommandAndResponsesHandler.CurrentCommand = messagePacket;
        }
        
        /// <summary>
        /// Writes the to file.
        /// </summary>
        private void WriteToFile(string message)
        {
            // The field is read once into a local, so a concurrent swap to null in
            // BeginRecordingDrain cannot land between the null check and Append. When no recording
            // is active, the message is dropped.
            MessageFileRecorder recorder = messageRecorder;
            if (recorder != null) recorder.Append(message);
        }
        /// <summary>
        /// Hands an asynchronous recorder fault back to the form thread.
        /// </summary>
        private void RecordingFailed(int generation,string error)
        {
            // The diagnostic entry is written before the disposal check, so the fault is logged
            // even when the form is already gone. The error text itself is not included in that
            // entry.
            DiagnosticLog.Write("ERROR","Recording","Recording stopped because of backlog or file failure",null);
            // BeginInvoke fails on a disposed form. The check plus the InvalidOperationException
            // catch covers the window handle disappearing in between.
            if(IsDisposed||Disposing)return;
            try
            {
                BeginInvoke((Action)(() =>
                {
                    // A fault from an earlier recording must not stop a newer one. For example, a
                    // failure reported for generation 3 after CreateNewLogFile has moved to
                    // generation 4 is ignored.
                    if(generation!=recordingGeneration)return;
                    mCommunicationsDockableWindow.LogToFileToolBarButton.Checked=false;
                    mSimulatorSettings.Log_To_File=false;
                    StopRecordingInBackground();
                    mCommunicationsDockableWindow.AppendTextToLog("SYSTEM: "+error+Environment.NewLine);
                    // The same error text is shown in the output window and in the status label.
                    toolStripStatusLabel_TimeDiff.Text=error;
                }));
            }
            catch(InvalidOperationException)
            {
            }
        }
        
        /// <summary>
        /// Create a retention-backed recording in the configured destination.
        /// </summary>
        private void CreateNewLogFile()
        {
            // Any recording in progress is detached first, so only one pair of recorders is ever
            // current. Its drain continues in the background.
            StopRecordingInBackground();
            var baseName=Path.GetFileNameWithoutExtension(mCurrentFullPathForSimulator)+"_LogFile_";
            var directory=RecordingFolder();
            // The file name is built from the simulator file name, "_LogFile_", a
            // ddMMyy_HHmmss_fff timestamp and a 32-hex-digit GUID. The GUID keeps two recordings
            // started in the same millisecond apart. For example, Plant.sim becomes
            // Plant_LogFile_<timestamp>_<guid>.txt.
            var messagePath=Path.Combine(directory,baseName+DateTime.Now.ToString("ddMMyy_HHmmss_fff")+"_"+Guid.NewGuid().ToString("N")+".txt");
            // The generation is bumped before the recorders exist, so their failure callbacks
            // capture the value that identifies this recording.
            var generation=++recordingGeneration;
            if(mSimulatorSettings.EffectiveCommunicationType==Common.CommunicationType.EtherCat)
            {
                // EtherCAT sessions also get a raw capture with the same name and a .pcap
                // extension.
                var capturePath=Path.ChangeExtension(messagePath,".pcap");
                etherCatRawRecorder=new EtherCatCommunication.RawRecorder(capturePath,error=>RecordingFailed(generation,error),splitSessions:true);
            }
            // Retention counts only files that match baseName*.txt, so recordings from other
            // simulator files are not counted against Log_MaxFiles.
            messageRecorder=new MessageFileRecorder(messagePath,error=>
                RecordingFailed(generation,error),33_554_432L,1_044_000L,
                mSimulatorSettings.Log_MaxFiles,baseName+"*.txt");
            DiagnosticLog.Write("INFO","Recording","Recording started; retention count="+mSimulatorSettings.Log_MaxFiles,null);
            toolStripStatusLabel_TimeDiff.Text="Recording active.";
        }
        
        /// <summary>
        /// Store in the Logs folder below the executable directory.
        /// </summary>
        private string RecordingFolder()
        {
            // A configured folder takes precedence. A relative path is resolved against the
            // current working directory.
            if(!string.IsNullOrWhiteSpace(mSimulatorSettings.Log_Folder))return Path.GetFullPath(mSimulatorSettings.Log_Folder);
            // Without a configured folder, recordings go to a Logs folder under the executable
            // directory.
            return Path.Combine(ExecutableDirectory,"Logs");
        }
        /// <summary>
        /// Detach recorders immediately and wait for their private queues to drain.
        /// </summary>
        private Task BeginRecordingDrain()
        {
            // Interlocked.Exchange detaches each recorder atomically, so WriteToFile sees null
            // from then on. A recorder that was not set contributes an already completed task.
            var rawStop=Interlocked.Exchange(ref etherCatRawRecorder,null)
                ?.StopAsync()??Task.CompletedTask;
            var messageStop=Interlocked.Exchange(ref messageRecorder,null)
                ?.StopAsync()??Task.CompletedTask;
            var drain=Task.WhenAll(rawStop,messageStop);
            // Finished drains are pruned before the new one is added, so the list holds only
            // drains that may still be pending.
            recordingDrains.RemoveAll(task=>task.IsCompleted);
            recordingDrains.Add(drain);
            return drain;
        }
        /// <summary>
        /// Detach recorders immediately and wait for their private queues to drain.
        /// </summary>
        private async void StopRecordingInBackground()
        {
            // The active state is captured before BeginRecordingDrain clears messageRecorder.
            var wasActive=messageRecorder!=null;
            var drain=BeginRecordingDrain();
            // When nothing was recording, the status label is left unchanged, although the
            // completed drain is still registered.
            if(!wasActive)return;
            toolStripStatusLabel_TimeDiff.Text="Finishing recording; queued messages are being saved...";
            // The continuation after the await returns to the form's synchronization context, so
            // the label updates below run on the UI thread.
            await drain;
            DiagnosticLog.Write("INFO","Recording","Recording drain finished",null);
            // The finished message is shown only if the form is still alive, no new recording has
            // started meanwhile, and every registered drain has completed. A later recording's
            // status is therefore not overwritten.
            if(!IsDisposed&&!Disposing&&messageRecorder==null&&
                recordingDrains.All(task=>task.IsCompleted))
                toolStripStatusLabel_TimeDiff.Text="Recording stopped; file writer finished.";
        }
        /// <summary>
        /// Dispose finalizes every detached recorder before the application exits.
        /// </summary>
        private void flushfileBufferToFileAndClose()
        {
            // Recorders are disposed rather than stopped asynchronously. Afterwards the method
            // blocks on each registered drain, and GetResult rethrows the exception of a faulted
            // drain.
            Interlocked.Exchange(ref etherCatRawRecorder,null)?.Dispose();
            var recorder=Interlocked.Exchange(ref messageRecorder,null);
            if(recorder!=null)recorder.Dispose();
            foreach(var drain in recordingDrains)drain.GetAwaiter().GetResult();
            recordingDrains.Clear();
        }
        
        /// <summary>
        /// Callback used to handle the m blink buffer button_ elapsed event.
        /// </summary>
        private void mBlinkBufferButton_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
            // The timer's Elapsed handler runs off the UI thread, and Invoke marshals the color
            // change back synchronously. Each tick flips every available buffer button between the
            // Control color and Red.
            base.Invoke(new MethodInvoker(() => {
                foreach (ToolStripButton lButton in new ToolStripButton[] { toolStripButton_DataInBuffer, toolStripButton_DataInBuffer2 }) {
                    if (lButton.Available)
                    {
                        lButton.BackColor = (lButton.BackColor == System.Drawing.SystemColors.Control) ? System.Drawing.Color.Red : System.Drawing.SystemColors.Control;
                    }
                }
            }));
        }
        
        /// <summary>
        /// Callback used to handle the m auto response helper_auto response updated event.
        /// </summary>
        private void mAutoResponseHelper_AutoResponseUpdated(object sender, Common.AutoResponseLines autoresponselines) {
            // Stores the edited auto-response lines in the settings and marks them as changed so
            // the change can be saved.
            this.mSimulatorSettings.Autoresponses = autoresponselines;
            this.SetDirtyFlag();
        }
        
        /// <summary>
        /// Setups the g u i binding.
        /// </summary>
        private void SetupGUIBinding() {
            // Pushes the loaded settings into the property grid, the CAN windows, the filters,
            // sequences, scripts, the tracer and the message handler, then refreshes the CAN
            // capabilities and binds the AI conversation.
            this.mSimulatorSettingsPropertyGrid = this.mPropertyDockableWindow.Properties;
            this.mSimulatorSettingsPropertyGrid.SelectedObject = mSimulatorSettings;
            this.mPropertyDockableWindow.refreshGrid();
            this.mCanBus.CanTxMessages.Load(this.mSimulatorSettings.CanBus.CanTxMessages);
            this.mCanBus.LoadRenderableCanMessages(this.mSimulatorSettings.CanBus.CanMessagesWatchList);
            this.mCanReceiveDockableWindow.CanBus = this.mCanBus;
            this.mCanReceiveDockableWindow.DataGridView.DataSource = this.mCanBus.CanMessages;
            this.mCanWatchDockableWindow.CanBus = this.mCanBus;
            this.mCanWatchDockableWindow.DataGridView.DataSource = this.mCanBus.CanMessagesWatchList;
            this.mCanTransmitDockableWindow.CanBus = this.mCanBus;
            this.mCanTransmitDockableWindow.DataGridView.DataSource = this.mCanBus.CanTxMessages;
            mCanStatisticsDockableWindow.CanBus = mCanBus;
            mCanBus.DeltaAsMs = mSimulatorSettings.CanBus.DeltaAsMs;
            // DataRenderType is overwritten with MessageIDRenderType, so data and IDs always
            // render the same way, both in the settings and on the bus object.
            mSimulatorSettings.CanBus.DataRenderType = mSimulatorSettings.CanBus.MessageIDRenderType;
            mCanBus.DataRenderType = mSimulatorSettings.CanBus.MessageIDRenderType;
            mCanBus.MessageIDRenderType = mSimulatorSettings.CanBus.MessageIDRenderType;
            MessageHandlerSystem.Helpers.SimulatorSettings = mSimulatorSettings;
            // Existing bindings are cleared before adding new ones. A second binding to the same
            // Checked property would otherwise make Add throw.
            this.toolStripButton_AutoRespond.DataBindings.Clear();
            // With OnPropertyChanged, the Auto_Respond setting changes as soon as the button's
            // Checked value changes.
            System.Windows.Forms.Binding lAutoRespondBinding = new System.Windows.Forms.Binding("Checked", mSimulatorSettings, "Auto_Respond", false, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged);
            this.toolStripButton_AutoRespond.DataBindings.Add(lAutoRespondBinding);
            this.toolStripButton_Heartbeat.DataBindings.Clear();
            Binding lHeartbeatBinding = new Binding("Checked", mSimulatorSettings, "Heartbeat_Enabled", false, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged);
            this.toolStripButton_Heartbeat.DataBindings.Add(lHeartbeatBinding);
            this.mCommunicationsDockableWindow.ShowWhiteSpaceToolBarButton.DataBindings.Clear();
            System.Windows.Forms.Binding lShowWhitespaceBinding = new System.Windows.Forms.Binding("Checked", mSimulatorSettings, "Show_Whitespace", false, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged);
            this.mCommunicationsDockableWindow.ShowWhiteSpaceToolBarButton.DataBindings.Add(lShowWhitespaceBinding);
            // Both handlers are configured from the same settings, with flags true and false and
            // indices 1 and 2 respectively.
            this.UpdateSupportSystemsWithCurrentSettings(this.mCommunicationsHandler1, true, 1);
            this.UpdateSupportSystemsWithCurrentSettings(this.mCommunicationsHandler2, false, 2);
            this.SelectGridItem("Communication Type");
            this.mEditFiltersDockableWindow.FilterSystemMode = mSimulatorSettings.FilteringMode;
            this.mEditFiltersDockableWindow.FilterRuleLines = mSimulatorSettings.FilterRules;
            // The filter editor and the filter system both receive the rules and the mode from the
            // settings.
            this.mFilterHandlerSystem.FilterRuleLines = mSimulatorSettings.FilterRules;
            this.mFilterHandlerSystem.FilterSystemMode = mSimulatorSettings.FilteringMode;
            this.mCommunicationsDockableWindow.FilterOutputWindowToolBarButton.Checked = mSimulatorSettings.FilterSystemEnabled;
            this.mLocalVariableToolDockableWindow.LocalVariables = mGlobalVariables;
            this.mSequenceHandler.Sequences = this.mSimulatorSettings.Sequences;
            this.mSequenceHandler.CommunicationSimulatorSettings = this.mSimulatorSettings;
            this.mSequenceHandler.SelectedSeqIndex = this.mSimulatorSettings.SelectedSeqIndex;
            // The broadcaster's local identifier is the current process ID as a string.
            mVariableBrodcast.LocalId = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
            mVariableBrodcast.VaribleList = mGlobalVariables;
            this.mCommunicationsDockableWindow.RepeatDelayTextbox.Text = this.mSimulatorSettings.RepeatValue.ToString();
            this.mScriptingSystemEditorDockableWindow.ScriptCode = mSimulatorSettings.ScriptingCode.ScriptCode;
            this.mMessageTracerDockableWindow.CommandAndResponsesHandler.CommandsAndResponses = mSimulatorSettings.CommandsAndResponses;
            this.mMessageTracerDockableWindow.BracketMode = mSimulatorSettings.Bracket_DataType;
            this.mMessageTracerDockableWindow.Render(true);
            this.mDeviceCommandsToolDockableWindow.Commands = this.mSimulatorSettings.Device_Commands;
            // The message handler receives the UI synchronization context along with the variable
            // sets.
            this.mMessageHandler.uiContext = this.mSynchronizationContext;
            this.mMessageHandler.LocalVariables = this.mGlobalVariables;
            this.mMessageHandler.IntiVariables = this.mIntiVariables;
            this.mMessageHandler.AutoResponseLines = mSimulatorSettings.Autoresponses;
            // The auto-response lines are assigned both to the message handler and to its member
            // named are.
            this.mMessageHandler.are.AutoResponseLines = mSimulatorSettings.Autoresponses;
            this.mDeviceCommandEditorDockableWindow.DeviceCommands = this.mSimulatorSettings.Device_Commands;
            this.mInitVariablesDockableWindow.InitVariables = this.mSimulatorSettings.InitVariableValues;
            // Init runs only after InitVariables has been assigned, so it works on the loaded
            // values.
            this.mInitVariablesDockableWindow.Init();
            // The descriptor files for both CAN channels are loaded before RefreshCanCapabilities
            // runs.
            this.mCanBus.Channel1CanBusDescriptorFile.LoadFile(this.mSimulatorSettings.CAN_Channel_1_Descriptor_File);
            this.mCanBus.Channel2CanBusDescriptorFile.LoadFile(this.mSimulatorSettings.CAN_Channel_2_Descriptor_File);
            RefreshCanCapabilities();
            BindAiConversation();
        }
        
        /// <summary>
        /// Callback used to handle the m restart listening delay_ elapsed event.
        /// </summary>
        private void mRestartListeningDelay_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
            // The handler runs on the timer thread, and Invoke moves the work to the UI thread.
            // Stopping the timer first makes the delay fire once before communications are set up
            // and reopened.
            base.Invoke(new MethodInvoker(() => {
                this.mRestartListeningDelay.Stop();
                this.SetupAndOpenCommunications(true);
            }));
        }
        
        /// <summary>
        /// Restarts the listening delay_ tick.
        /// </summary>
        private void RestartListeningDelay_Tick(object sender, EventArgs e) {
            // Does the same one-shot restart as the Elapsed handler above, through Invoke.
            base.Invoke(new MethodInvoker(() => {
                this.mRestartListeningDelay.Stop();
                this.SetupAndOpenCommunications(true);
            }));
        }
        
        /// <summary>
        /// Updates the data grid delay_ tick.
        /// </summary>
        private void UpdateDataGridDelay_Tick(object sender, EventArgs e) {
            base.Invoke(new MethodInvoker(() => {
                // Stopping makes the delay one-shot, so several Start calls before it fires
                // produce a single property-grid refresh.
                this.mUpdateDataPropertyGridDelay.Stop();
                this.mSimulatorSettingsPropertyGrid.Refresh();
            }));
        }
    }
}

#pragma warning restore 1591
