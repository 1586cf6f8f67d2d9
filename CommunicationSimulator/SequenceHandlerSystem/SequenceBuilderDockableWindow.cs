using System;
using System.Linq;
using Common;
using MessageHandlerSystem;
using WeifenLuo.WinFormsUI.Docking;

namespace SequenceHandlerSystem
{
    /// <summary>
    /// Dock window that edits a working copy of the sequences (one grid of lines per sequence, named "dataGridView",
    /// whose rows SequenceHandler colours as it steps); Apply raises ChangesApplied, Play and Stop run the selected one.
    /// </summary>
    public class SequenceBuilderDockableWindow : DockContent
    {
        #region Fields
        private readonly DataGridView mGrid;
        private readonly ToolStripComboBox mSequenceBox = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, ToolTipText = "Sequence to edit and run" };
        private readonly ToolStripLabel mStatus = new ToolStripLabel();
        private Sequences mDraft = new Sequences();
        private int mSelectedSeqIndex;
        private bool mHasUnappliedChanges, mLoading;
        #endregion

        public event Action<int> StartSequence;
        public event Action<int> StopSequence;
        public event Action<int> SequenceSelected;
        public event Action<object> ChangesApplied;
        public event EventHandler DraftChanged;

        public ToolStripButton PlayButton { get; } = new ToolStripButton("Play") { ToolTipText = "Apply and run the selected sequence" };
        public ToolStripButton StopButton { get; } = new ToolStripButton("Stop") { ToolTipText = "Stop the running sequence", Enabled = false };

        /// <summary>The sequences being edited.</summary>
        public Sequences Sequences
        {
            get { return mDraft; }
            set
            {
                mDraft = value ?? new Sequences();
                if (mDraft.Count == 0) mDraft.Add(new Sequence());
                ShowSequence(mSelectedSeqIndex);
                HasUnappliedChanges = false;
            }
        }

        public int SelectedSeqIndex
        {
            get { return mSelectedSeqIndex; }
            set { ShowSequence(value); }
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

        public SequenceBuilderDockableWindow()
        {
            Text = "Sequence Builder";
            HideOnClose = true;
            mGrid = EditorGrid.Create(typeof(SequenceLine), Changed, "Mode", "Command", "Arguments", "IfPassGoto", "IfFailGoto", "Timeout");
            mSequenceBox.SelectedIndexChanged += (_, _) =>
            {
                if (mLoading) return;
                ShowSequence(mSequenceBox.SelectedIndex);
                SequenceSelected?.Invoke(mSelectedSeqIndex);
            };
            PlayButton.Click += (_, _) =>
            {
                if (HasUnappliedChanges) Apply();
                StartSequence?.Invoke(mSelectedSeqIndex);
            };
            StopButton.Click += (_, _) => StopSequence?.Invoke(mSelectedSeqIndex);
            var tools = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
            tools.Items.Add(mSequenceBox);
            tools.Items.Add("Rename", null, (_, _) =>
            {
                string name = mDraft[mSelectedSeqIndex].Name;
                if (Common_UI.Dialogs.InputBox("Rename Sequence", "Name:", ref name) != DialogResult.OK) return;
                mDraft[mSelectedSeqIndex].Name = name;
                ShowSequence(mSelectedSeqIndex);
                Changed();
            }).ToolTipText = "Rename the selected sequence";
            tools.Items.Add("New", null, (_, _) => { mDraft.Add(new Sequence()); ShowSequence(mDraft.Count - 1); Changed(); }).ToolTipText = "Add a sequence";
            tools.Items.Add("Delete", null, (_, _) =>
            {
                if (mDraft.Count < 2) return;
                mDraft.RemoveAt(mSelectedSeqIndex);
                ShowSequence(mSelectedSeqIndex);
                Changed();
            }).ToolTipText = "Remove the selected sequence";
            tools.Items.Add("Apply", null, (_, _) => Apply()).ToolTipText = "Make these sequences the ones that run";
            tools.Items.Add(PlayButton);
            tools.Items.Add(StopButton);
            tools.Items.Add(mStatus);
            Controls.Add(mGrid);
            Controls.Add(tools);
            Sequences = new Sequences();
        }

        /// <summary>Ends the grid edit and gives a copy of the sequences being edited; false when the edit cannot be ended.</summary>
        public bool TryCaptureSequences(out Sequences sequences)
        {
            bool ended = mGrid.EndEdit();
            sequences = ended ? Sequences.DeepClone(mDraft) : null;
            return ended;
        }

        private void ShowSequence(int index)
        {
            mLoading = true;
            mSelectedSeqIndex = Math.Max(0, Math.Min(index, mDraft.Count - 1));
            mSequenceBox.Items.Clear();
            mSequenceBox.Items.AddRange(mDraft.Select(s => (object)(s.Name ?? "")).ToArray());
            mSequenceBox.SelectedIndex = mSelectedSeqIndex;
            mGrid.DataSource = mDraft[mSelectedSeqIndex].SequenceLines;
            mLoading = false;
        }

        private void Apply()
        {
            mGrid.EndEdit();
            HasUnappliedChanges = false;
            ChangesApplied?.Invoke(this);
        }

        private void Changed()
        {
            HasUnappliedChanges = true;
            DraftChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
