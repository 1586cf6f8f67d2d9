/*
 * Lets a user pick a saved .simulator file, builds its public copy on a worker thread through
 * CommunityRepository.Prepare, and shows that copy as UTF-8 text for review. When submitting, the
 * name, comment and copy go to CommunityRepository.BrowserSubmission; the returned body is put on
 * the clipboard and the returned URL is opened in the browser. The prepared bytes and the
 * cancellation source are shared between the handlers. While preparation runs, the inputs are
 * disabled, and Cancel or closing the window cancels the work instead of closing. Submit is
 * enabled only when a copy exists, consent is checked, the name validates and the comment is not
 * blank.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CommunicationSimulator;

internal sealed class CommunityUploadWindow : Form
{
    private readonly TextBox filename = new() { Dock = DockStyle.Fill, ReadOnly = true }, name = new() { Dock = DockStyle.Fill, MaxLength = 64, PlaceholderText = "Lowercase letters, numbers or hyphens" }, comment = new() { Dock = DockStyle.Fill, Multiline = true, MaxLength = 2000, ScrollBars = ScrollBars.Vertical }, preview = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };
    private readonly Button choose = new() { Text = "Choose file…", AutoSize = true }, post = new() { Text = "Submit via browser", AutoSize = true }, cancel = new() { Text = "Cancel", AutoSize = true };
    private const string BrowserSteps = "On GitHub: sign in, paste (Ctrl+V) into Description, then click Create.\r\nWait for Published, then Refresh in the app.";
    private readonly CheckBox consent = new() { Text = "I reviewed this file and can share it publicly.", AutoSize = true };
    private readonly Label status = new() { Dock = DockStyle.Fill, AutoSize = false, Text = BrowserSteps };
    private readonly ToolTip tips = new();
    /// <summary>
    /// Holds the output of Prepare for the current file. It is cleared when another file is chosen
    /// and when the form is disposed, and Post hands it to BrowserSubmission.
    /// </summary>
    private byte[]? prepared;
    /// <summary>
    /// Non-null only while Choose runs. UpdatePost, the Cancel button and FormClosing test it to
    /// know whether a preparation is in progress.
    /// </summary>
    private CancellationTokenSource? operation;

    /// <summary>
    /// Assignable fields, so code in the assembly can replace the clipboard and browser steps Post
    /// uses.
    /// </summary>
    internal Action<string> CopySubmission = body => Clipboard.SetText(body);

    internal Action<string> OpenBrowser = url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    internal CommunityUploadWindow()
    {
        Text = "Share a Community Simulator";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(780, 600);
        MinimumSize = new Size(640, 500);
        TableLayoutPanel root = new() { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 2, RowCount = 8 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 105));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Rows are file, name, comment and preview label at fixed heights; the percent row added
        // next is the preview, so it takes all extra height when the window grows.
        foreach (int height in new[] { 32, 32, 76, 22 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        foreach (int height in new[] { 30, 48, 40 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        root.Controls.Add(choose, 0, 0); root.Controls.Add(filename, 1, 0);
        root.Controls.Add(new Label { Text = "Name", AutoSize = true }, 0, 1); root.Controls.Add(name, 1, 1);
        root.Controls.Add(new Label { Text = "Comment", AutoSize = true }, 0, 2); root.Controls.Add(comment, 1, 2);
        Label previewLabel = new() { Text = "Public file preview", AutoSize = true };
        root.Controls.Add(previewLabel, 0, 3); root.SetColumnSpan(previewLabel, 2);
        root.Controls.Add(preview, 0, 4); root.SetColumnSpan(preview, 2);
        root.Controls.Add(consent, 0, 5); root.SetColumnSpan(consent, 2);
        root.Controls.Add(status, 0, 6); root.SetColumnSpan(status, 2);
        FlowLayoutPanel actions = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        // With right-to-left flow, cancel, added first, sits at the far right and post sits to its
        // left.
        actions.Controls.AddRange([cancel, post]);
        root.Controls.Add(actions, 0, 7); root.SetColumnSpan(actions, 2);
        Controls.Add(root);
        tips.SetToolTip(choose, "Choose a saved .simulator file and prepare its public copy.");
        tips.SetToolTip(filename, "The original saved simulator file remains unchanged.");
        tips.SetToolTip(name, "Use the same name to publish a new revision under your GitHub account.");
        tips.SetToolTip(comment, "Explain the device, setup requirements and changes in this revision; a comment is required.");
        tips.SetToolTip(preview, "Review the public copy for secrets in scripts and settings. Saved AI conversations and preferences are removed; the original file is unchanged.");
        tips.SetToolTip(consent, "Confirm you reviewed the public copy and have permission to share it.");
        tips.SetToolTip(post, "Copy the prepared submission and open GitHub; paste into the description and submit in your browser.");
        tips.SetToolTip(cancel, "Close this upload dialog or cancel file preparation; posted submissions stay public.");
        choose.Click += async (_, _) => await Choose();
        post.Click += (_, _) => Post();
        // During preparation this only signals the token; the dialog stays open, and Choose's
        // finally clears operation so a second click closes it.
        cancel.Click += (_, _) => { if (operation is not null) operation.Cancel(); else Close(); };
        consent.CheckedChanged += (_, _) => UpdatePost(); name.TextChanged += (_, _) => UpdatePost(); comment.TextChanged += (_, _) => UpdatePost();
        // Closing is refused while a preparation exists; the user must close again after the
        // cancellation completes.
        FormClosing += (_, e) => { if (operation is not null) { operation.Cancel(); e.Cancel = true; } };
        Disposed += (_, _) => { operation?.Cancel(); prepared = null; tips.Dispose(); };
        UpdatePost();
    }

    /// <summary>
    /// For example, with a prepared file and consent checked, a whitespace-only comment still
    /// leaves Submit disabled.
    /// </summary>
    private void UpdatePost() => post.Enabled = operation is null && prepared is not null && consent.Checked && CommunityRepository.ValidName(name.Text) && !string.IsNullOrWhiteSpace(comment.Text);

    private void Busy(bool busy)
    {
        // Submit is not toggled here, because UpdatePost already disables it whenever operation is
        // set.
        consent.Enabled = comment.Enabled = name.Enabled = choose.Enabled = !busy;
        UpdatePost();
    }

    private async Task Choose()
    {
        using OpenFileDialog file = new() { Filter = "Simulator files|*.simulator", CheckFileExists = true };
        if (file.ShowDialog(this) != DialogResult.OK) return;
        // Resetting before preparing means a failed or cancelled run leaves no copy or consent
        // carried over from the previous file.
        consent.Checked = false; prepared = null; preview.Clear(); filename.Clear();
        using CancellationTokenSource cancellation = new(); operation = cancellation; Busy(true);
        try
        {
            string path = file.FileName;
            byte[] prepared = await Task.Run(() =>
            {
                using FileStream stream = File.OpenRead(path);
                // Files over 1048576 bytes (1 MiB) are rejected before reading; the catch below
                // shows this message to the user.
                if (stream.Length > 1048576L)
                    throw new InvalidDataException("Sharing supports saved files up to 1 MiB. Remove saved chat/captures from a separate copy first.");
                // The size check above keeps the length within int range for the checked cast.
                byte[] original = new byte[checked((int)stream.Length)]; stream.ReadExactly(original);
                cancellation.Token.ThrowIfCancellationRequested();
                return CommunityRepository.Prepare(original);
            }, cancellation.Token);
            // Checked again after the await, so a cancel that arrives after the worker finished
            // still discards the result.
            cancellation.Token.ThrowIfCancellationRequested();
            this.prepared = prepared;
            filename.Text = path;
            preview.Text = Encoding.UTF8.GetString(prepared);
            // Fills the name only when it is blank. For example, "My Device_v2.simulator" becomes
            // "my device_v2", then "my-device-v2"; leading and trailing hyphens are trimmed.
            if (string.IsNullOrWhiteSpace(name.Text)) name.Text = System.Text.RegularExpressions.Regex.Replace(Path.GetFileNameWithoutExtension(path).ToLowerInvariant(), "[^a-z0-9-]", "-").Trim('-');
            status.Text = BrowserSteps;
        }
        catch (OperationCanceledException) { status.Text = BrowserSteps; }
        catch (Exception error) { MessageBox.Show(this, error.Message, "Could not prepare file", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { operation = null; Busy(false); }
    }

    private void Post()
    {
        // Checking the same state UpdatePost computed ensures prepared is non-null past this
        // point.
        if (!post.Enabled) return;
        try
        {
            (string url, string body) = CommunityRepository.BrowserSubmission(name.Text, comment.Text, prepared);
            // The body is copied before the browser opens so it is on the clipboard when the page
            // loads; the error message below relies on that order if opening fails.
            CopySubmission(body);
            status.Text = "Copied; not submitted yet. Paste (Ctrl+V) into GitHub's Description, then click Create.\r\nWait for Published, then Refresh in the app.";
            OpenBrowser(url);
        }
        catch (Exception error) { MessageBox.Show(this, error.Message + "\r\nNothing was submitted. You can paste the prepared clipboard into a new issue's description on the community repository.", "Could not open browser", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
