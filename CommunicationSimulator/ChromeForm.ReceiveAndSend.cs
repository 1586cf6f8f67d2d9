/*
 * Handles traffic through the form's two communication handlers. Raw packets can be forwarded
 * between devices or turned into messages, and messages get a header and are written to the log
 * window and log file. Auto-responses are built and sent back. Raw bytes enter through
 * DataPacketRecevied, and output goes through PrintMessagePacketToOutputWindow, which uses
 * GenerateMessageHeader and then decides on blank separator lines. The shared settings object,
 * mainly the communication type, drives every branch, with handler 1 and handler 2 acting as
 * Device1 and Device2. Closing stops all services, closes both handlers and detaches their events,
 * guarded against re-entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Common;
using Common_DataTypes;
using CommunicationsHandlerSystem;

namespace CommunicationSimulator
{
    public partial class ChromeForm
    {
        /// <summary>
        /// Raw packet callback from either handler; the sender is cast to learn which device sent
        /// the bytes. The four checks below are independent, so script conversion, device-switch
        /// flushing and MITM forwarding can all act on the same packet.
        /// </summary>
        private void DataPacketRecevied(object sender, DataPacket packet)
        {
            CommunicationsHandler handler = (CommunicationsHandler)sender;

            if (mSimulatorSettings.Receive_End_Mode == ReceiveTermMode.Script)
            {
                object[] parameters = new object[] { packet };
                // The script's PacketReceived method is looked up by name on every packet and
                // invoked with the raw packet; a null result means the script has no message
                // ready, so nothing is passed on.
                MessagePacket scriptedPacket = (MessagePacket)mCompiledScript.GetType().GetMethod("PacketReceived").Invoke(mCompiledScript, parameters);
                if (scriptedPacket != null)
                {
                    MessagePacketReceived(sender, scriptedPacket);
                }
            }

            // Device-switch mode treats a change of talker as the end of the other side's message.
            // For example, if Device1 sends while the flag says Device2 last started, handler 2's
            // buffered bytes are flushed as a message and the flag becomes true; further Device1
            // packets do nothing until Device2 speaks.
            if (mSimulatorSettings.Receive_End_Mode == ReceiveTermMode.DeviceSwitch)
            {
                if (handler.DeviceID == CommunicationsHandler.MessageSource.Device1 & !mLastStartOfCommunicationWasDevice1)
                {
                    mCommunicationsHandler2.SendCurrentBufferDataAsMessage();
                    mLastStartOfCommunicationWasDevice1 = true;
                }
                if (handler.DeviceID == CommunicationsHandler.MessageSource.Device2 & mLastStartOfCommunicationWasDevice1)
                {
                    mCommunicationsHandler1.SendCurrentBufferDataAsMessage();
                    mLastStartOfCommunicationWasDevice1 = false;
                }
            }

            // Serial MITM relays bytes between the two ports. Device1 data is forwarded only once
            // handler 2 is open too, and each such forward restarts the heartbeat timer; Device2
            // data needs only handler 1 to be open.
            if (mSimulatorSettings.Communication_Type == CommunicationType.Serial_MITM & mCommunicationsHandler1.PortsAlreadyOpen)
            {
                if (handler.DeviceID == CommunicationsHandler.MessageSource.Device1 & mCommunicationsHandler2.PortsAlreadyOpen)
                {
                    ResetHeartbeatTimer();
                    mCommunicationsHandler2.SendData(packet.Data);
                }
                if (handler.DeviceID == CommunicationsHandler.MessageSource.Device2)
                {
                    mCommunicationsHandler1.SendData(packet.Data);
                }
            }

            // TCP MITM needs both handlers open before relaying in either direction; only
            // Device1-to-Device2 traffic resets the heartbeat timer.
            if (mSimulatorSettings.Communication_Type == CommunicationType.TCP_MITM & mCommunicationsHandler1.PortsAlreadyOpen & mCommunicationsHandler2.PortsAlreadyOpen)
            {
                if (handler.DeviceID == CommunicationsHandler.MessageSource.Device1)
                {
                    ResetHeartbeatTimer();
                    mCommunicationsHandler2.SendData(packet.Data);
                }
                if (handler.DeviceID == CommunicationsHandler.MessageSource.Device2)
                {
                    mCommunicationsHandler1.SendData(packet.Data);
                }
            }
        }

        /// <summary>
        /// Formats one message packet and writes it to both the log file and the log window. The
        /// header from GenerateMessageHeader may then be widened with address details, depending on
        /// the communication type.
        /// </summary>
        private void PrintMessagePacketToOutputWindow(MessagePacket messagePacket, CommunicationsHandler.MessageSource messageSource)
        {
            // Capture runs before the pause check, so it sees every packet even while the window
            // is paused.
            CaptureAiTraffic(messagePacket, messageSource);

            // While paused, output is skipped unless a recorder is active or the window converter
            // is Plot, since those still need each packet.
            if (mCommunicationsDockableWindow.Paused && messageRecorder == null && mSimulatorSettings.Message_Window_Converter != MessageWindowConverter.Plot)
            {
                return;
            }

            // A packet is shown when it is not filtered and either heartbeat messages are enabled
            // or it is not a synchronous response; skipped packets also get no blank separator
            // line.
            if (!messagePacket.MarkAsFiltered && !(!mSimulatorSettings.Heartbeat_Show_Messages & messagePacket.SynchronousResponse))
            {
                string line = "";
                string header = "";
                line = OutputWindowBytesToStringConverter(messagePacket);
                header = GenerateMessageHeader(messagePacket.DataPacket.DeviceNickname, messagePacket.TimeStamp);

                if (mSimulatorSettings.Communication_Type == CommunicationType.UDP_MITM && messagePacket.DataPacket.SourceIP != null)
                {
                    // The trailing separator is stripped, the address bracket is appended and the
                    // separator is added back. When every header option is off the header is
                    // empty, so the line starts with a space that the Trim below removes.
                    header = header.Replace(" :> ", "").Trim() + " [" + messagePacket.DataPacket.SourceIP?.ToString() + ":" + messagePacket.DataPacket.SourcePort.ToString() + " -> " + messagePacket.DataPacket.DestinationIP?.ToString() + ":" + messagePacket.DataPacket.DestinationPort.ToString() + "] :> ";
                }

                if (mSimulatorSettings.Communication_Type == CommunicationType.UDP)
                {
                    List<string> details = new List<string>();
                    // Remote means the packet was received; any other source is treated as sent by
                    // this side.
                    bool isReceived = messageSource == CommunicationsHandler.MessageSource.Remote;
                    if (messageSource == CommunicationsHandler.MessageSource.Remote && mSimulatorSettings.UDP_PrintSenderIP)
                    {
                        details.Add("Sender=" + (messagePacket.DataPacket.SourceIP == null ? "unknown" : messagePacket.DataPacket.SourceIP.ToString()));
                    }
                    if (isReceived && mSimulatorSettings.UDP_PrintLocalAdapterIP)
                    {
                        details.Add("Adapter=" + (messagePacket.DataPacket.LocalAdapterIP == null ? "unknown" : messagePacket.DataPacket.LocalAdapterIP.ToString()));
                    }
                    // For received packets the destination is the packet's own address; for sent
                    // ones it is handler 1's remote endpoint, or unknown when that endpoint is
                    // null.
                    IPAddress destination = isReceived ? messagePacket.DataPacket.DestinationIP : mCommunicationsHandler1.UDP_RemoteEndPoint == null ? null : mCommunicationsHandler1.UDP_RemoteEndPoint.Address;
                    if (mSimulatorSettings.UDP_PrintDestinationIP)
                    {
                        details.Add("Destination=" + (destination == null ? "unknown" : destination.ToString()));
                    }
                    // The header is rebuilt only when at least one detail option is on; with all
                    // three off the plain header is kept.
                    if (details.Count > 0)
                    {
                        header = header.Replace(" :> ", "").Trim() + " [" + string.Join("; ", details.ToArray()) + "] :> ";
                    }
                }

                if (mSimulatorSettings.Communication_Type == CommunicationType.UDP_Multicast)
                {
                    bool isReceived = messageSource == CommunicationsHandler.MessageSource.Remote;
                    DataPacket dataPacket = messagePacket.DataPacket;
                    // Received packets show sender, port, adapter and the group and port they
                    // arrived on; sent packets show only the group and port from the settings.
                    header = header.Replace(" :> ", "").Trim() + " [" + (isReceived ? "Sender=" + dataPacket.SourceIP?.ToString() + ":" + dataPacket.SourcePort.ToString() + "; Adapter=" + dataPacket.LocalAdapterIP?.ToString() + "; " : "") + "Group=" + (isReceived ? dataPacket.DestinationIP?.ToString() : mSimulatorSettings.UDP_Multicast_Group) + ":" + (isReceived ? dataPacket.DestinationPort : mSimulatorSettings.UDP_Multicast_Port).ToString() + "] :> ";
                }

                line = header + line;
                // Trimming also drops the separator's trailing space when the payload text is
                // empty.
                line = line.Trim();
                WriteToFile(line);
                mCommunicationsDockableWindow.AppendTextToLog(line + Environment.NewLine);
                // Blank separator lines are decided after the message is written, so they appear
                // below it.
                DetermineIfPostMesseageLineShouldBeAddedToLog(messagePacket, messageSource);
            }
        }

        /// <summary>
        /// Prompts for free text and logs it under a USER header with the current time; cancelling
        /// the dialog writes nothing.
        /// </summary>
        public void AddUserMessageToLog()
        {
            string userText = "";
            if (Common_UI.Dialogs.InputBox("Message Log", "Add text to log:", ref userText) == DialogResult.OK)
            {
                string line = GenerateMessageHeader("USER", DateTime.Now) + userText;
                WriteToFile(line.Trim());
                mCommunicationsDockableWindow.AppendTextToLog(line.Trim() + Environment.NewLine);
            }
        }

        /// <summary>
        /// Runs the received-message user script and returns its result even when the script left
        /// DataPacket null, logging an error to the window in that case.
        /// </summary>
        private MessagePacket RunMessagedJustReceivedUserScript(MessagePacket receivedMessagePacket)
        {
            receivedMessagePacket = mMessageHandler.MessageReceivedScript(receivedMessagePacket);
            if (receivedMessagePacket.DataPacket == null)
            {
                mCommunicationsDockableWindow.AppendTextToLog("ERROR - rawDataPacket is NULL, check user script" + Environment.NewLine);
            }
            return receivedMessagePacket;
        }

        /// <summary>
        /// Builds and sends an automatic reply to a received message. Nothing is sent for filtered
        /// packets, when auto-respond is off, or in the two sniffer modes.
        /// </summary>
        private void AutoRespondIfEnabled(MessagePacket receivedMessagePacket, CommunicationsHandler.MessageSource messageSource)
        {
            if (!receivedMessagePacket.MarkAsFiltered && mSimulatorSettings.Auto_Respond && mSimulatorSettings.Communication_Type != CommunicationType.PCAP_Sniffer && mSimulatorSettings.Communication_Type != CommunicationType.Serial_Sniffer)
            {
                // Receive terminators are removed before matching, so the lookup compares only the
                // payload.
                byte[] response = mMessageHandler.CheckForAutoResponse(mCommunicationsHandler1.RemoveReceivingTerminators(receivedMessagePacket.Data), receivedMessagePacket, mSimulatorSettings.Bracket_DataType, mSimulatorSettings.Send_Box_Converter);
                response = mMessageHandler.PostAutoResponseHandlerViaScript(response);
                if (response != null && response.Length != 0)
                {
                    // Tokens are replaced on a string form of the bytes made with the standard
                    // encoder and then turned back into bytes; this happens before sending
                    // terminators are appended, so the terminators never pass through token
                    // replacement.
                    response = mStandardStringEncoder.GetBytes(mMessageHandler.ReplaceAllTokensInString(mStandardStringEncoder.GetString(response), mSimulatorSettings.Bracket_DataType));
                    response = mCommunicationsHandler1.AppendSendingTerminators(response);
                    // The manipulation script receives the final bytes, terminators included.
                    response = mMessageHandler.SendingBytesManipulationScript(response);
                    GenerateMessageHeader(mSimulatorSettings.Local_Nickname);
                    ResetHeartbeatTimer();
                    // In UDP MITM a reply to a Device2 message goes out through handler 2; in
                    // every other case handler 1 sends it. The send result replaces the response,
                    // and a null result is reported as an error below.
                    response = (mSimulatorSettings.Communication_Type == CommunicationType.UDP_MITM && messageSource == CommunicationsHandler.MessageSource.Device2 ? mCommunicationsHandler2 : mCommunicationsHandler1).SendData(response);
                    if (response != null)
                    {
                        // The sent reply is wrapped as a message carrying this side's nickname, so
                        // it is filtered and logged as Local traffic like any other outgoing
                        // message.
                        MessagePacket sentPacket = new MessagePacket
                        {
                            Data = response,
                            TimeStamp = DateTime.Now,
                            DataPacket = new DataPacket
                            {
                                DeviceNickname = mSimulatorSettings.Local_Nickname,
                                TimeStamp = DateTime.Now
                            }
                        };
                        sentPacket = mFilterHandlerSystem.Filter(sentPacket, mSimulatorSettings.Bracket_DataType, CommunicationsHandler.MessageSource.Local, mSimulatorSettings.FilterSystemEnabled);
                        PrintMessagePacketToOutputWindow(sentPacket, CommunicationsHandler.MessageSource.Local);
                        return;
                    }
                    mCommunicationsDockableWindow.AppendTextToLog("Error Auto Response Was NULL" + Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Appends blank lines after a logged message. The first chain adds at most one line, by
        /// direction or for every message. The device checks run separately and match the packet's
        /// nickname against both the serial and the generic nickname for that device, but only in
        /// two-device modes.
        /// </summary>
        private void DetermineIfPostMesseageLineShouldBeAddedToLog(MessagePacket receivedMessagePacket, CommunicationsHandler.MessageSource messageSource)
        {
            if (messageSource == CommunicationsHandler.MessageSource.Local & mSimulatorSettings.BlankLineAfter == CRPoints.AfterSent)
            {
                mCommunicationsDockableWindow.AppendTextToLog(Environment.NewLine);
            }
            else if (messageSource == CommunicationsHandler.MessageSource.Remote & mSimulatorSettings.BlankLineAfter == CRPoints.AfterReceived)
            {
                mCommunicationsDockableWindow.AppendTextToLog(Environment.NewLine);
            }
            else if (mSimulatorSettings.BlankLineAfter == CRPoints.EveryMessage)
            {
                mCommunicationsDockableWindow.AppendTextToLog(Environment.NewLine);
            }

            if (mSimulatorSettings.BlankLineAfter == CRPoints.AfterDevice1)
            {
                if (mSimulatorSettings.Serial_Remote_Nickname == receivedMessagePacket.DataPacket.DeviceNickname || mSimulatorSettings.Device1_Nickname == receivedMessagePacket.DataPacket.DeviceNickname)
                {
                    if (IsTwoDeviceCommunication())
                    {
                        mCommunicationsDockableWindow.AppendTextToLog(Environment.NewLine);
                    }
                }
            }

            if (mSimulatorSettings.BlankLineAfter == CRPoints.AfterDevice2)
            {
                if (mSimulatorSettings.Serial2_Remote_Nickname == receivedMessagePacket.DataPacket.DeviceNickname || mSimulatorSettings.Device2_Nickname == receivedMessagePacket.DataPacket.DeviceNickname)
                {
                    if (IsTwoDeviceCommunication())
                    {
                        mCommunicationsDockableWindow.AppendTextToLog(Environment.NewLine);
                    }
                }
            }
        }

        /// <summary>
        /// True for the modes that carry traffic between two devices. Only the PCAP sniffer test
        /// uses the effective type; the other tests use the configured type.
        /// </summary>
        private bool IsTwoDeviceCommunication()
        {
            return mSimulatorSettings.Communication_Type == CommunicationType.Serial_Sniffer
                || mSimulatorSettings.EffectiveCommunicationType == CommunicationType.PCAP_Sniffer
                || mSimulatorSettings.Communication_Type == CommunicationType.TCP_MITM
                || mSimulatorSettings.Communication_Type == CommunicationType.UDP_MITM
                || mSimulatorSettings.Communication_Type == CommunicationType.Serial_MITM;
        }

        /// <summary>
        /// Maps the sender and packet to a message source and records the packet in the message
        /// tracer. In single-peer modes everything received is a Remote response; in sniffer and
        /// MITM modes Device1 traffic is recorded as the command and anything else as the response.
        /// </summary>
        private CommunicationsHandler.MessageSource DetermineMessageSource(object sender, MessagePacket receivedMessagePacket)
        {
            CommunicationsHandler.MessageSource source;
            switch (mSimulatorSettings.EffectiveCommunicationType)
            {
                case CommunicationType.TCP_Client:
                    source = CommunicationsHandler.MessageSource.Remote;
                    mMessageTracerDockableWindow.CommandAndResponsesHandler.CurrentResponse = receivedMessagePacket;
                    break;
                case CommunicationType.Serial_Sniffer:
                    source = ((CommunicationsHandler)sender).DeviceID;
                    SetTracerCommandOrResponse(source == CommunicationsHandler.MessageSource.Device1, receivedMessagePacket);
                    break;
                case CommunicationType.TCP_Server:
                    source = CommunicationsHandler.MessageSource.Remote;
                    mMessageTracerDockableWindow.CommandAndResponsesHandler.CurrentResponse = receivedMessagePacket;
                    break;
                case CommunicationType.Serial:
                    source = CommunicationsHandler.MessageSource.Remote;
                    mMessageTracerDockableWindow.CommandAndResponsesHandler.CurrentResponse = receivedMessagePacket;
                    break;
                case CommunicationType.PCAP_Sniffer:
                    // The source address is compared as text with the configured Device1 address;
                    // any other source, including a third host, counts as Device2.
                    if (receivedMessagePacket.DataPacket.SourceIP.ToString() == mSimulatorSettings.Device1_IP)
                    {
                        source = CommunicationsHandler.MessageSource.Device1;
                    }
                    else
                    {
                        source = CommunicationsHandler.MessageSource.Device2;
                    }
                    SetTracerCommandOrResponse(source == CommunicationsHandler.MessageSource.Device1, receivedMessagePacket);
                    break;
                // Serial and TCP MITM always report Device1 as the source, while the tracer still
                // uses the sending handler to choose command or response.
                case CommunicationType.Serial_MITM:
                    source = CommunicationsHandler.MessageSource.Device1;
                    SetTracerCommandOrResponse(((CommunicationsHandler)sender).DeviceID == CommunicationsHandler.MessageSource.Device1, receivedMessagePacket);
                    break;
                case CommunicationType.UDP_MITM:
                    source = ((CommunicationsHandler)sender).DeviceID;
                    SetTracerCommandOrResponse(source == CommunicationsHandler.MessageSource.Device1, receivedMessagePacket);
                    break;
                case CommunicationType.TCP_MITM:
                    source = CommunicationsHandler.MessageSource.Device1;
                    SetTracerCommandOrResponse(((CommunicationsHandler)sender).DeviceID == CommunicationsHandler.MessageSource.Device1, receivedMessagePacket);
                    break;
                case CommunicationType.UDP:
                case CommunicationType.UDP_Multicast:
                    source = CommunicationsHandler.MessageSource.Remote;
                    mMessageTracerDockableWindow.CommandAndResponsesHandler.CurrentResponse = receivedMessagePacket;
                    break;
                // Unlisted types fall back to Device1 and leave the tracer untouched.
                default:
                    source = CommunicationsHandler.MessageSource.Device1;
                    break;
            }
            return source;
        }

        private void SetTracerCommandOrResponse(bool isCommand, MessagePacket receivedMessagePacket)
        {
            if (isCommand)
            {
                mMessageTracerDockableWindow.CommandAndResponsesHandler.CurrentCommand = receivedMessagePacket;
            }
            else
            {
                mMessageTracerDockableWindow.CommandAndResponsesHandler.CurrentResponse = receivedMessagePacket;
            }
        }

        /// <summary>
        /// Walks up from the current selection to the grid root, then searches each category's
        /// items for a label containing the given text. The break ends only the current category's
        /// loop, so later categories are still searched and the last match found stays selected.
        /// </summary>
        private void SelectGridItem(string GridItemLabel)
        {
            GridItem root = mSimulatorSettingsPropertyGrid.SelectedGridItem;
            while (root.Parent != null)
            {
                root = root.Parent;
            }

            foreach (GridItem category in root.GridItems)
            {
                foreach (GridItem item in category.GridItems)
                {
                    if (item.Label.Contains(GridItemLabel))
                    {
                        mSimulatorSettingsPropertyGrid.SelectedGridItem = item;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the current time for messages that carry no timestamp of their own.
        /// </summary>
        private string GenerateMessageHeader(string Nickname)
        {
            return GenerateMessageHeader(Nickname, DateTime.Now);
        }

        /// <summary>
        /// Builds the log prefix from the enabled parts in the order date, time, nickname. For
        /// example, with time and nicknames on and nickname PLC this gives '14:05:09.123 PLC :&gt;
        /// '; with every option off it returns an empty string and the line gets no separator.
        /// </summary>
        private string GenerateMessageHeader(string Nickname, DateTime TimeStamp)
        {
            string header = "";
            if (mSimulatorSettings.Show_Date)
            {
                header = header + TimeStamp.ToString("yyyy-MM-dd") + " ";
            }
            if (mSimulatorSettings.Timestamp_Messages)
            {
                header = header + TimeStamp.ToString("HH:mm:ss.fff") + " ";
            }
            if (mSimulatorSettings.Show_Nicknames)
            {
                header += Nickname;
            }
            if (header.Trim().Length == 0)
            {
                return header.Trim();
            }
            return header.Trim() + " :> ";
        }

        /// <summary>
        /// Same as the two-argument form, except that when nicknames are shown, a non-null address
        /// is appended in brackets after the name.
        /// </summary>
        private string GenerateMessageHeader(string Nickname, DateTime TimeStamp, IPAddress ipAddress)
        {
            string header = "";
            if (mSimulatorSettings.Show_Date)
            {
                header = header + TimeStamp.ToString("yyyy-MM-dd") + " ";
            }
            if (mSimulatorSettings.Timestamp_Messages)
            {
                header = header + TimeStamp.ToString("HH:mm:ss.fff") + " ";
            }
            if (mSimulatorSettings.Show_Nicknames)
            {
                string address = ipAddress != null ? " (" + ipAddress.ToString() + ")" : "";
                header = header + Nickname + address;
            }
            if (header.Trim().Length == 0)
            {
                return header.Trim();
            }
            return header.Trim() + " :> ";
        }

        private void toolStripButtonCloseDisconnect_Click(object sender, EventArgs e)
        {
            CloseAllCommunications();
        }

        /// <summary>
        /// Stops every protocol service, then closes the core connections once. If an EtherCAT
        /// master window owns the line, closing that window is the whole action and the rest is
        /// skipped.
        /// </summary>
        private void CloseAllCommunications()
        {
            StopFdx();
            StopProfinet();
            StopModbus();
            StopOpcUa();

            if (etherCatMasterWindow != null)
            {
                if (mSimulatorSettings.Communication_Type == CommunicationType.EtherCAT_Master || etherCatMasterWindow.OwnsLine)
                {
                    etherCatMasterWindow.Close();
                    return;
                }
            }

            // Returns at once when a close is already running, so a close cannot re-enter itself.
            if (closingCommunications)
            {
                return;
            }

            DiagnosticLog.Write("INFO", "Connection", "Close requested", null);
            // In-progress TCP MITM, serial and UDP MITM endpoint checks are abandoned, and their
            // lists of already opened endpoints are emptied before closing begins.
            closingCommunications = true;
            checkingTcpMitmEndpoints = false;
            tcpMitmRemoteProbe = false;
            checkingSerialEndpoints = false;
            pendingSerialOpened.Clear();
            checkingUdpMitmEndpoints = false;
            pendingUdpOpened.Clear();
            communicationsAttempt++;
            try
            {
                CloseAllCommunicationsCore();
            }
            finally
            {
                // The reset sits in finally, so a failure in the core close does not block later
                // closes. udpMitmSessionReady is cleared only here, after the core has used it to
                // decide whether to report the UDP MITM disconnect.
                closingCommunications = false;
                udpMitmSessionReady = false;
            }
        }

        /// <summary>
        /// Tears down in order: web proxy, timers, packet capture, protocol helpers, both handlers,
        /// event detachment and then toolbar state. Each handler close is wrapped separately, so a
        /// failure on handler 1 is logged and handler 2 still closes.
        /// </summary>
        private void CloseAllCommunicationsCore()
        {
            if (webSniffer?.ProxyRunning ?? false)
            {
                // Finishing the proxy runs asynchronously and is not awaited; a fault is shown
                // through BeginInvoke because the continuation may run off the UI thread.
                webSniffer.ExecuteDiagnosticActionAsync(webSniffer.FinishAsync).ContinueWith((Task task) =>
                {
                    if (task.IsFaulted)
                    {
                        BeginInvoke(new Action(() =>
                        {
                            MessageBox.Show(this, task.Exception.GetBaseException().Message + "\r\nRetry Stop Proxy; restart as administrator if access is denied.", "Web Sniffer cleanup");
                        }));
                    }
                });
            }

            mRestartListeningDelay.Stop();
            StopRepeat();
            mCAN_GUI_RepeatTimer.Stop();
            mCANTransmit_RepeatTimer.Stop();
            canRepeatSuspendedForInvalidData = false;
            mCAN_DATA_RepeatTimer.Stop();

            try
            {
                if (mSimulatorSettings.EffectiveCommunicationType == CommunicationType.PCAP_Sniffer || mSimulatorSettings.EffectiveCommunicationType == CommunicationType.PCAP_Capture)
                {
                    // Errors from stopping capture are ignored, so closing continues.
                    mCommunicationsHandler1.PCAP_StopCapturing(mPcapDevice);
                }
            }
            catch
            {
            }

            StopEtherCatSignals();
            StopPassiveModbus();

            try
            {
                mCommunicationsHandler1.CloseCommunications();
            }
            catch (Exception ex)
            {
                mCommunicationsDockableWindow.AppendTextToLog("Close error: " + ex.Message + Environment.NewLine);
            }

            try
            {
                mCommunicationsHandler2.CloseCommunications();
            }
            catch (Exception ex)
            {
                mCommunicationsDockableWindow.AppendTextToLog("Close error: " + ex.Message + Environment.NewLine);
            }

            // Events are detached only after both handlers are closed; the buffer warnings are
            // then zeroed, so both buttons hide and blinking stops.
            DetachCommunicationsEvents();
            ResetBufferWarnings();
            mPcapDevice = null;

            // For UDP MITM, a disconnect event is raised here, but only when a session had been
            // set up.
            if (mSimulatorSettings.Communication_Type == CommunicationType.UDP_MITM && udpMitmSessionReady)
            {
                ConnectionEvents(mCommunicationsHandler1, new ConnectionArgs
                {
                    connectionEventTypes = ConnectionEventTypes.Disconnected,
                    Message = "UDP MITM closed."
                });
            }

            // Leaves the UI in a disconnected state, with sending and sequences disabled and
            // opening or creating files enabled again.
            mCommunicationsDockableWindow.SendButton.Enabled = false;
            mCommunicationsDockableWindow.RepeatButton.Enabled = false;
            toolStripButtonOpenConnect.Enabled = true;
            toolStripButtonCloseDisconnect.Enabled = false;
            toolStripButton_NewFile.Enabled = true;
            toolStripButton_Open.Enabled = true;
            mSequenceBuilderDockableWindow.PlayButton.Enabled = false;
            mSequenceBuilderDockableWindow.StopButton.Enabled = false;
            SetConnectDisconnectReadonlys(false);
        }

        /// <summary>
        /// Removes this form's callbacks from both handlers; removing a delegate that was never
        /// attached has no effect, so this also works when only one handler was in use.
        /// </summary>
        private void DetachCommunicationsEvents()
        {
            mCommunicationsHandler1.MessageReceived -= MessagePacketReceived;
            mCommunicationsHandler1.BufferHasDataTimeout -= BufferHasDataTimeout;
            mCommunicationsHandler1.ConnectionEvents -= ConnectionEvents;
            mCommunicationsHandler1.PacketRecevied -= DataPacketRecevied;
            mCommunicationsHandler1.UdpMitmDatagramForwarded -= UdpMitmDatagramForwarded;
            mCommunicationsHandler2.MessageReceived -= MessagePacketReceived;
            mCommunicationsHandler2.BufferHasDataTimeout -= BufferHasDataTimeout;
            mCommunicationsHandler2.ConnectionEvents -= ConnectionEvents;
            mCommunicationsHandler2.PacketRecevied -= DataPacketRecevied;
            mCommunicationsHandler2.UdpMitmDatagramForwarded -= UdpMitmDatagramForwarded;
        }

        /// <summary>
        /// The three modes in which each handler has its own buffer warning; in other modes only
        /// the first warning is used.
        /// </summary>
        private bool IsMitmBufferMode
        {
            get
            {
                return mSimulatorSettings.Communication_Type == CommunicationType.TCP_MITM
                    || mSimulatorSettings.Communication_Type == CommunicationType.Serial_MITM
                    || mSimulatorSettings.Communication_Type == CommunicationType.UDP_MITM;
            }
        }

        /// <summary>
        /// Updates both buffer-warning buttons from the counts. The first shows whenever its count
        /// is positive, and the second only in MITM modes, where labels also name the device and
        /// handler nickname. For example, counts {0, 12} in MITM mode hide the first button, show
        /// 'DEVICE 2 [name] DATA IN BUFFER (12)' and start blinking.
        /// </summary>
        private void RefreshBufferWarnings()
        {
            ToolStripButton[] buttons = new ToolStripButton[] { toolStripButton_DataInBuffer, toolStripButton_DataInBuffer2 };
            CommunicationsHandler[] handlers = new CommunicationsHandler[] { mCommunicationsHandler1, mCommunicationsHandler2 };

            for (int i = 0; i < buttons.Length; i++)
            {
                bool visible = bufferWarningCounts[i] > 0 && (i == 0 || IsMitmBufferMode);
                buttons[i].Visible = visible;
                buttons[i].Text = (IsMitmBufferMode ? "DEVICE " + (i + 1).ToString() + " [" + handlers[i].Remote1_Nickname + "] " : "") + "DATA IN BUFFER (" + bufferWarningCounts[i].ToString() + ")";
                if (!visible)
                {
                    buttons[i].BackColor = SystemColors.Control;
                }
            }

            // Blinking runs while any counted warning is visible and stops otherwise.
            if (bufferWarningCounts[0] > 0 || IsMitmBufferMode && bufferWarningCounts[1] > 0)
            {
                mBlinkBufferButton.Start();
                return;
            }
            mBlinkBufferButton.Stop();
        }

        private void ResetBufferWarnings()
        {
            Array.Clear(bufferWarningCounts, 0, bufferWarningCounts.Length);
            RefreshBufferWarnings();
        }

        /// <summary>
        /// Handler callback reporting bytes left waiting in a receive buffer, applied on the UI
        /// thread through Invoke, which waits for the update. Handler 2 maps to the second slot
        /// only in MITM modes; otherwise every report goes to the first.
        /// </summary>
        private void BufferHasDataTimeout(object sender, byte[] data)
        {
            int index = IsMitmBufferMode && sender == mCommunicationsHandler2 ? 1 : 0;

            // An empty buffer with no warning showing needs no UI work, so this returns without
            // invoking. An empty buffer after a warning still goes through, resetting the count to
            // zero and hiding the button.
            if (data.Length == 0 && Volatile.Read(ref bufferWarningCounts[index]) == 0)
            {
                return;
            }

            Invoke(new MethodInvoker(() =>
            {
                bufferWarningCounts[index] = data.Length;
                RefreshBufferWarnings();
            }));
        }

        /// <summary>
        /// Adds the text to the send history only when it is not already listed, which keeps
        /// duplicates out, then sends it.
        /// </summary>
        private void CommunicationsFormSendButton_Click(object sender, EventArgs e)
        {
            if (!mCommunicationsDockableWindow.SendText.Items.Contains(mCommunicationsDockableWindow.SendText.Text))
            {
                mCommunicationsDockableWindow.SendText.Items.Add(mCommunicationsDockableWindow.SendText.Text);
            }
            CommunicationsFormSend(mCommunicationsDockableWindow.SendText.Text);
        }

        /// <summary>
        /// Sends through device index 0 and returns that call's result.
        /// </summary>
        private bool CommunicationsFormSend(string message)
        {
            return CommunicationsFormSendToDevice(message, 0);
        }
    }
}
