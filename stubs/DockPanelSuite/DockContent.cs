// Stand-in for DockPanelSuite's DockContent and DockContentHandler (WeifenLuo.WinFormsUI.Docking, not served here).
// A Form that, shown in a DockPanel, sits in a tab page of one of the panel's panes; hiding removes the tab but keeps
// the content (and its panel) so it can be shown again; with HideOnClose a user close hides instead of disposing.
using System.Windows.Forms;

namespace WeifenLuo.WinFormsUI.Docking
{
    public class DockContent : Form, IDockContent
    {
        #region Fields
        DockPanel mDockPanel;
        DockPane mPane;
        TabPage mPage;
        DockState mVisibleState = DockState.Unknown;
        bool mIsHidden = true;
        string mTabText, mToolTipText;
        DockContentHandler mDockHandler;
        #endregion

        #region Properties
        public DockContentHandler DockHandler => mDockHandler ??= new DockContentHandler(this);

        /// <summary>The panel this content is attached to; null until shown in one.</summary>
        public DockPanel DockPanel => mDockPanel;

        /// <summary>The pane this content is (or was last) shown in.</summary>
        public DockPane Pane => mPane;

        public bool IsHidden => mIsHidden;

        public bool HideOnClose { get; set; }

        /// <summary>State used by Show(DockPanel) the first time.</summary>
        public DockState ShowHint { get; set; }

        public string TabText { get => mTabText ?? Text; set { mTabText = value; UpdateTab(); } }

        public string ToolTipText { get => mToolTipText; set { mToolTipText = value; UpdateTab(); } }

        /// <summary>Unknown outside a panel, Hidden while hidden, else the area it is shown in. Setting moves or hides it.</summary>
        public DockState DockState
        {
            get => mDockPanel == null ? DockState.Unknown : mIsHidden ? DockState.Hidden : mVisibleState;
            set
            {
                if (value == DockState.Hidden) Hide();
                else if (value != DockState.Unknown && mDockPanel != null) Place(mDockPanel.PaneFor(value), null);
            }
        }

        internal DockState VisibleState => mVisibleState;

        internal string PersistString => GetPersistString();
        #endregion

        public event EventHandler DockStateChanged;

        protected virtual string GetPersistString() => GetType().ToString();

        #region Show, hide, activate
        public void Show(DockPanel dockPanel) =>
            Show(dockPanel, mVisibleState != DockState.Unknown ? mVisibleState : ShowHint != DockState.Unknown && ShowHint != DockState.Hidden ? ShowHint : DockState.Document);

        public void Show(DockPanel dockPanel, DockState dockState)
        {
            Attach(dockPanel);
            DockState = dockState;
        }

        /// <summary>Shows this content as a tab of the pane, before another content of it (or last when null).</summary>
        public void Show(DockPane pane, IDockContent beforeContent)
        {
            Attach(pane.DockPanel);
            Place(pane, beforeContent as DockContent);
        }

        public new void Show()
        {
            if (mDockPanel != null) Show(mDockPanel); else base.Show();
        }

        public new void Hide()
        {
            if (mDockPanel == null) { base.Hide(); return; }
            if (mIsHidden) return;
            (mPage.Parent as DockPane)?.RemovePage(mPage);
            mIsHidden = true;
            base.Hide();
            mDockPanel.UpdatePanes();
            DockStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Shows (if hidden) and selects this content's tab.</summary>
        public new void Activate()
        {
            if (mDockPanel == null) { base.Activate(); return; }
            if (mIsHidden) Show(mDockPanel);
            mPane.SelectedTab = mPage;
            Focus();
        }
        #endregion

        #region Docking
        void Attach(DockPanel dockPanel)
        {
            if (mDockPanel != dockPanel) Detach();
            mDockPanel = dockPanel;
            dockPanel.Attach(this);
        }

        /// <summary>Takes this content out of its panel.</summary>
        internal void Detach()
        {
            if (mDockPanel == null) return;
            Hide();
            mDockPanel.Detach(this);
            mDockPanel = null;
            mPane = null;
            mVisibleState = DockState.Unknown;
        }

        internal void RestoreHidden(DockPanel dockPanel, DockState state)
        {
            Attach(dockPanel);
            Hide();
            mVisibleState = state;
        }

        void Place(DockPane pane, DockContent before)
        {
            var oldState = DockState;
            if (mPage?.Parent != pane)
            {
                // A fresh tab page each time: Mono does not redraw a tab page moved to another TabControl.
                (mPage?.Parent as DockPane)?.RemovePage(mPage);
                mPage?.Controls.Remove(this);
                mPage?.Dispose();
                TopLevel = false;
                FormBorderStyle = FormBorderStyle.None;
                Dock = DockStyle.Fill;
                mPage = new TabPage();
                mPage.Controls.Add(this);
                UpdateTab();
                if (before?.mPage != null && before.mPage.Parent == pane)
                {
                    pane.SelectedIndex = -1; // see DockPane.RemovePage
                    pane.TabPages.Insert(pane.TabPages.IndexOf(before.mPage), mPage);
                }
                else pane.TabPages.Add(mPage);
            }
            mPane = pane;
            mVisibleState = pane.DockState;
            mIsHidden = false;
            Visible = true;
            pane.SelectedTab = mPage;
            mDockPanel.UpdatePanes();
            if (oldState != DockState) DockStateChanged?.Invoke(this, EventArgs.Empty);
        }

        void UpdateTab()
        {
            if (mPage == null) return;
            mPage.Text = TabText;
            mPage.ToolTipText = mToolTipText ?? "";
        }
        #endregion

        #region Form overrides
        protected override void OnTextChanged(EventArgs e)
        {
            UpdateTab();
            base.OnTextChanged(e);
        }

        /// <summary>With HideOnClose a user close hides the docked content instead of closing it.</summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (!e.Cancel && HideOnClose && mDockPanel != null && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
        }

        /// <summary>A closed or disposed content leaves its panel (unless the panel itself is going).</summary>
        protected override void Dispose(bool disposing)
        {
            var page = disposing && mDockPanel != null && !mDockPanel.Disposing && !mDockPanel.IsDisposed ? mPage : null;
            if (page != null) Detach();
            base.Dispose(disposing);
            page?.Dispose();
        }
        #endregion
    }

    /// <summary>The DockPanelSuite handler of a content: hide it, or set its panel (null takes it out of the panel).</summary>
    public sealed class DockContentHandler
    {
        readonly DockContent mContent;

        internal DockContentHandler(DockContent content) => mContent = content;

        public DockPanel DockPanel
        {
            get => mContent.DockPanel;
            set { if (value == null) mContent.Detach(); else mContent.RestoreHidden(value, mContent.VisibleState); }
        }

        public void Hide() => mContent.Hide();
    }
}
