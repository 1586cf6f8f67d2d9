/*
 * Decodes Modbus passively in the sniffer modes and handles Modbus client/server role selection.
 * StartPassiveModbus builds a decoder from PassiveProtocolRegistry and publishes it through
 * Volatile, together with an int running flag. A 250 ms UI timer ticks the decoder while that flag
 * is 1 and writes the decoder's queued messages to the log. The sniffer window asks for values to
 * be plotted through PlotPassiveValues, which fills passivePlots. The decoder's Sample handler
 * then records live samples only for names already in that set. passivePlotGate guards
 * passivePlots between the decoder callback and the UI thread.
 */
using CommunicationSimulator.Sniffing;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Common;
using Common_DataTypes;
using EtherCatCommunication;
using CommunicationsHandlerSystem;

namespace CommunicationSimulator
{
    public partial class ChromeForm
    {
        /// <summary>
        /// Passive decoding applies to the Ethernet sniffer set to Modbus TCP, or to the serial
        /// sniffer with any decode protocol other than Raw.
        /// </summary>
        private bool IsPassiveModbus =>
            (mSimulatorSettings.Communication_Type == CommunicationType.Ethernet_Sniffer && mSimulatorSettings.Ethernet_Decode_Protocol == EthernetDecodeProtocol.Modbus_TCP)
            || (mSimulatorSettings.Communication_Type == CommunicationType.Serial_Sniffer && mSimulatorSettings.Serial_Decode_Protocol != SerialDecodeProtocol.Raw);

        /// <summary>
        /// Same rules as the OPC UA role switch, but an active OPC UA connection is not among the
        /// blocking conditions.
        /// </summary>
        private bool SelectModbusMode(bool server)
        {
            var selected = server ? CommunicationType.Modbus_Server : CommunicationType.Modbus_Client;
            if (mSimulatorSettings.Communication_Type == selected) return true;
            if (ProfinetActive || FdxActive || ModbusActive || !toolStripButtonOpenConnect.Enabled || mCommunicationsHandler1.PortsAlreadyOpen || mCommunicationsHandler2.PortsAlreadyOpen || webSniffer.ProxyRunning)
            {
                MessageBox.Show(this, "Disconnect the current mode before selecting another Modbus role. Run a second simulator copy to operate the other role.", "Modbus", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            mSimulatorSettings.Communication_Type = selected; HideAllCanWindows(); HideOrExposePropertyGridSections();
            mSimulatorSettingsPropertyGrid.Refresh(); SetDirtyFlag();
            return true;
        }
        /// <summary>
        /// Unlike the OPC UA locks, Modbus_ fields depend only on the settings' Locked flag, not on
        /// a live connection.
        /// </summary>
        private void ApplyModbusPropertyLocks()
        {
            if (mSimulatorSettingsPropertyGrid?.SelectedObject is not CommunicationSimulatorSettings config) return;
            foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(config))
                if (descriptor.Name.StartsWith("Modbus_", StringComparison.Ordinal)) config.m_dctd.GetProperty(descriptor.Name)?.SetIsReadOnly(config.CurrentModbusSettings.Locked);
        }
        private void ConstructProtocolSniffers()
        {
            mCommunicationsHandler1.PassiveChunkCaptured += CapturePassiveChannel1;
            mCommunicationsHandler2.PassiveChunkCaptured += CapturePassiveChannel2;
            var menu = new ToolStripMenuItem("Modbus Sniffer", CreateEtherCatMenuIcon(true))
            {
                Name = "toolStripMenuItem_ModbusSniffer",
                ToolTipText = "Open passive Modbus values. Select Ethernet or Serial Sniffer and its Decode Protocol in the main settings; use the main toolbar to start capture."
            };
            menu.Click += (_, _) => ShowModbusSniffer();
            toolStripSplitButton1.DropDownItems.Add(menu);
            // The timer ticks on the UI thread for the whole life of the form and is disposed with
            // it.
            passivePoll = new System.Windows.Forms.Timer { Interval = 250 };
            passivePoll.Tick += (_, _) => DrainPassiveModbus();
            passivePoll.Start();
            Disposed += (_, _) => passivePoll.Dispose();
        }
        private ModbusSnifferWindow EnsureModbusSniffer()
        {
            if (modbusSnifferWindow == null || modbusSnifferWindow.IsDisposed)
                modbusSnifferWindow = new ModbusSnifferWindow(() => passiveModbus, PlotPassiveValues, OpenRecordingFolder);
            return modbusSnifferWindow;
        }
        private void ShowModbusSniffer() { var w = EnsureModbusSniffer(); w.Show(dockPanel1); w.Activate(); }
        private void ConfigurePassiveTcpCapture(CommunicationsHandler handler)
        {
            // Every handler configured here is given Channel_1 as its device id, whichever handler
            // it is.
            handler.DeviceID = CommunicationsHandler.MessageSource.Channel_1;
            // All IP and port filters are removed and logging is turned off, so all TCP traffic
            // reaches the passive decoder alone.
            handler.SourceIpFilters.Clear();
            handler.DestinationIpFilters.Clear();
            handler.SourcePortsFilters = new System.Collections.Generic.List<int>();
            handler.DestinationPortsFilters = new System.Collections.Generic.List<int>();
            handler.PassiveTcpDecoderOnly = true;
            handler.SnifferProtocol = Lan_Protocol.TCP;
            handler.PacketLogging_Options = PacketLogging_Options.None;
            handler.ShowPings = false;
            handler.ShowSynAckFin = false;
        }
        private bool StartPassiveModbus()
        {
            // Stopping first means any earlier decoder gets its Stop call and final messages
            // before being replaced.
            StopPassiveModbus();
            // Returning true here means nothing needed starting. Only an ArgumentException from
            // the registry yields false.
            if (!IsPassiveModbus) return true;
            try
            {
                var decoder = PassiveProtocolRegistry.Create(mSimulatorSettings) as ModbusPassiveDecoder;
                if (decoder == null) return true;
                // The handler ignores names that are not in passivePlots, so nothing is recorded
                // until PlotPassiveValues adds a name. A NaN value is recorded with empty text.
                decoder.Sample += sample =>
                {
                    lock (passivePlotGate)
                    {
                        if (!passivePlots.Contains(sample.Name)) return;
                        mVariableGraphWindow.Recorder.AddNamedProcessSample(sample.Name, new DiagnosticSample(
                            mVariableGraphWindow.Recorder.ElapsedSeconds, sample.Utc, sample.Value,
                            Interlocked.Increment(ref passiveSampleSequence), double.IsNaN(sample.Value) ? "" : sample.Value.ToString(CultureInfo.InvariantCulture)));
                    }
                };
                // The decoder is published before the running flag is set, so a timer tick that
                // sees the flag as 1 also reads this decoder.
                Volatile.Write(ref passiveModbus, decoder);
                Volatile.Write(ref passiveCaptureRunning, 1);
                ShowModbusSniffer();
                if (mSimulatorSettings.Communication_Type == CommunicationType.Serial_Sniffer)
                    PassiveActivity("Serial Modbus capture uses the configured two passive channels. Windows receive timestamps do not prove wire-level RTU silent intervals.");
                return true;
            }
            catch (ArgumentException x) { PassiveActivity(x.Message); return false; }
        }
        private void PassiveActivity(string text)
        {
            // Messages that arrive while the form or the log window is closing are dropped.
            if (IsDisposed || Disposing || mCommunicationsDockableWindow.IsDisposed) return;
            mCommunicationsDockableWindow.AppendTextToLog(text + Environment.NewLine); messageRecorder?.Append(text);
        }
        private void DrainPassiveModbus()
        {
            var decoder = Volatile.Read(ref passiveModbus);
            if (decoder == null) return;
            // Only Tick depends on the running flag. Queued messages are still drained after a
            // stop, until a reset clears the decoder.
            if (Volatile.Read(ref passiveCaptureRunning) == 1) decoder.Tick(DateTime.UtcNow);
            foreach (var text in decoder.DrainMessages()) PassiveActivity(text);
        }
        private void StopPassiveModbus()
        {
            // The exchange makes stopping idempotent: a second call, or a call before any start,
            // returns without touching the decoder.
            if (Interlocked.Exchange(ref passiveCaptureRunning, 0) == 0) return;
            if (Volatile.Read(ref passiveModbus) is { } decoder)
            {
                decoder.Stop(DateTime.UtcNow);
                foreach (var text in decoder.DrainMessages()) PassiveActivity(text);
            }
        }
        /// <summary>
        /// Clears the decoder and the plotted names, so later timer ticks do nothing until the next
        /// start.
        /// </summary>
        private void ResetPassiveModbus() { StopPassiveModbus(); Volatile.Write(ref passiveModbus, null); lock (passivePlotGate) passivePlots.Clear(); modbusSnifferWindow?.RefreshValues(); }
        private void PlotPassiveValues(SniffValue[] rows)
        {
            lock (passivePlotGate)
            {
                // Names the user has deselected in the graph are removed before new ones are
                // added.
                passivePlots.IntersectWith(mVariableGraphWindow.Recorder.SelectedNames);
                foreach (var row in rows)
                    foreach (var side in new[] { "client", "server" })
                    {
                        int? value = side == "client" ? row.Client : row.Server;
                        if (!value.HasValue) continue;
                        string name = ModbusPassiveDecoder.Channel(row, side);
                        // At most 128 channel names are plotted. Names already plotted keep
                        // receiving samples, but once 128 are held a new name is skipped.
                        if (passivePlots.Count < 128 || passivePlots.Contains(name))
                        {
                            passivePlots.Add(name);
                            mVariableGraphWindow.Recorder.SetSelected(name, true);
                            // The timestamp comes from ClientUtc or ServerUtc for the side whose
                            // value is present.
                            mVariableGraphWindow.Recorder.AddNamedProcessSample(name, new DiagnosticSample(mVariableGraphWindow.Recorder.ElapsedSeconds, side == "client" ? row.ClientUtc!.Value : row.ServerUtc!.Value, value.Value, Interlocked.Increment(ref passiveSampleSequence), value.Value.ToString()));
                        }
                    }
            }
            ShowVariableGraph();
        }
    }
}
