using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace NetStatHelperSystem
{
    /// <summary>Lists this machine's TCP connections and TCP/UDP listeners, like netstat.</summary>
    public class NetStatDockableWindow : DockContent
    {
        private readonly DataGridView mGrid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };

        public NetStatDockableWindow()
        {
            Text = "Network Statistics";
            HideOnClose = true;
            ClientSize = new Size(600, 400);
            mGrid.Columns.Add("Protocol", "Protocol");
            mGrid.Columns.Add("Local", "Local Address");
            mGrid.Columns.Add("Remote", "Remote Address");
            mGrid.Columns.Add("State", "State");
            var tools = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
            tools.Items.Add("Refresh", null, (sender, e) => RefreshConnections());
            Controls.Add(mGrid);
            Controls.Add(tools);
            RefreshConnections();
        }

        /// <summary>Reads the current connections and listeners again.</summary>
        public void RefreshConnections()
        {
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            mGrid.Rows.Clear();
            TcpConnectionInformation[] connections = properties.GetActiveTcpConnections();
            foreach (TcpConnectionInformation c in connections.OrderBy(c => c.LocalEndPoint.Port))
                mGrid.Rows.Add("TCP", c.LocalEndPoint.ToString(), c.RemoteEndPoint.ToString(), c.State.ToString());
            // Mono lists listeners among the connections (and connection ends among the listeners): there add the rest only.
            bool listenersListed = connections.Any(c => c.State == TcpState.Listen);
            foreach (var l in properties.GetActiveTcpListeners().Where(l => !listenersListed || !connections.Any(c => c.LocalEndPoint.Equals(l))).OrderBy(l => l.Port))
                mGrid.Rows.Add("TCP", l.ToString(), "", "Listen");
            foreach (var l in properties.GetActiveUdpListeners().OrderBy(l => l.Port))
                mGrid.Rows.Add("UDP", l.ToString(), "", "");
        }
    }
}
