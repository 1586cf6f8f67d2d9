/*
 * A dialog that asks an update service about newer releases, shows the answer and opens the
 * offered links in the browser. A check click creates a cancellation source in pending, locks the
 * buttons and awaits UpdateCheck.ReadAsync with the installed assembly version. It then fills
 * status, details and the link buttons from the result, or turns each kind of exception into a
 * status message. Its finally block always releases pending and re-enables checking. The notes and
 * ZIP buttons act on the stored result, and the Cancel button and Dispose act on pending.
 */
using System.Diagnostics;
using System.Reflection;

namespace CommunicationSimulator;

internal sealed class UpdateCheckWindow : Form
{
    private readonly Label status;
    private readonly TextBox details;
    private readonly Button check, cancel, notes, zip, page;
    private readonly ToolTip tips = new();
    /// <summary>
    /// Non-null only while a check is running. The cancel button and Dispose use it to stop that
    /// check.
    /// </summary>
    private CancellationTokenSource? pending;
    /// <summary>
    /// Cleared when a check starts and set only when one succeeds, so after a failure the notes and
    /// ZIP handlers find null and do nothing.
    /// </summary>
    private UpdateCheckResult? result;

    internal UpdateCheckWindow()
    {
        Text = "Check for updates";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(660, 440);
        MinimumSize = new Size(520, 400);
        AutoScaleMode = AutoScaleMode.Dpi;
        // Rows hold the version, status, details and buttons. The two percentage rows share
        // whatever height the fixed 100-pixel row and the autosized button row leave.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 4 };
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 35f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 60f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        root.Controls.Add(new Label { Text = $"Installed version: {Assembly.GetExecutingAssembly().GetName().Version}", Dock = DockStyle.Fill }, 0, 0);
        status = new Label { Text = "Choose Check for updates to contact updates.example. No simulator data or credentials are sent.", AutoSize = false, Dock = DockStyle.Fill };
        root.Controls.Add(status, 0, 1);
        details = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical,
            Text = "Updates use a portable ZIP. Extract into a new writable folder and keep your previous folder as a backup. Preserve your simulator files, scripts, settings and recordings.\r\n\r\nThis checker opens links in your browser. It does not install or replace application files.\r\n\r\nThe public update service may not be available until website deployment is complete." };
        root.Controls.Add(details, 0, 2);
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Padding = new Padding(0, 12, 0, 0) };
        check = new Button { Text = "Check for updates", AutoSize = true };
        // Cancel, notes and ZIP start disabled because nothing can be cancelled or opened before a
        // check has run.
        cancel = new Button { Text = "Cancel check", AutoSize = true, Enabled = false };
        notes = new Button { Text = "Release notes", AutoSize = true, Enabled = false };
        zip = new Button { Text = "Open ZIP download", AutoSize = true, Enabled = false };
        page = new Button { Text = "Download page", AutoSize = true };
        buttons.Controls.AddRange(new Control[] { check, cancel, notes, zip, page });
        root.Controls.Add(buttons, 0, 3);
        Controls.Add(root);
        tips.SetToolTip(check, "Check the permanent update address for a newer Windows x64 ZIP");
        tips.SetToolTip(cancel, "Cancel the current update check");
        tips.SetToolTip(notes, "Open the checked release notes in your browser");
        tips.SetToolTip(zip, "Open the checked ZIP download in your browser; extract into a new folder");
        tips.SetToolTip(page, "Open the permanent download page for a manual upgrade");

        check.Click += async (_, _) =>
        {
            pending = new CancellationTokenSource();
            // Disabling the check button keeps a second click from replacing pending while the
            // first check is still awaiting.
            check.Enabled = false; cancel.Enabled = true; notes.Enabled = zip.Enabled = false; result = null;
            status.Text = "Checking for updates…";
            try
            {
                using (var client = UpdateCheck.CreateClient())
                    result = await UpdateCheck.ReadAsync(client, UpdateCheck.Endpoint, Assembly.GetExecutingAssembly().GetName().Version, pending.Token);
                // The await can finish after the window has closed. Returning here avoids writing
                // to disposed controls, and the finally block still runs.
                if (IsDisposed) return;
                status.Text = result.Message;
                notes.Enabled = result.NotesUrl != null;
                zip.Enabled = result.IsNewer;
                // Details are replaced only when a version was offered. Otherwise the installation
                // advice already in the box stays.
                if (result.Version != null)
                    details.Text = $"Offered version: {result.Version}\r\nZIP size: {result.SizeBytes} bytes\r\nSHA-256: {result.Sha256}\r\n\r\nZIP link: {result.DownloadUrl}\r\nRelease notes: {result.NotesUrl}\r\n\r\nExtract the ZIP into a new writable folder. Preserve your user files and keep the old folder as a backup. The checksum describes the package; this checker does not download or authenticate it.";
            }
            catch (OperationCanceledException)
            {
                // If our own token was not cancelled, the cancellation came from elsewhere inside
                // the read and is reported as a timeout.
                if (!IsDisposed) status.Text = pending.IsCancellationRequested ? "Update check cancelled." : "The update check timed out. Try again later or open the download page.";
            }
            catch (Exception)
            {
                if (!IsDisposed) status.Text = "The update service is unavailable or returned invalid metadata. Try again later or open the download page. Your application can continue normally.";
            }
            finally
            {
                // Setting pending to null makes later cancel clicks no-ops until the next check.
                pending.Dispose(); pending = null;
                if (!IsDisposed) { check.Enabled = true; cancel.Enabled = false; }
            }
        };
        cancel.Click += (_, _) => pending?.Cancel();
        notes.Click += (_, _) => Open(result?.NotesUrl);
        // IsNewer is tested again, so the ZIP link opens only for a newer release even if the
        // button state and result disagree.
        zip.Click += (_, _) => { if (result?.IsNewer == true) Open(result.DownloadUrl); };
        page.Click += (_, _) => Open(UpdateCheck.DownloadPage);
    }

    private void Open(Uri? uri)
    {
        // UseShellExecute hands the address to the system's default handler. Any failure shows a
        // message box, so the click handler never throws.
        try { if (uri != null) Process.Start(new ProcessStartInfo(UpdateCheck.HttpsUrl(uri.AbsoluteUri).AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception) { MessageBox.Show(this, "The browser could not be opened. Try the download page in your browser.", "Check for updates", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    }
    protected override void Dispose(bool disposing)
    {
        // Cancelling here lets a check still in flight end through its cancellation path, which
        // then skips the UI because IsDisposed is true. The tooltip component is disposed here
        // because it is not in Controls.
        if (disposing) { pending?.Cancel(); tips.Dispose(); }
        base.Dispose(disposing);
    }
}
