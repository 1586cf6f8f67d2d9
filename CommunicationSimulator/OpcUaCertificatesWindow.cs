/*
 * Shows the trusted and rejected peer certificates under one OPC UA profile's store root and lets
 * the user inspect, trust, import, remove or export them. Reload rebuilds the list from the
 * rejected and trusted certs folders. Describe fills the details box for the selected entry. Trust
 * is shared by the trust and import buttons. Each change to the store ends with Reload, so the
 * list matches the folders on disk.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using CommunicationSimulator.OpcUa;
using Common_DataTypes;

namespace CommunicationSimulator
{
    /// <summary>Manages public peer-certificate trust for one OPC UA profile.</summary>
    internal sealed class OpcUaCertificatesWindow : Form
    {
        /// <summary>
        /// List item for one .der file; the list box shows its ToString text, and since the field
        /// named Path hides the type, the file name is taken through System.IO.Path.
        /// </summary>
        sealed class Entry
        {
            public string Path;
            /// <summary>
            /// True for files from the rejected area; the trust button acts only on these entries
            /// and the remove button only on the others.
            /// </summary>
            public bool Rejected;
            public override string ToString() => (Rejected ? "Rejected: " : "Trusted: ") + System.IO.Path.GetFileName(Path);
        }
        /// <summary>
        /// Store root of the profile; the rejected, trusted and own areas each keep their files in
        /// a certs subfolder below it.
        /// </summary>
        readonly string root;
        readonly ListBox list = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
        readonly TextBox details = new TextBox { Dock = DockStyle.Bottom, Height = 155, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        readonly ToolTip tips = new ToolTip();
        public OpcUaCertificatesWindow(OpcUaSettings settings, bool server)
        {
            settings.Validate(server);
            root = UaConfiguration.StoreRoot(settings, server);
            Text = "OPC UA peer certificates — " + (server ? "Server" : "Client"); Size = new System.Drawing.Size(780, 480); StartPosition = FormStartPosition.CenterParent; MinimizeBox = false;
            var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(4) };
            var trust = new Button { Text = "Trust selected rejected certificate", AutoSize = true }; var import = new Button { Text = "Import trusted public certificate", AutoSize = true }; var remove = new Button { Text = "Remove selected trust", AutoSize = true }; var refresh = new Button { Text = "Refresh", AutoSize = true }; var export = new Button { Text = "Export own public certificate", AutoSize = true };
            // Docked controls are laid out in reverse order of adding, so the button panel takes
            // the bottom edge, the details box sits above it and the list fills the rest.
            panel.Controls.AddRange(new Control[] { trust, import, remove, export, refresh }); Controls.Add(list); Controls.Add(details); Controls.Add(panel);
            tips.SetToolTip(list, "Select a rejected or trusted public peer certificate to inspect its subject, issuer, validity and thumbprint.");
            tips.SetToolTip(trust, "Trust only the selected rejected peer after verifying its identity and SHA-256 fingerprint through a separate channel.");
            tips.SetToolTip(import, "Import a peer's public DER certificate into this profile's trusted store. Private keys are never imported here.");
            tips.SetToolTip(remove, "Remove the selected certificate from this profile's trusted peer store.");
            tips.SetToolTip(refresh, "Refresh the trusted and rejected public certificate lists.");
            tips.SetToolTip(export, "Export this profile's public application certificate to exchange with a peer. The private key stays in the local profile store.");
            // Takes the first .der file in own/certs and writes only its RawData, the DER encoding
            // without a private key; with no such file the user is told to connect or listen once
            // first.
            export.Click += (_, __) => { try { var ownDir = Path.Combine(root, "own", "certs"); var ownFile = Directory.Exists(ownDir) ? Directory.GetFiles(ownDir, "*.der").FirstOrDefault() : null; if (ownFile == null) throw new InvalidOperationException("Attempt Connect or Listen once to create this profile's application certificate, then disconnect and export it."); using var certificate = UaConfiguration.LoadCertificate(ownFile); using var save = new SaveFileDialog { Filter = "Public DER certificate (*.der)|*.der", FileName = (server ? "SimulatorServer" : "SimulatorClient") + ".der", OverwritePrompt = true }; if (save.ShowDialog(this) == DialogResult.OK) File.WriteAllBytes(save.FileName, certificate.RawData); } catch (Exception error) { ShowError(error); } };
            list.SelectedIndexChanged += (_, __) => Describe(); refresh.Click += (_, __) => Reload();
            trust.Click += (_, __) => { if (list.SelectedItem is Entry e && e.Rejected) Trust(e.Path); };
            import.Click += (_, __) => { using var open = new OpenFileDialog { Filter = "Public certificate (*.der;*.cer)|*.der;*.cer", CheckFileExists = true }; if (open.ShowDialog(this) == DialogResult.OK) Trust(open.FileName); };
            // The appended separator makes the prefix test exact: with root C:\p, a file in
            // C:\p\trusted\certs-old does not match C:\p\trusted\certs\. Trusted entries alone
            // reach the prompt.
            remove.Click += (_, __) => { if (!(list.SelectedItem is Entry e) || e.Rejected) return; if (MessageBox.Show(this, "Remove this peer's trust?\n" + details.Text, Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return; try { var trusted = Path.GetFullPath(Path.Combine(root, "trusted", "certs")) + Path.DirectorySeparatorChar; if (!Path.GetFullPath(e.Path).StartsWith(trusted, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Certificate is outside the trusted store."); File.Delete(e.Path); Reload(); } catch (Exception error) { ShowError(error); } };
            Reload();
        }
        void Reload()
        {
            list.Items.Clear(); details.Clear();
            // Rejected certificates are added before trusted ones, each group sorted by path; a
            // missing area folder adds nothing.
            foreach (var area in new[] { "rejected", "trusted" }) { var dir = Path.Combine(root, area, "certs"); if (Directory.Exists(dir)) foreach (var file in Directory.GetFiles(dir, "*.der").OrderBy(p => p)) list.Items.Add(new Entry { Path = file, Rejected = area == "rejected" }); }
        }
        void Describe()
        {
            if (!(list.SelectedItem is Entry e)) return;
            // A file that fails to load shows its error text in the details box instead of a
            // dialog.
            try { using var certificate = UaConfiguration.LoadCertificate(e.Path); details.Text = Description(certificate); }
            catch (Exception error) { details.Text = error.Message; }
        }
        /// <summary>
        /// Dates are shown in UTC round-trip format, and the SHA-256 fingerprint is the same value
        /// Trust uses as the trusted file name.
        /// </summary>
        static string Description(X509Certificate2 certificate) => "Subject: " + certificate.Subject + "\r\nIssuer: " + certificate.Issuer + "\r\nValid UTC: " + certificate.NotBefore.ToUniversalTime().ToString("O") + " to " + certificate.NotAfter.ToUniversalTime().ToString("O") + "\r\nSHA-256: " + X509CompatExtensions.GetCertHashString(certificate, System.Security.Cryptography.HashAlgorithmName.SHA256);
        /// <summary>
        /// Loads the certificate, refuses one with a private key or outside its validity window,
        /// asks for confirmation, then stores it in the trusted area.
        /// </summary>
        void Trust(string path)
        {
            try
            {
                using var certificate = UaConfiguration.LoadCertificate(path); if (certificate.HasPrivateKey) throw new ArgumentException("Use a public certificate without a private key.");
                // Both bounds are converted to UTC so the comparison with UtcNow does not depend
                // on the local time zone.
                if (DateTime.UtcNow < certificate.NotBefore.ToUniversalTime() || DateTime.UtcNow > certificate.NotAfter.ToUniversalTime()) throw new ArgumentException("Certificate is outside its validity period.");
                if (MessageBox.Show(this, "Verify the peer identity and SHA-256 fingerprint independently before trusting it.\n\n" + Description(certificate) + "\n\nTrust this peer for this profile?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Naming the file by its fingerprint means trusting the same certificate twice
                // overwrites one file; the file in the rejected area is not touched here.
                var target = Path.Combine(root, "trusted", "certs"); Directory.CreateDirectory(target); File.WriteAllBytes(Path.Combine(target, X509CompatExtensions.GetCertHashString(certificate, System.Security.Cryptography.HashAlgorithmName.SHA256) + ".der"), certificate.RawData); Reload();
            }
            catch (Exception error) { ShowError(error); }
        }
        void ShowError(Exception error) { MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        /// <summary>
        /// The tooltip is not in the Controls collection, so it is disposed here with the form.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { tips.Dispose(); } base.Dispose(disposing); }
    }
}
