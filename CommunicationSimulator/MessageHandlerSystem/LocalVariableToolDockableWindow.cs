using Common;
using WeifenLuo.WinFormsUI.Docking;

namespace MessageHandlerSystem;

/// <summary>
/// Dock window listing the simulator's variables (name and current value) as they change.
/// </summary>
public class LocalVariableToolDockableWindow : DockContent
{
    private readonly DataGridView mGrid = new DataGridView
    {
        Dock = DockStyle.Fill,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        RowHeadersVisible = false,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        ReadOnly = true
    };

    public SyncList<AutoResponseStaticVariable> LocalVariables
    {
        get { return (SyncList<AutoResponseStaticVariable>)mGrid.DataSource; }
        set { mGrid.DataSource = value; }
    }

    public LocalVariableToolDockableWindow()
    {
        Text = "Variables";
        HideOnClose = true;
        Controls.Add(mGrid);
    }
}
