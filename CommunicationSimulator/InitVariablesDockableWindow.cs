using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Common;
using WeifenLuo.WinFormsUI.Docking;

namespace CommunicationSimulator
{
    /// <summary>Edits the initial values of the simulator variables (name and value) in a grid.</summary>
    public class InitVariablesDockableWindow : DockContent
    {
        #region Fields
        private readonly DataGridView mGrid = new Common_UI.BoundDataGridView { Dock = DockStyle.Fill, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        private BindingList<AutoResponseStaticVariable> mBound;
        #endregion

        /// <summary>Raised when a row is added, removed or edited.</summary>
        public event EventHandler DataChanged;

        /// <summary>The list <see cref="Init"/> shows.</summary>
        public BindingList<AutoResponseStaticVariable> InitVariables { get; set; }

        public InitVariablesDockableWindow()
        {
            Text = "Initial Variables";
            HideOnClose = true;
            ClientSize = new Size(360, 300);
            Controls.Add(mGrid);
        }

        /// <summary>Shows <see cref="InitVariables"/> in the grid.</summary>
        public void Init()
        {
            if (mBound != null) mBound.ListChanged -= InitVariables_ListChanged;
            mBound = InitVariables;
            if (mBound != null) mBound.ListChanged += InitVariables_ListChanged;
            mGrid.DataSource = mBound;
        }

        private void InitVariables_ListChanged(object sender, ListChangedEventArgs e) => DataChanged?.Invoke(this, EventArgs.Empty);
    }
}
