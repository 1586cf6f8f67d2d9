using System.ComponentModel;
using Common;
using WeifenLuo.WinFormsUI.Docking;

namespace MessageHandlerSystem;

/// <summary>
/// Dock window that edits a working copy of the auto-response lines; Apply hands a copy to MessageHandler
/// (ChangesApplied), Discard returns to the applied lines. Double-click a pattern or response cell for a long-text editor.
/// </summary>
public class AutoResponseEditor : DockContent
{
    #region Fields
    private readonly DataGridView mGrid;
    private readonly ToolStripLabel mStatus = new ToolStripLabel();
    private AutoResponseLines mApplied = new AutoResponseLines();
    private AutoResponseLines mDraft = new AutoResponseLines();
    private bool mHasUnappliedChanges;
    #endregion

    public event AutoResponseLinesUpdatedEventArgs ChangesApplied;

    public BindingList<AutoResponseStaticVariable> IntiVariables { get; set; }

    /// <summary>The lines being edited; setting one loads a working copy of it.</summary>
    public AutoResponseLines AutoResponseLines
    {
        get { return mDraft; }
        set
        {
            mApplied = value ?? new AutoResponseLines();
            LoadDraft(mApplied);
        }
    }

    public bool HasUnappliedChanges
    {
        get { return mHasUnappliedChanges; }
        private set
        {
            mHasUnappliedChanges = value;
            mStatus.Text = value ? "Changes not applied" : "";
        }
    }

    public AutoResponseEditor(BracketDataType bracketDataType)
    {
        Text = "Auto Responses";
        HideOnClose = true;
        mGrid = EditorGrid.Create(typeof(AutoResponseLine), () => HasUnappliedChanges = true,
            "Mode", "ReceivedMessagePattern", "ResponseMessage", "RegexVariableNames", "StaticVariables", "ResponseDelayMs");
        mGrid.CellDoubleClick += EditLongText;
        var tools = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
        tools.Items.Add("Apply", null, (_, _) => Apply()).ToolTipText = "Make these lines the active auto responses";
        tools.Items.Add("Discard", null, (_, _) => LoadDraft(mApplied)).ToolTipText = "Return to the applied lines";
        tools.Items.Add(mStatus);
        Controls.Add(mGrid);
        Controls.Add(tools);
    }

    private void LoadDraft(AutoResponseLines lines)
    {
        mDraft = new AutoResponseLines(lines);
        mGrid.DataSource = mDraft;
        HasUnappliedChanges = false;
    }

    private void Apply()
    {
        mGrid.EndEdit();
        mApplied = new AutoResponseLines(mDraft);
        HasUnappliedChanges = false;
        ChangesApplied?.Invoke(this, new AutoResponseLines(mApplied));
    }

    private void EditLongText(object sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= mDraft.Count || e.ColumnIndex < 0) return;
        string property = mGrid.Columns[e.ColumnIndex].DataPropertyName;
        if (property != "ReceivedMessagePattern" && property != "ResponseMessage") return;
        mGrid.EndEdit();
        using var dialog = new AutoResponseTextDialog(mGrid.Columns[e.ColumnIndex].HeaderText, Convert.ToString(mGrid[e.ColumnIndex, e.RowIndex].Value));
        if (dialog.ShowDialog(this) == DialogResult.OK)
            mGrid[e.ColumnIndex, e.RowIndex].Value = dialog.Value;
    }
}
