using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace CommunicationSimulator
{
    /// <summary>Tells the user that packet capture needs a capture runtime (Npcap on Windows, libpcap on Linux).</summary>
    public class CaptureDriverPrompt : Form
    {
        private const string DownloadUrl = "https://npcap.com/#download";

        public CaptureDriverPrompt()
        {
            Text = "Packet Capture Runtime Missing";
            ClientSize = new Size(460, 150);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            var text = new Label
            {
                Dock = DockStyle.Top, Height = 70, Padding = new Padding(8),
                Text = "Sniffer modes need a packet capture runtime. On Windows install Npcap separately, " +
                       "on Linux install libpcap (libpcap0.8), then restart the simulator."
            };
            var link = new LinkLabel { Dock = DockStyle.Top, Height = 24, Padding = new Padding(8, 0, 0, 0), Text = DownloadUrl };
            link.LinkClicked += (sender, e) => Process.Start(new ProcessStartInfo(DownloadUrl) { UseShellExecute = true });
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            ok.Location = new Point(ClientSize.Width - ok.Width - 10, ClientSize.Height - ok.Height - 10);
            AcceptButton = ok; CancelButton = ok;
            Controls.Add(ok);
            Controls.Add(link);
            Controls.Add(text);
        }
    }
}
