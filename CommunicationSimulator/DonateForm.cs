/*
 * A fixed-size modal support dialog. It copies an embedded PNG into a 256×256 bitmap with
 * nearest-neighbour scaling and lays it out in a five-row table with text, the picture, a donation
 * link and a Close button. The link hands the donation URL to the operating-system shell and shows
 * a message box if that fails. The form owns the scaled bitmap and releases it when disposed.
 */
using CommunicationSimulator.Properties;

namespace CommunicationSimulator;

/// <summary>
/// Optional support dialog.
/// </summary>
internal sealed class DonateForm : Form
{
        /// <summary>
        /// Passed to the shell as-is when the link is clicked.
        /// </summary>
        internal const string DonationUrl = "https://ko-fi.com/example-account/?ref=qr&v=2";
    /// <summary>
    /// Owned by this form and disposed in Dispose after the base class has torn down the PictureBox
    /// that displays it.
    /// </summary>
    private readonly Bitmap qrImage;

    public DonateForm()
    {
        Text = "Support Communication Simulator";
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(440, 500);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White;

    // The resource name must be the namespace-qualified name of the embedded file. Both streams
    // can close at the end of this block because the pixels are drawn into the separate qrImage
    // bitmap.
    using (var source = typeof(DonateForm).Assembly.GetManifestResourceStream("CommunicationSimulator.DonateQRCode.png")!)
    using (var image = Image.FromStream(source))
    {
        // Preserve the original nearest-neighbour edges when enlarging the artwork.
            qrImage = new Bitmap(256, 256);
            using var graphics = Graphics.FromImage(qrImage);
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            // Half-pixel offset lines up source pixel centres so the nearest-neighbour blow-up
            // doesn't shift or clip the outer row of modules.
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            graphics.DrawImage(image, new Rectangle(0, 0, 256, 256));
    }

    var layout = new TableLayoutPanel
    {
        Dock = DockStyle.Fill,
        ColumnCount = 1,
        RowCount = 5,
        Padding = new Padding(24)
    };
    layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    // At default scale the client is 500 high, minus 48 of padding leaves 452; the fixed rows take
    // 76+264+30+32=402, so the text row gets 50.
    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
    // 264 leaves an 8-pixel margin around the 256-pixel code.
    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 264));
    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));

    layout.Controls.Add(new Label
    {
        Text = "Enjoy using Communication Simulator?" + Environment.NewLine +
               "Buy me a coffee!" + Environment.NewLine +
               "Your support helps keep development going. Thank you!",
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter
    }, 0, 0);

    // CenterImage with a size equal to the bitmap shows it unscaled, and Anchor None centres it in
    // its cell.
    layout.Controls.Add(new PictureBox
    {
        Image = qrImage,
        Size = new Size(256, 256),
        Anchor = AnchorStyles.None,
        SizeMode = PictureBoxSizeMode.CenterImage,
        AccessibleName = "Ko-fi donation QR code"
    }, 0, 1);

    var link = new LinkLabel
    {
        Text = "Donate with Ko-fi",
        AutoSize = true,
        Anchor = AnchorStyles.None
    };
    link.LinkClicked += (_, _) =>
    {
        try
        {
            // UseShellExecute must be true for a URL to open in the default browser rather than be
            // run as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(DonationUrl)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                "Unable to open Ko-fi. You can scan the QR code instead." + Environment.NewLine + Environment.NewLine + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    };
    layout.Controls.Add(link, 0, 2);

    layout.Controls.Add(new Label
    {
        Text = "Scan the code or open Ko-fi in your browser." + Environment.NewLine +
               "Donations are optional. Thank you for your support.",
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter
    }, 0, 3);

    var close = new Button
    {
        Text = "Close",
        AutoSize = true,
        Anchor = AnchorStyles.Right,
        DialogResult = DialogResult.Cancel
    };
    layout.Controls.Add(close, 0, 4);
    // Escape now triggers Close, and its Cancel result closes the dialog when shown modally.
    CancelButton = close;

    Controls.Add(layout);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if(disposing)qrImage.Dispose();
    }
}
