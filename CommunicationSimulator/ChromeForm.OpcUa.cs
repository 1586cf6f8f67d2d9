/*
 * Adds OPC UA Client and OPC UA Server entries to the tool menu and builds one OpcUaWindow per
 * role when it is first needed. Choosing a role switches the simulator's communication type, but
 * only when no other transport or port is active. Each window reads its role settings through a
 * delegate, and its StateChanged callback re-applies the property-grid locks for the OpcUa_
 * fields. Both windows are disconnected by StopOpcUa and disposed when the form closes.
 */
using System;
using System.Windows.Forms;
using Common;
using Common_DataTypes;

namespace CommunicationSimulator
{
    public partial class ChromeForm
    {
        /// <summary>
        /// Counts as active if either role's window reports a connection.
        /// </summary>
        private bool OpcUaActive => opcUaClientWindow?.Connected == true || opcUaServerWindow?.Connected == true;
        private bool IsOpcUaMode => mSimulatorSettings.Communication_Type == CommunicationType.OPC_UA_Client || mSimulatorSettings.Communication_Type == CommunicationType.OPC_UA_Server;

        private void ConstructOpcUa()
        {
            var client = new ToolStripMenuItem("OPC UA Client")
            {
                ToolTipText = "Select OPC UA Client mode and open its browsing, read/write and subscriptions window.",
                Image = Common.PikaIcons.Create("role-client")
            };
            var server = new ToolStripMenuItem("OPC UA Server")
            {
                ToolTipText = "Select OPC UA Server mode and open its typed simulation variables window.",
                Image = Common.PikaIcons.Create("role-server")
            };
            client.Click += (_, _) => ShowOpcUa(false);
            server.Click += (_, _) => ShowOpcUa(true);
            // IndexOfKey returns -1 when the EtherCAT sniffer item is missing, which gives 0 here
            // and falls back to placing the entries after the CAN windows item.
            int anchor = toolStripSplitButton1.DropDownItems.IndexOfKey("toolStripMenuItem_EtherCatSniffer") + 1;
            if (anchor == 0) anchor = toolStripSplitButton1.DropDownItems.IndexOf(toolStripMenuItem_CanWindowsMenu) + 1;
            toolStripSplitButton1.DropDownItems.Insert(anchor++, client);
            toolStripSplitButton1.DropDownItems.Insert(anchor, server);
            // Both role windows are disposed with the form, including any that were never shown.
            FormClosed += (_, _) =>
            {
                opcUaClientWindow?.Dispose();
                opcUaServerWindow?.Dispose();
            };
        }
        private OpcUaWindow ShowOpcUa(bool server, bool show = true)
        {
            // With show false, the window is built or returned without changing the communication
            // mode.
            if (show && !SelectOpcUaMode(server)) return null;
            var window = server ? opcUaServerWindow : opcUaClientWindow;
            if (window == null || window.IsDisposed)
            {
                // The settings delegate reads mSimulatorSettings each time it is called, so a
                // window keeps following the current settings object after it is replaced.
                window = new OpcUaWindow(server, () => server ? mSimulatorSettings.OpcUa_Server : mSimulatorSettings.OpcUa_Client, SetDirtyFlag)
                {
                    ValidateScriptMethod = ModuleCatalog().ValidateMethod,
                    InvokeScriptMethod = ModuleCatalog().InvokeMethod,
                    SelectMode = () => SelectOpcUaMode(server),
                    StatusMessage = text => mCommunicationsDockableWindow.AppendTextToLog(text + Environment.NewLine),
                    StateChanged = () => { ApplyOpcUaPropertyLocks(); mSimulatorSettingsPropertyGrid.Refresh(); SetDirtyFlag(); }
                };
                // Only disposed windows are replaced, so reopening a hidden window keeps its
                // state.
                if (server) opcUaServerWindow = window; else opcUaClientWindow = window;
            }
            if (show) { window.Show(dockPanel1); window.Activate(); }
            return window;
        }
        private bool SelectOpcUaMode(bool server)
        {
            var selected = server ? CommunicationType.OPC_UA_Server : CommunicationType.OPC_UA_Client;
            if (mSimulatorSettings.Communication_Type == selected) return true;
            // Switching is refused while any other transport is connected, the connect button is
            // disabled, a handler has open ports or the web proxy is running.
            if (ProfinetActive || OpcUaActive || FdxActive || ModbusActive || !toolStripButtonOpenConnect.Enabled || mCommunicationsHandler1.PortsAlreadyOpen || mCommunicationsHandler2.PortsAlreadyOpen || webSniffer.ProxyRunning)
            {
                MessageBox.Show(this, "Disconnect the current mode before selecting an OPC UA role. Run a second simulator copy for the other role.", "OPC UA", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            // Changing the type hides the CAN windows and re-filters the property-grid sections
            // before the grid is refreshed.
            mSimulatorSettings.Communication_Type = selected; HideAllCanWindows(); HideOrExposePropertyGridSections();
            mSimulatorSettingsPropertyGrid.Refresh(); SetDirtyFlag();
            return true;
        }
        private void StopOpcUa() { opcUaClientWindow?.Disconnect(); opcUaServerWindow?.Disconnect(); }
        private void ApplyOpcUaPropertyLocks()
        {
            if (mSimulatorSettingsPropertyGrid?.SelectedObject is not CommunicationSimulatorSettings config) return;
            // OpcUa_ fields become read-only when the current OPC UA settings are locked or either
            // window is connected.
            bool locked = config.CurrentOpcUaSettings.Locked || OpcUaActive;
            foreach (System.ComponentModel.PropertyDescriptor descriptor in System.ComponentModel.TypeDescriptor.GetProperties(config))
                if (descriptor.Name.StartsWith("OpcUa_", StringComparison.Ordinal)) config.m_dctd.GetProperty(descriptor.Name)?.SetIsReadOnly(locked);
        }
    }
}
