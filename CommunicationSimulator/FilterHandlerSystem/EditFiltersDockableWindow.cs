using System;
using System.ComponentModel;
using System.Linq;
using Common;
using MessageHandlerSystem;
using WeifenLuo.WinFormsUI.Docking;

namespace FilterHandlerSystem
{
    /// <summary>
    /// Dock window that edits a working copy of the filter rules and the whitelist/blacklist mode; Apply raises ChangesApplied.
    /// </summary>
    public class EditFiltersDockableWindow : DockContent
    {
        #region Fields
        private readonly DataGridView mGrid;
        private readonly ToolStripComboBox mMode = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ToolStripLabel mStatus = new ToolStripLabel();
        private FilterRuleLines mDraft = new FilterRuleLines();
        private bool mHasUnappliedChanges;
        #endregion

        public event FilterRuleLinesUpdatedEventArgs ChangesApplied;

        public FilterRuleLines FilterRuleLines
        {
            get { return mDraft; }
            set
            {
                mDraft = new FilterRuleLines(value ?? new FilterRuleLines());
                mGrid.DataSource = mDraft;
                HasUnappliedChanges = false;
            }
        }

        public FilterSystemMode FilterSystemMode
        {
            get { return (FilterSystemMode)Enum.Parse(typeof(FilterSystemMode), (string)mMode.SelectedItem); }
            set
            {
                mMode.SelectedItem = TypeDescriptor.GetConverter(typeof(FilterSystemMode)).ConvertToString(value);
                HasUnappliedChanges = false;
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

        public EditFiltersDockableWindow()
        {
            Text = "Filters";
            HideOnClose = true;
            mGrid = EditorGrid.Create(typeof(FilterRuleLine), () => HasUnappliedChanges = true,
                "Mode", "MatchPattern", "ApplyToLocalOrDevice1", "ApplyToRemoteOrDevice2", "Disable");
            var names = TypeDescriptor.GetConverter(typeof(FilterSystemMode));
            mMode.Items.AddRange(names.GetStandardValues().Cast<object>().Select(names.ConvertToString).ToArray());
            mMode.SelectedIndex = 0;
            mMode.SelectedIndexChanged += (_, _) => HasUnappliedChanges = true;
            mMode.ToolTipText = "Whitelist shows only matching messages; Blacklist hides matching messages";
            var tools = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
            tools.Items.Add(mMode);
            tools.Items.Add("Apply", null, (_, _) =>
            {
                mGrid.EndEdit();
                HasUnappliedChanges = false;
                ChangesApplied?.Invoke(this, FilterSystemMode, new FilterRuleLines(mDraft));
            }).ToolTipText = "Make these rules the active filter";
            tools.Items.Add(mStatus);
            Controls.Add(mGrid);
            Controls.Add(tools);
            FilterRuleLines = new FilterRuleLines();
        }
    }
}
