// Stand-in for DockPanelSuite's DockPane: one tabbed area of a DockPanel (the document centre or one side).
using System.Windows.Forms;

namespace WeifenLuo.WinFormsUI.Docking
{
    public class DockPane : TabControl
    {
        internal DockPane(DockPanel dockPanel, DockState dockState)
        {
            DockPanel = dockPanel;
            DockState = dockState;
            ShowToolTips = true;
        }

        internal DockPanel DockPanel { get; }
        internal DockState DockState { get; }

        internal DockContent ActiveContent => SelectedTab?.Controls.OfType<DockContent>().FirstOrDefault();

        /// <summary>Removes a tab. Mono shows a new selected page only when the selected index changes, so this goes through no selection.</summary>
        internal void RemovePage(TabPage page)
        {
            int index = SelectedIndex;
            var keep = SelectedTab == page ? null : SelectedTab;
            SelectedIndex = -1;
            TabPages.Remove(page);
            if (TabCount > 0) SelectedTab = keep ?? TabPages[Math.Min(index, TabCount - 1)];
        }

        /// <summary>A middle click on a tab closes its content (hides it when HideOnClose).</summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Middle) return;
            for (int i = 0; i < TabCount; i++)
            {
                if (GetTabRect(i).Contains(e.Location) && TabPages[i].Controls.OfType<DockContent>().FirstOrDefault() is DockContent content)
                {
                    if (content.HideOnClose) content.Hide(); else content.Close();
                    return;
                }
            }
        }
    }
}
