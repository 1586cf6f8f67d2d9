using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using CommunicationsHandlerSystem;

namespace CommunicationSimulator
{
    /// <summary>Picks the capture adapter: the one with the configured IP, else the one the user chooses.</summary>
    public class PickNetworkAdapterWindow : Form
    {
        #region Fields
        private readonly ListBox mList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private List<PCAP_Adapter> mAdapters = new List<PCAP_Adapter>();
        #endregion

        /// <summary>The handler whose adapters are listed.</summary>
        public CommunicationsHandler CommunicationsHelper { get; set; }

        /// <summary>The adapter chosen with OK.</summary>
        public PCAP_Adapter SelectedAdapter { get; private set; }

        public PickNetworkAdapterWindow()
        {
            Text = "Pick Network Adapter";
            ClientSize = new Size(520, 260);
            StartPosition = FormStartPosition.CenterParent;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            buttons.Controls.AddRange(new Control[] { cancel, ok });
            AcceptButton = ok; CancelButton = cancel;
            ok.Click += (sender, e) => SelectedAdapter = mList.SelectedIndex >= 0 ? mAdapters[mList.SelectedIndex] : null;
            mList.DoubleClick += (sender, e) => ok.PerformClick();
            Controls.Add(mList);
            Controls.Add(buttons);
        }

        /// <summary>Lists the adapters; returns the one that has <paramref name="ip"/> or is named so (the EtherCAT sniffer's
        /// Network Adapter setting gives the description, else the device name), or null to let the user pick.</summary>
        public PCAP_Adapter Init(string ip)
        {
            mAdapters = CommunicationsHelper.PCAP_GetAdapters();
            mList.Items.Clear();
            foreach (PCAP_Adapter adapter in mAdapters)
                mList.Items.Add((adapter.Description ?? adapter.Device?.Name) + "  [" + adapter.IPsAsString + "]");
            if (mList.Items.Count > 0) mList.SelectedIndex = 0;
            PCAP_Adapter named = mAdapters.FirstOrDefault(a => !string.IsNullOrEmpty(ip) && (ip == a.Description || ip == a.Device?.Name));
            if (named != null) return named;
            if (!IPAddress.TryParse(ip ?? "", out IPAddress address)) return null;
            return mAdapters.FirstOrDefault(a => a.IPs != null && a.IPs.Any(x => address.Equals(x)));
        }
    }
}
