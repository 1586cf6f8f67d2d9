/*
 * Runs the two-sided UDP and serial man-in-the-middle opens, copies the current settings into each
 * communications handler, and turns handler connection events into log lines and UI state. While a
 * paired open is in progress, a checking flag makes ConnectionEvents buffer Opened events and only
 * log errors. The setup method then decides whether to close everything or to announce the
 * session. ConnectionEvents marshals to the UI thread and drops events whose connection attempt
 * counter has moved on. Received packets pass through the user script, source detection, the
 * filter, the output window, the sequence handler and auto-response, in that order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;
using Common_DataTypes;
using System.Threading;
using System.IO.Ports;
using Common;
using CommunicationsHandlerSystem;
using SequenceHandlerSystem;
using FilterHandlerSystem;
using System.Reflection;
using System.CodeDom.Compiler;
using ScriptingHandlerSystem;
using CANBusHandlerSystem;
using System.Net;

namespace CommunicationSimulator
{
    public partial class ChromeForm : Form
    {
        /// <summary>
        /// Configures both UDP handlers, copies settings into each, opens their sockets and
        /// cross-links them so each forwards to the other. If any step fails on either side,
        /// everything is closed and no Opened event reaches the UI. On success the Opened events
        /// buffered during setup are merged into a single Opened event raised for handler 1.
        /// </summary>
        private void SetupAndOpenPairedUdp(bool compileScripts)
        {
            // Returns false after reporting an Error event instead of throwing, so the caller can
            // still configure the other side. A side of 1 selects the Device 1 settings; any other
            // value selects Device 2.
            bool Configure(CommunicationsHandler handler, int side)
            {
                handler.DeviceID = side == 1 ? CommunicationsHandler.MessageSource.Device1
                                             : CommunicationsHandler.MessageSource.Device2;
                string local = side == 1 ? mSimulatorSettings.UDP_MITM_Device1_Local_IP
                                         : mSimulatorSettings.UDP_MITM_Device2_Local_IP;
                int localPort = side == 1 ? mSimulatorSettings.UDP_MITM_Device1_Local_Port
                                          : mSimulatorSettings.UDP_MITM_Device2_Local_Port;
                string remote = side == 1 ? mSimulatorSettings.UDP_MITM_Device1_Remote_IP
                                          : mSimulatorSettings.UDP_MITM_Device2_Remote_IP;
                int remotePort = side == 1 ? mSimulatorSettings.UDP_MITM_Device1_Remote_Port
                                           : mSimulatorSettings.UDP_MITM_Device2_Remote_Port;

                try
                {
                    // Setup runs before the loop check, so a failure from either one lands in the
                    // same catch and is reported the same way.
                    handler.UDP_MITM_SetupCommunications(local, localPort, remote, remotePort);

                    System.Net.IPAddress remoteAddress = System.Net.IPAddress.Parse(remote);
                    bool remoteIsLocal = System.Net.IPAddress.IsLoopback(remoteAddress)
                        || System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                            .Any(adapter => adapter.GetIPProperties().UnicastAddresses
                                .Any(address => address.Address.Equals(remoteAddress)));
                    foreach (var local_listener in new[] {
                        new { Address = mSimulatorSettings.UDP_MITM_Device1_Local_IP, Port = mSimulatorSettings.UDP_MITM_Device1_Local_Port },
                        new { Address = mSimulatorSettings.UDP_MITM_Device2_Local_IP, Port = mSimulatorSettings.UDP_MITM_Device2_Local_Port } })
                    {
                        // A listener is checked only when the ports match; a listener whose
                        // address does not parse is skipped rather than reported.
                        if (remotePort == local_listener.Port && IPAddress.TryParse(local_listener.Address, out IPAddress localAddr))
                        {
                            // A wildcard listener (IPAddress.Any) accepts datagrams on every local
                            // address, so any local remote on the same port counts as the same
                            // endpoint.
                            bool sameLocalEndpoint = localAddr.Equals(remoteAddress)
                                || (localAddr.Equals(IPAddress.Any) && remoteIsLocal);
                            if (sameLocalEndpoint)
                                throw new ArgumentException("Device endpoint points at a local proxy port. Choose the device's own UDP port to avoid a forwarding loop.");
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    // During paired setup the Error branch of ConnectionEvents only logs, so this
                    // report does not trigger CloseAllCommunications by itself.
                    ConnectionEvents(handler, new ConnectionArgs
                    {
                        connectionEventTypes = ConnectionEventTypes.Error,
                        Message = $"Could not configure local {local}:{localPort} / device {remote}:{remotePort}: {ex.Message}"
                    });
                    return false;
                }
            }

            // While this flag is true, Opened events go into pendingUdpOpened and Error events
            // skip the close. udpMitmSessionReady being false makes the Closed branch ignore close
            // events.
            checkingUdpMitmEndpoints = true;
            udpMitmSessionReady = false;
            // Discards events left from a previous attempt so the summary lists only this
            // attempt's sockets.
            pendingUdpOpened.Clear();
            bool firstOpened;
            bool secondOpened;
            KeyValuePair<object, ConnectionArgs>[] openedEvents;
            string summary;
            try
            {
                // Both sides are configured even when the first fails, so each side reports its
                // own error.
                bool firstConfigured = Configure(mCommunicationsHandler1, 1);
                bool secondConfigured = Configure(mCommunicationsHandler2, 2);
                // Only handler 1 compiles the script, so the compile happens once per open;
                // handler 2 reuses what the shared message handler already holds.
                UpdateSupportSystemsWithCurrentSettings(mCommunicationsHandler1, compileScripts, 1);
                UpdateSupportSystemsWithCurrentSettings(mCommunicationsHandler2, false, 2);

                // Short-circuiting skips OpenCommunications on a handler whose configuration
                // failed.
                firstOpened = firstConfigured && mCommunicationsHandler1.OpenCommunications();
                secondOpened = secondConfigured && mCommunicationsHandler2.OpenCommunications();
                if (firstOpened && secondOpened)
                {
                    // Each handler starts receiving with the other as its peer. The second start
                    // runs only if the first succeeded, and these results replace the open
                    // results.
                    firstOpened = mCommunicationsHandler1.UDP_MITM_StartReceiving(mCommunicationsHandler2);
                    secondOpened = firstOpened && mCommunicationsHandler2.UDP_MITM_StartReceiving(mCommunicationsHandler1);
                }
            }
            finally
            {
                // Cleared in finally so a throw from a handler cannot leave ConnectionEvents
                // buffering forever.
                checkingUdpMitmEndpoints = false;
            }

            // Takes a snapshot of what was buffered while the flag was set, then empties the
            // buffer for the next attempt.
            openedEvents = pendingUdpOpened.ToArray();
            pendingUdpOpened.Clear();
            if (!firstOpened || !secondOpened)
            {
                // On any failure both handlers are closed and the buffered Opened events are
                // dropped, so the UI never shows a half-open session.
                CloseAllCommunications();
                return;
            }

            // Set before the combined Opened event is raised, so later Closed events from handler
            // 1 are handled.
            udpMitmSessionReady = true;
            // Example: two buffered messages "Listening A" and "Listening B" become "Device 1
            // (nick1): Listening A; Device 2 (nick2): Listening B". Any key other than handler 1
            // is labelled Device 2.
            summary = string.Join("; ", openedEvents.Select(p => (p.Key == mCommunicationsHandler1
                ? $"Device 1 ({mSimulatorSettings.UDP_MITM_Device1_Nickname})"
                : $"Device 2 ({mSimulatorSettings.UDP_MITM_Device2_Nickname})") + ": " + p.Value.Message));
            // With the checking flag now false, this event takes the normal Opened path: log it,
            // enable the send controls and lock the settings.
            ConnectionEvents(mCommunicationsHandler1, new ConnectionArgs
            {
                connectionEventTypes = ConnectionEventTypes.Opened,
                Message = "UDP MITM ready - " + summary + ". Both local sockets are open; UDP has no remote connection handshake."
            });
        }

        /// <summary>
        /// Serial counterpart of the paired UDP open. It uses the same buffer-then-decide pattern,
        /// but does not cross-link the handlers and does not use a session-ready flag.
        /// </summary>
        private void SetupAndOpenPairedSerial(bool compileScripts)
        {
            // Sets the device identity and nickname before setup. Both ports share the baud rate,
            // data bits, parity, stop bits and handshake; only the port name differs.
            bool Configure(CommunicationsHandler handler, string port, string nickname, CommunicationsHandler.MessageSource side)
            {
                handler.DeviceID = side;
                handler.Remote1_Nickname = nickname;
                try
                {
                    handler.Serial_SetupCommunications(port, mSimulatorSettings.Serial_BaudRate,
                        mSimulatorSettings.Serial_DataBits, mSimulatorSettings.Serial_Parity,
                        mSimulatorSettings.Serial_StopBits, mSimulatorSettings.Serial_Handshake);
                    return true;
                }
                catch (Exception ex)
                {
                    ConnectionEvents(handler, new ConnectionArgs
                    {
                        connectionEventTypes = ConnectionEventTypes.Error,
                        Message = $"Could not configure serial port '{port}': {ex.Message}"
                    });
                    return false;
                }
            }

            // Makes ConnectionEvents buffer Opened events into pendingSerialOpened and only log
            // errors until both ports have been tried.
            checkingSerialEndpoints = true;
            pendingSerialOpened.Clear();
            bool firstOpened;
            bool secondOpened;
            KeyValuePair<object, ConnectionArgs>[] openedEvents;
            try
            {
                // Both ports are configured even if the first fails, so each port reports its own
                // error.
                bool firstConfigured = Configure(mCommunicationsHandler1, mSimulatorSettings.Serial_Port_Name,
                    mSimulatorSettings.Serial_Remote_Nickname, CommunicationsHandler.MessageSource.Device1);
                bool secondConfigured = Configure(mCommunicationsHandler2, mSimulatorSettings.Serial2_Port_Name,
                    mSimulatorSettings.Serial2_Remote_Nickname, CommunicationsHandler.MessageSource.Device2);
                UpdateSupportSystemsWithCurrentSettings(mCommunicationsHandler1, compileScripts, 1);
                UpdateSupportSystemsWithCurrentSettings(mCommunicationsHandler2, false, 2);

                // A port whose configuration failed is not opened.
                firstOpened = firstConfigured && mCommunicationsHandler1.OpenCommunications();
                secondOpened = secondConfigured && mCommunicationsHandler2.OpenCommunications();
            }
            finally
            {
                checkingSerialEndpoints = false;
            }

            openedEvents = pendingSerialOpened.ToArray();
            pendingSerialOpened.Clear();
            // If either port fails, both are closed and the buffered Opened events are discarded.
            if (!firstOpened || !secondOpened)
            {
                CloseAllCommunications();
                return;
            }

            // Replays each buffered event in its original order through the normal Opened path, so
            // the log and UI updates run once per port.
            foreach (var opened in openedEvents)
                ConnectionEvents(opened.Key, opened.Value);
        }

        /// <summary>
        /// Sets the handler's remote nickname from the settings for the effective communication
        /// type. Index 1 selects the Device 1 or first-port nickname; any other index selects the
        /// second. Types with no case leave the nickname unchanged, and LAN_Sniffer sets both
        /// remote nicknames.
        /// </summary>
        private void UpdateCommunicationNicknames(CommunicationsHandler handler, int index)
        {
            if (handler == null)
                return;
            switch (mSimulatorSettings.EffectiveCommunicationType)
            {
                case CommunicationType.UDP_Multicast:
                    handler.Remote1_Nickname = mSimulatorSettings.UDP_Multicast_Nickname;
                    break;
                case CommunicationType.UDP_MITM:
                    handler.Remote1_Nickname = index == 1 ? mSimulatorSettings.UDP_MITM_Device1_Nickname : mSimulatorSettings.UDP_MITM_Device2_Nickname;
                    break;
                case CommunicationType.SERIAL:
                    handler.Remote1_Nickname = mSimulatorSettings.Serial_Remote_Nickname;
                    break;
                case CommunicationType.SERIAL_MITM:
                case CommunicationType.SERIAL_SNIFFER:
                    handler.Remote1_Nickname = index == 1 ? mSimulatorSettings.Serial_Remote_Nickname : mSimulatorSettings.Serial2_Remote_Nickname;
                    break;
                case CommunicationType.TCP:
                case CommunicationType.TCP_Server:
                    handler.Remote1_Nickname = mSimulatorSettings.TCP_Remote_Nickname;
                    break;
                case CommunicationType.TCP_MITM:
                    handler.Remote1_Nickname = index == 1 ? mSimulatorSettings.TCP_MITM_Device1_Nickname : mSimulatorSettings.TCP_MITM_Device2_Nickname;
                    break;
                case CommunicationType.UDP:
                    handler.Remote1_Nickname = mSimulatorSettings.UDP_Remote_Nickname;
                    break;
                case CommunicationType.LAN_Sniffer:
                    handler.Remote1_Nickname = mSimulatorSettings.Device1_Nickname;
                    handler.Remote2_Nickname = mSimulatorSettings.Device2_Nickname;
                    break;
            }
        }

        /// <summary>
        /// Copies framing, termination, sniffer filters, auto-responses and, when asked, a freshly
        /// compiled script into the handler and the shared message handler. The paired setup
        /// methods call it after configuring and before OpenCommunications.
        /// </summary>
        private void UpdateSupportSystemsWithCurrentSettings(CommunicationsHandler communicationsHelper, bool CompileScripts, int CommunicationIndex)
        {
            // Nicknames are refreshed first, so this runs for every mode, including before the
            // early return on a bad Device 1 IP.
            UpdateCommunicationNicknames(communicationsHelper, CommunicationIndex);
            // Terminator strings in bracket notation are converted to raw bytes according to
            // Bracket_DataType.
            communicationsHelper.StartTerminatorsForSending = mSimulatorSettings.Send_Start_Chars.BracketsToBytes(mSimulatorSettings.Bracket_DataType);
            communicationsHelper.EndTerminatorsForSending = mSimulatorSettings.Send_End_Chars.BracketsToBytes(mSimulatorSettings.Bracket_DataType);
            communicationsHelper.StartTerminatorsForReading = mSimulatorSettings.Receive_Start_Chars.BracketsToBytes(mSimulatorSettings.Bracket_DataType);
            communicationsHelper.EndTerminatorsForReading = mSimulatorSettings.Receive_End_Chars.BracketsToBytes(mSimulatorSettings.Bracket_DataType);
            communicationsHelper.RegExPatternForMessageDetection = mSimulatorSettings.MessageDetection_RegEx;
            // UDP_Multicast forces Datagram termination whatever Receive_End_Mode says. This test
            // uses Communication_Type rather than EffectiveCommunicationType.
            communicationsHelper.ReceiveTermMode = mSimulatorSettings.Communication_Type == CommunicationType.UDP_Multicast
                ? ReceiveTermMode.Datagram : mSimulatorSettings.Receive_End_Mode;
            communicationsHelper.Term_Byte_Count = mSimulatorSettings.Termination_ByteCount;
            communicationsHelper.TerminatorTimeout = mSimulatorSettings.Receive_End_Timeout;
            communicationsHelper.BufferCheckTimeout = mSimulatorSettings.Buffer_Timeout;

            if (mSimulatorSettings.EffectiveCommunicationType == CommunicationType.LAN_Sniffer)
            {
                if (IsPassiveModbus)
                {
                    ConfigurePassiveTcpCapture(communicationsHelper);
                }
                else
                {
                    communicationsHelper.PassiveTcpDecoderOnly = false;
                    try
                    {
                        // If Device 1's IP does not parse, a message box is shown and the method
                        // returns. This skips the remaining filters, the auto-responses, the
                        // script compile and the device command refresh.
                        communicationsHelper.Device1IP = System.Net.IPAddress.Parse(mSimulatorSettings.Device1_IP);
                    }
                    catch (System.FormatException e)
                    {
                        MessageBox.Show(e.Message);
                        return;
                    }
                    communicationsHelper.Device2IP = System.Net.IPAddress.Parse(mSimulatorSettings.Device2_IP);

                    // Filters are rebuilt on every call, so earlier settings do not accumulate.
                    // Example: with both Device1_As_Destination and Device2_As_Destination set,
                    // the list holds both addresses.
                    communicationsHelper.DestinationIpFilters.Clear();
                    if (mSimulatorSettings.Device1_As_Destination)
                        communicationsHelper.DestinationIpFilters.Add(System.Net.IPAddress.Parse(mSimulatorSettings.Device1_IP));
                    if (mSimulatorSettings.Device2_As_Destination)
                        communicationsHelper.DestinationIpFilters.Add(System.Net.IPAddress.Parse(mSimulatorSettings.Device2_IP));

                    communicationsHelper.SourceIpFilters.Clear();
                    if (mSimulatorSettings.Device1_As_Source)
                        communicationsHelper.SourceIpFilters.Add(System.Net.IPAddress.Parse(mSimulatorSettings.Device1_IP));
                    if (mSimulatorSettings.Device2_As_Source)
                        communicationsHelper.SourceIpFilters.Add(System.Net.IPAddress.Parse(mSimulatorSettings.Device2_IP));

                    // The same single sniffer port becomes both the source and destination port
                    // filter, in new lists that replace the previous ones.
                    communicationsHelper.SourcePortsFilters = new List<int> { mSimulatorSettings.TCP_Sniffer_Port };
                    communicationsHelper.DestinationPortsFilters = new List<int> { mSimulatorSettings.TCP_Sniffer_Port };
                    communicationsHelper.ShowPings = mSimulatorSettings.Sniffer_ShowPings;
                    communicationsHelper.ShowSynAckFin = mSimulatorSettings.Sniffer_ShowSynAckFins;
                    communicationsHelper.SnifferProtocol = IsPassiveModbus ? Lan_Protocol.Modbus : mSimulatorSettings.Sniffer_Protocol;
                }
            }

            // Auto-responses are pushed to the message handler in every mode.
            mMessageHandler.AutoResponseLines = mSimulatorSettings.Autoresponses;

            if (CompileScripts)
            {
                // On compile errors nothing is assigned, so any previously compiled assembly stays
                // in use by the message handler.
                CompilerResult localCompileResult = CompileScript(mSimulatorSettings.ScriptingCode.ScriptCode, "SimulatorScripting");
                if (localCompileResult.CompilerResults.Errors.HasErrors)
                {
                    Utilities.WriteToOutputWindow("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                    Utilities.WriteToOutputWindow("!!! Script Code Has Errors Fix Before Continuing !!!");
                    Utilities.WriteToOutputWindow("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");

                    string localScriptErrorString = "";
                    // Each error adds its line, error number and text to the output.
                    foreach (CompilerError lCompilerError in localCompileResult.CompilerResults.Errors)
                    {
                        localScriptErrorString += "Line number " + lCompilerError.Line +
                            ", Error Number: " + lCompilerError.ErrorNumber +
                            ", '" + lCompilerError.ErrorText + ";" +
                            Environment.NewLine + Environment.NewLine;

                        Utilities.WriteToOutputWindow(localScriptErrorString);
                    }
                    Utilities.WriteToOutputWindow("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                    Utilities.WriteToOutputWindow("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                }
                else
                {
                    // The new assembly is kept on the form and handed to the message handler so
                    // scripts run against it.
                    mCompiledScript = localCompileResult.CompiledAssembly;
                    mMessageHandler.CompiledScript = mCompiledScript;
                }
            }

            // The send box always refreshes; the device commands window is updated only while it
            // exists and is not disposed.
            addDeviceCommandsToSendBox();
            if (mDeviceCommandsToolDockableWindow != null && !mDeviceCommandsToolDockableWindow.IsDisposed)
                mDeviceCommandsToolDockableWindow.Commands = mSimulatorSettings.Device_Commands;
        }

        /// <summary>
        /// Central handler for connection events, which may be raised on handler threads. Off the
        /// UI thread it captures communicationsAttempt and re-posts itself with BeginInvoke. The
        /// posted call runs only if the attempt counter is unchanged, so late events from an
        /// earlier connection cannot alter the current UI.
        /// </summary>
        private void ConnectionEvents(object sender, ConnectionArgs connectionArgs)
        {
            if (this.InvokeRequired)
            {
                int attempt = communicationsAttempt;
                this.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => { if (attempt == communicationsAttempt) ConnectionEvents(sender, connectionArgs); }));
                return;
            }

            // The endpoint is logged as 2 only when the sender is handler 2; every other sender is
            // logged as 1.
            DiagnosticLog.Write(connectionArgs.connectionEventTypes == ConnectionEventTypes.Error
                ? "ERROR" : "INFO", "Connection",
                $"Event={connectionArgs.connectionEventTypes}; endpoint={(sender == mCommunicationsHandler2 ? 2 : 1)}");

            switch (connectionArgs.connectionEventTypes)
            {
                case ConnectionEventTypes.Opened:
                    // During paired setup, Opened events are held back so the setup method can
                    // discard them if the other side fails.
                    if (checkingUdpMitmEndpoints)
                    {
                        pendingUdpOpened.Add(new KeyValuePair<object, ConnectionArgs>(sender, connectionArgs));
                        break;
                    }
                    if (checkingSerialEndpoints)
                    {
                        pendingSerialOpened.Add(new KeyValuePair<object, ConnectionArgs>(sender, connectionArgs));
                        break;
                    }
                    // During a TCP MITM remote probe, an Opened event only shows that the
                    // destination is reachable, so the diagnostic connection is closed instead of
                    // enabling the session.
                    if (mSimulatorSettings.Communication_Type == CommunicationType.TCP_MITM && tcpMitmRemoteProbe)
                    {
                        mCommunicationsDockableWindow.AppendTextToLog(GenerateMessageHeader("SYSTEM", DateTime.Now) + "TCP MITM Device 2 destination is reachable, but Device 1 listener failed; closing diagnostic connection." + Environment.NewLine);
                        checkingTcpMitmEndpoints = false;
                        CloseAllCommunications();
                        break;
                    }

                    mCommunicationsDockableWindow.AppendTextToLog(GenerateMessageHeader("SYSTEM", DateTime.Now) + connectionArgs.Message + Environment.NewLine);

                    // Send, Repeat and Play are enabled except in the two sniffer modes; in
                    // multicast they are enabled only when handler 1 has sending enabled. Stop
                    // stays disabled until a sequence runs.
                    if (mSimulatorSettings.Communication_Type != CommunicationType.LAN_Sniffer)
                        if (mSimulatorSettings.Communication_Type != CommunicationType.SERIAL_SNIFFER)
                            if (mSimulatorSettings.Communication_Type != CommunicationType.UDP_Multicast || mCommunicationsHandler1.UDP_Multicast_SendEnabled)
                            {
                                ThreadHelpers.EnableControl(this, mCommunicationsDockableWindow.SendButton, true);
                                ThreadHelpers.EnableControl(this, mCommunicationsDockableWindow.RepeatButton, true);
                                ThreadHelpers.EnableToolStripItem(this, mSequenceBuilderDockableWindow.PlayButton, true);
                                ThreadHelpers.EnableToolStripItem(this, mSequenceBuilderDockableWindow.StopButton, false);
                            }

                    // For CAN, channel capabilities come from the device's channel numbers. The
                    // invalid-data suspension is cleared before the transmit repeat timer starts,
                    // so repeats resume on the new connection.
                    if (mSimulatorSettings.Communication_Type == CommunicationType.CAN)
                    {
                        ApplyCanCapabilities(mCommunicationsHandler1.CanDevice.Channels.Select(c => c.Number).ToArray());
                        mCAN_GUI_RepeatTimer.Start();
                        canRepeatSuspendedForInvalidData = false;
                        mCANTransmit_RepeatTimer.Start();
                        mCAN_DATA_RepeatTimer.Start();
                    }

                    // In TCP MITM, Device 1 opening triggers the outgoing connection to the
                    // destination; Device 2 opening means both legs are up.
                    if (mSimulatorSettings.Communication_Type == CommunicationType.TCP_MITM && ((CommunicationsHandler)sender).DeviceID == CommunicationsHandler.MessageSource.Device1)
                    {
                        OpenTcpMitmDestination();
                    }
                    if (mSimulatorSettings.Communication_Type == CommunicationType.TCP_MITM && ((CommunicationsHandler)sender).DeviceID == CommunicationsHandler.MessageSource.Device2)
                    {
                        mCommunicationsDockableWindow.AppendTextToLog(GenerateMessageHeader("SYSTEM", DateTime.Now) + "TCP man in the middle fully established!" + Environment.NewLine);
                    }

                    // Once connected, new connections and file changes are blocked, Disconnect is
                    // enabled, the settings become read-only and the script's connect hook runs.
                    ThreadHelpers.EnableToolStripItem(this, toolStripButtonOpenConnect, false);
                    ThreadHelpers.EnableToolStripItem(this, toolStripButton_NewFile, false);
                    ThreadHelpers.EnableToolStripItem(this, toolStripButton_Open, false);
                    ThreadHelpers.EnableToolStripItem(this, toolStripButtonCloseDisconnect, true);
                    SetConnectDisconnectReadonlys(true);
                    ConnectionMadeCallScriptEvent();
                    break;
                case ConnectionEventTypes.Closed:
                    // In UDP MITM only handler 1's Closed event, and only while a session is
                    // ready, resets the UI. Closing both handlers therefore produces one reset,
                    // and closes after a failed setup are ignored.
                    if (mSimulatorSettings.Communication_Type == CommunicationType.UDP_MITM && (!udpMitmSessionReady || sender != mCommunicationsHandler1))
                        break;
                    // Clearing the flag makes any further Closed events for this session fall into
                    // the ignore test above.
                    if (mSimulatorSettings.Communication_Type == CommunicationType.UDP_MITM)
                        udpMitmSessionReady = false;
                    mCommunicationsDockableWindow.AppendTextToLog(GenerateMessageHeader("SYSTEM", DateTime.Now) + connectionArgs.Message + Environment.NewLine);
                    ThreadHelpers.EnableControl(this, mCommunicationsDockableWindow.SendButton, false);
                    ThreadHelpers.EnableControl(this, mCommunicationsDockableWindow.RepeatButton, false);
                    ThreadHelpers.EnableToolStripItem(this, toolStripButtonOpenConnect, true);
                    ThreadHelpers.EnableToolStripItem(this, toolStripButton_NewFile, true);
                    ThreadHelpers.EnableToolStripItem(this, toolStripButton_Open, true);
                    ThreadHelpers.EnableToolStripItem(this, toolStripButtonCloseDisconnect, false);
                    ThreadHelpers.EnableToolStripItem(this, mSequenceBuilderDockableWindow.PlayButton, false);
                    ThreadHelpers.EnableToolStripItem(this, mSequenceBuilderDockableWindow.StopButton, false);
                    SetConnectDisconnectReadonlys(false);
                    DisonnectionMadeCallScriptEvent();
                    break;
                case ConnectionEventTypes.Error:
                    // Labels the message with the failing side. Serial and UDP MITM replace the
                    // TCP MITM prefix; other modes use no prefix.
                    string logPrefix = mSimulatorSettings.Communication_Type == CommunicationType.TCP_MITM
                        ? (sender == mCommunicationsHandler1 ? "TCP MITM Device 1 listener: " : "TCP MITM Device 2 destination: ")
                        : "";
                    if (mSimulatorSettings.Communication_Type == CommunicationType.SERIAL_SNIFFER || mSimulatorSettings.Communication_Type == CommunicationType.SERIAL_MITM)
                        logPrefix = (mSimulatorSettings.Communication_Type == CommunicationType.SERIAL_SNIFFER ? "Serial sniffer " : "Serial MITM ") + (sender == mCommunicationsHandler1 ? $"Device 1 ({mSimulatorSettings.Serial_Port_Name}): " : $"Device 2 ({mSimulatorSettings.Serial2_Port_Name}): ");
                    if (mSimulatorSettings.Communication_Type == CommunicationType.UDP_MITM)
                        logPrefix = sender == mCommunicationsHandler1 ? $"UDP MITM Device 1 ({mSimulatorSettings.UDP_MITM_Device1_Nickname}): " : $"UDP MITM Device 2 ({mSimulatorSettings.UDP_MITM_Device2_Nickname}): ";
                    mCommunicationsDockableWindow.AppendTextToLog(GenerateMessageHeader("SYSTEM", DateTime.Now) + logPrefix + connectionArgs.Message + Environment.NewLine);
                    // During paired setup errors are only logged, because the setup method closes
                    // everything itself.
                    if (!checkingSerialEndpoints && !checkingUdpMitmEndpoints)
                    {
                        // During a TCP MITM check the failure is recorded. Without a remote probe
                        // the connection is left open; with one, the check ends and the close
                        // below runs.
                        if (checkingTcpMitmEndpoints)
                        {
                            tcpMitmCheckFailed = true;
                            if (!tcpMitmRemoteProbe)
                                break;
                            checkingTcpMitmEndpoints = false;
                        }
                        // Guards against starting a second close while one is already in progress.
                        if (!closingCommunications)
                            CloseAllCommunications();
                    }
                    break;
                case ConnectionEventTypes.Timeout:
                    mCommunicationsDockableWindow.AppendTextToLog(GenerateMessageHeader("SYSTEM", DateTime.Now) + connectionArgs.Message + Environment.NewLine);
                    // The connection is closed first; a TCP_Server or TCP_MITM restart delay
                    // starts only when the error code is not 10048 and the Disconnect button is
                    // disabled afterwards.
                    this.Invoke((System.Windows.Forms.MethodInvoker)delegate () { CloseAllCommunications(); });
                    if (connectionArgs.errorCode != 10048)
                        if (mSimulatorSettings.Communication_Type == CommunicationType.TCP_Server)
                            if (!toolStripButtonCloseDisconnect.Enabled)
                                mRestartListeningDelay.Start();
                    if (connectionArgs.errorCode != 10048)
                        if (mSimulatorSettings.Communication_Type == CommunicationType.TCP_MITM)
                            if (!toolStripButtonCloseDisconnect.Enabled)
                                mRestartListeningDelay.Start();
                    break;
                case ConnectionEventTypes.Listening:
                    // TCP MITM replaces the handler's message with one naming the expected peer
                    // and the local listen port.
                    string listeningMessage = mSimulatorSettings.Communication_Type == CommunicationType.TCP_MITM
                        ? "Waiting for incoming TCP connection from " + TcpMitmPeerName(1) + " on local port " + mSimulatorSettings.TCP_MITM_Device1_Listen_Port + "..."
                        : connectionArgs.Message;
                    mCommunicationsDockableWindow.AppendTextToLog(GenerateMessageHeader("SYSTEM", DateTime.Now) + listeningMessage + Environment.NewLine);
                    ThreadHelpers.EnableToolStripItem(this, toolStripButtonOpenConnect, false);
                    ThreadHelpers.EnableToolStripItem(this, toolStripButtonCloseDisconnect, true);
                    SetConnectDisconnectReadonlys(true);
                    break;
                case ConnectionEventTypes.ForceDisconnect:
                    // Closes before logging. Unlike Closed, it leaves the New and Open buttons
                    // alone and does not call the disconnect script hook.
                    CloseAllCommunications();
                    mCommunicationsDockableWindow.AppendTextToLog(GenerateMessageHeader("SYSTEM", DateTime.Now) + connectionArgs.Message + Environment.NewLine);
                    ThreadHelpers.EnableControl(this, mCommunicationsDockableWindow.SendButton, false);
                    ThreadHelpers.EnableControl(this, mCommunicationsDockableWindow.RepeatButton, false);
                    ThreadHelpers.EnableToolStripItem(this, toolStripButtonOpenConnect, true);
                    ThreadHelpers.EnableToolStripItem(this, toolStripButtonCloseDisconnect, false);
                    ThreadHelpers.EnableToolStripItem(this, mSequenceBuilderDockableWindow.PlayButton, false);
                    ThreadHelpers.EnableToolStripItem(this, mSequenceBuilderDockableWindow.StopButton, false);
                    SetConnectDisconnectReadonlys(false);
                    break;
            }
        }

        /// <summary>
        /// Converts a packet to display text. Packets flagged TreatAsPureAscii bypass the selected
        /// converter and use plain byte-to-string conversion. A converter value with no case leaves
        /// the empty string, and a null result, for example from the script converter, also becomes
        /// "".
        /// </summary>
        private string OutputWindowBytesToStringConverter(MessagePacket messagePacket)
        {
            string localOutputString = "";
            if (!messagePacket.TreatAsPureAscii)
            {
                switch (mSimulatorSettings.Message_Window_Converter)
                {
                    case MessageWindowConverter.Normal:
                        localOutputString = Utilities.ByteArrayToString(messagePacket.Data);
                        // With Show_Whitespace on, whitespace is rewritten in bracket notation;
                        // otherwise leading and trailing whitespace is trimmed.
                        if (mSimulatorSettings.Show_Whitespace)
                            localOutputString = Utilities.ReplaceWhitespaceWithBracketsInString(localOutputString, mSimulatorSettings.Bracket_DataType);
                        else
                            localOutputString = localOutputString.Trim();
                        break;
                    case MessageWindowConverter.Hex:
                        localOutputString = Utilities.ByteArrayToHexString(messagePacket.Data);
                        break;
                    case MessageWindowConverter.Custom_Converter:
                        localOutputString = MessageWindowConverterViaScript(messagePacket.Data); break;
                }
            }
            else
            {
                localOutputString = Utilities.ByteArrayToString(messagePacket.Data);
            }
            if (localOutputString == null)
                localOutputString = "";
            return localOutputString;
        }

        /// <summary>
        /// The user script runs first, so its changes affect source detection and filtering. The
        /// filtered packet is what gets printed, passed to the sequence handler and checked for
        /// auto-responses.
        /// </summary>
        private void MessagePacketReceived(object sender, MessagePacket messagePacket)
        {
            messagePacket = RunMessagedJustReceivedUserScript(messagePacket);
            CommunicationsHandler.MessageSource localMessageSource = DetermineMessageSource(sender, messagePacket);
            messagePacket = mFilterHandlerSystem.Filter(messagePacket, mSimulatorSettings.Bracket_DataType, localMessageSource, mSimulatorSettings.FilterSystemEnabled);
            PrintMessagePacketToOutputWindow(messagePacket, localMessageSource);
            mSequenceHandler.ReceivedMessage(messagePacket, mSimulatorSettings.Bracket_DataType, localMessageSource);
            AutoRespondIfEnabled(messagePacket, localMessageSource);
        }

        private void UdpMitmDatagramForwarded(object sender, DataPacket packet)
        {
            // Only Device 1 -> Device 2 traffic represents the peer whose UDP heartbeat should
            // be monitored. Device 2's replies and forwarded datagrams must not mask peer silence.
            if (((CommunicationsHandler)sender).DeviceID == CommunicationsHandler.MessageSource.Device1)
                ResetHeartbeatTimer();
        }
    }
}
