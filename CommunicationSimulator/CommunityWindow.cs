/*
 * Shows a dockable list of community simulators read from a repository catalog, filtered by a
 * search box, and saves a chosen revision to disk. Refresh and download both go through Run, which
 * allows one operation at a time, keeps its cancellation source in operation for the Cancel
 * button, and disables controls while busy. FillList shows one row per key with that key's highest
 * version. Selecting a row fills the revisions dropdown with all of that key's versions, newest
 * first, and the chosen revision decides whether Download is enabled.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Common;
using WeifenLuo.WinFormsUI.Docking;

namespace CommunicationSimulator;

internal sealed class CommunityWindow : DockContent
{
    private readonly CommunityRepository repository;
    private readonly ToolStrip tools = new() { GripStyle = ToolStripGripStyle.Hidden };
    private readonly ToolStripButton refresh = new("Refresh") { ToolTipText = "Refresh the community simulator list from GitHub." };
    private readonly ToolStripButton download = new("Download") { ToolTipText = "Save the selected revision without opening or running it." };
    private readonly ToolStripButton upload = new("Upload") { ToolTipText = "Share a saved simulator file with a required posting comment." };
    private readonly ToolStripButton cancel = new("Cancel") { ToolTipText = "Cancel the current community download or refresh." };
    private readonly ToolStripButton website = new("Repository") { ToolTipText = "Open the public community repository in your browser." };
    private readonly ToolStripTextBox search = new() { AutoSize = false, Width = 200, ToolTipText = "Filter community simulators by name, contributor or latest comment." };
    private readonly ListView list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    private readonly ToolStripButton history = new("Show previous versions") { CheckOnClick = true, ToolTipText = "Toggle previous versions and reveal the revision dropdown." };
    private readonly ToolStripComboBox revisions = new() { AutoSize = false, Width = 340, DropDownStyle = ComboBoxStyle.DropDownList, Visible = false, ToolTipText = "Choose the latest or a previous revision to download." };
    private readonly ToolTip tips = new();
    /// <summary>
    /// Null until the first refresh succeeds, then replaced as a whole by each later refresh.
    /// </summary>
    private CommunityRepository.Catalog? catalog;
    /// <summary>
    /// Non-null only while Run is executing an action, so it serves as the busy flag for Run,
    /// UpdateDownload, the Cancel button and the first-show refresh.
    /// </summary>
    private CancellationTokenSource? operation;

    /// <summary>
    /// Receives status text; when it is null, messages are dropped.
    /// </summary>
    [System.ComponentModel.Browsable(false), System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)] internal Action<string>? ReportActivity { get; set; }

    internal CommunityWindow(CommunityRepository? source = null)
    {
        PikaIcons.Watch(this);
        // The window disposes this repository in its Disposed handler, including one passed in by
        // the caller.
        repository = source ?? new CommunityRepository(null);
        Text = TabText = "Community Simulators";
        HideOnClose = true;
        MinimumSize = new Size(560, 360);
        tools.AccessibleName = "Community simulator actions";
        foreach (var b in new[] { refresh, download, upload, cancel, website, history })
        {
            // Any button not matched earlier in the chain gets the history icon; the button text
            // is kept as its accessible name because only the image is displayed.
            b.Image = (Image)DrawToolbarIcon(b == refresh ? "refresh" : b == download ? "download" : b == upload ? "upload" : b == cancel ? "cancel" : b == website ? "website" : "history"); b.DisplayStyle = ToolStripItemDisplayStyle.Image; b.AccessibleName = b.Text;
        }
        tools.Items.AddRange(new ToolStripItem[] { refresh, download, upload, cancel, website, new ToolStripSeparator(), history, revisions, new ToolStripSeparator(), new ToolStripLabel("Search"), search });
        list.Columns.Add("Simulator", 200); list.Columns.Add("Contributor", 130); list.Columns.Add("Latest revision", 110); list.Columns.Add("Published", 150); list.Columns.Add("Posting comment", 350);
        list.ShowItemToolTips = true;
        // Adding the fill-docked list before the toolstrip lets the toolstrip take its edge and
        // the list fill the rest.
        Controls.Add(list); Controls.Add(tools);
        tips.SetToolTip(list, "Select a shared simulator to view its latest revision and posting comment.");

        refresh.Click += async (_, _) => await RefreshCatalog();
        download.Click += async (_, _) => await Download();
        cancel.Click += (_, _) => operation?.Cancel();
        website.Click += (_, _) => OpenUrl("https://github.com/example-owner/CommunicationSimulator-Community");
        upload.Click += (_, _) => { using var window = new CommunityUploadWindow(); window.ShowDialog(this); };
        search.TextChanged += (_, _) => FillList();
        list.SelectedIndexChanged += (_, _) => SelectEntry();
        // Unchecking resets the dropdown to index 0, the newest revision, so hiding history
        // returns the download to the latest version.
        history.CheckedChanged += (_, _) => { revisions.Visible = history.Checked; if (!history.Checked && revisions.Items.Count > 0) revisions.SelectedIndex = 0; };
        revisions.SelectedIndexChanged += (_, _) => UpdateDownload();
        // Loads only on a show with no catalog and nothing running; a failed load leaves catalog
        // null, so the next show tries again.
        VisibleChanged += async (_, _) => { if (Visible && catalog is null && operation is null) await RefreshCatalog(); };
        // Cancelling here lets Run finish without touching the UI, since it checks IsDisposed.
        Disposed += (_, _) => { operation?.Cancel(); repository.Dispose(); tips.Dispose(); foreach (var b in new[] { refresh, download, upload, cancel, website, history }) b.Image?.Dispose(); };
        // Starts idle; Download stays disabled because the revisions dropdown is still empty.
        SetBusy(false);
    }

    /// <summary>
    /// UseShellExecute hands the URL to the system's default handler; any failure is shown as a
    /// message.
    /// </summary>
    private static void OpenUrl(string url) { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception ex) { MessageBox.Show("Could not open the browser: " + ex.Message, "Community Simulators"); } }

    private void SetBusy(bool busy)
    {
        refresh.Enabled = upload.Enabled = search.Enabled = list.Enabled = history.Enabled = revisions.Enabled = !busy;
        // Download additionally needs a chosen revision.
        cancel.Enabled = busy; download.Enabled = !busy && revisions.SelectedItem is not null;
    }

    private async Task Run(Func<CancellationToken, Task> action)
    {
        // A second request while one is running is ignored; for example, clicking Refresh during a
        // download does nothing.
        if (operation is not null) return;
        using var cancellation = new CancellationTokenSource();
        operation = cancellation; SetBusy(true);
        // A cancellation is only reported, while other errors are reported and shown; both are
        // skipped once the window is disposed.
        try { await action(cancellation.Token); }
        catch (OperationCanceledException) { if (!IsDisposed) ReportActivity?.Invoke("Operation cancelled. No file was opened."); }
        catch (Exception ex) { if (!IsDisposed) { ReportActivity?.Invoke("Community operation failed: " + ex.Message); MessageBox.Show(this, ex.Message, "Community Simulators", MessageBoxButtons.OK, MessageBoxIcon.Error); } }
        finally { operation = null; if (!IsDisposed) SetBusy(false); }
    }

    private async Task RefreshCatalog() => await Run(async token =>
    {
        ReportActivity?.Invoke("Loading community simulators from GitHub…");
        var nextCatalog = await repository.ReadCatalog(token);
        // The window can be disposed while the read is awaited.
        if (IsDisposed) return;
        catalog = nextCatalog; FillList();
    });

    private void FillList()
    {
        // The key, not the revision, is remembered, so the same simulator stays selected after a
        // refresh brings a newer version.
        var selectedKey = list.SelectedItems.Count > 0 ? (list.SelectedItems[0].Tag as CommunityRepository.Revision)?.Key : null;
        list.BeginUpdate(); list.Items.Clear();
        // Example: key A with versions 1 and 2 and key B with version 1 give two rows, A r2 and B
        // r1, sorted by name and then by contributor.
        if (catalog is not null) foreach (var entry in catalog.Versions.GroupBy(x => x.Key).Select(x => x.OrderByDescending(v => v.Version).First()).OrderBy(x => x.Name).ThenBy(x => x.Author))
        {
            // An empty search matches every row because IndexOf with an empty string returns 0.
            if ((entry.Name + " " + entry.Author + " " + entry.Comment).IndexOf(search.Text.Trim(), StringComparison.OrdinalIgnoreCase) < 0) continue;
            // Line breaks are flattened so the comment fits one cell; the tooltip keeps the full
            // comment and the hash.
            var item = new ListViewItem(new[] { entry.Name, entry.Author, entry.Version.ToString(), entry.Created.ToLocalTime().ToString("g"), entry.Comment.Replace('\n', ' ').Replace('\r', ' ') }) { Tag = entry, ToolTipText = entry.Key + " — revision " + entry.Version + Environment.NewLine + entry.Comment + Environment.NewLine + "SHA-256: " + entry.Sha256 };
            list.Items.Add(item);
            if (entry.Key == selectedKey) item.Selected = true;
        }
        // Rebuilds the revisions dropdown for the reselected row, or clears it when nothing
        // matched.
        list.EndUpdate(); SelectEntry();
        ReportActivity?.Invoke(list.Items.Count + " simulator(s). Latest revisions shown; previous versions are available on selection. Downloads are saved only.");
    }

    private void SelectEntry()
    {
        revisions.Items.Clear();
        if (list.SelectedItems.Count > 0 && catalog is not null)
        {
            // Every Tag is set to a Revision by FillList.
            var selected = (CommunityRepository.Revision)list.SelectedItems[0].Tag!;
            foreach (var entry in catalog.Versions.Where(x => x.Key == selected.Key).OrderByDescending(x => x.Version)) revisions.Items.Add(entry);
            // Index 0 is the newest revision because of the descending order.
            revisions.SelectedIndex = 0;
        }
        UpdateDownload();
    }
    private void UpdateDownload() => download.Enabled = operation is null && revisions.SelectedItem is CommunityRepository.Revision;

    private async Task Download()
    {
        // Does nothing when no revision is chosen or no catalog is loaded.
        if (revisions.SelectedItem is not CommunityRepository.Revision revision || catalog is null) return;
        using var save = new SaveFileDialog { Filter = "Simulator files|*.simulator", FileName = revision.Name + "-r" + revision.Version + ".simulator", OverwritePrompt = true };
        if (save.ShowDialog(this) != DialogResult.OK) return;
        // The catalog as it stands now is passed to the download.
        var snapshot = catalog;
        await Run(async token =>
        {
            ReportActivity?.Invoke("Downloading and verifying revision " + revision.Version + "…");
            var data = await repository.Download(snapshot, revision, token);
            token.ThrowIfCancellationRequested();
            // Data goes to a uniquely named temporary file beside the target and is then moved
            // over it, so an existing file is replaced only after a complete write. A cancel or a
            // failed write leaves the target unchanged, and finally removes the leftover temporary
            // file.
            var temporary = save.FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { await File.WriteAllBytesAsync(temporary, data, token); token.ThrowIfCancellationRequested(); File.Move(temporary, save.FileName, true); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            // The file is only saved, never opened.
            if (!IsDisposed) ReportActivity?.Invoke("Saved revision " + revision.Version + ". Inspect its scripts before opening it. " + save.FileName);
        });
    }

    /// <summary>
    /// Toolbar icons are 16 pixels; their bitmaps are disposed with the window.
    /// </summary>
    private static Bitmap DrawToolbarIcon(string action) => PikaIcons.Create(action, 16);

}
