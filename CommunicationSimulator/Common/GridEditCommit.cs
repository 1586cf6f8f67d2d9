using System;
using System.ComponentModel;
using System.Collections;
using System.Windows.Forms;

namespace Common
{
    // Keeps WinForms editing state synchronized with the grid's current cell.
    // Text cells keep the editor open but update the bound value on every change.
    // Checkbox and combo cells commit as soon as the value changes.
    public sealed class GridEditCommit
    {
        private readonly DataGridView grid;
        private readonly string[] textProperties;
        private TextBox editor;
        /// <summary>
        /// Set while this class commits, so the TextChanged and dirty-state events raised by the
        /// commit itself return early instead of re-entering.
        /// </summary>
        private bool committing;

        public GridEditCommit(DataGridView grid, params string[] textProperties)
        {
            this.grid = grid;
            this.textProperties = textProperties;
            // Bind only to this grid's editor events. A global key filter can run
            // while another control is handling the same keypress and would
            // finish the grid edit from an unrelated TextBox.
            grid.EditingControlShowing += EditingControlShowing;
            grid.CurrentCellDirtyStateChanged += CurrentCellDirtyStateChanged;
            grid.Disposed += (s, e) => { if (editor != null) editor.TextChanged -= TextChanged; };
        }

        private void EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            // Unhook the previous editor first, so a reused editing control never has the handler
            // attached twice.
            if (editor != null) editor.TextChanged -= TextChanged;
            // Combo editing controls are not TextBoxes, so editor is null for them. Those cells
            // commit through CurrentCellDirtyStateChanged instead.
            editor = e.Control as TextBox;
            if (editor != null) editor.TextChanged += TextChanged;
        }

        private void TextChanged(object sender, EventArgs e)
        {
            // Ignore setup/sorting/refresh work outside an active text edit and
            // ignore columns whose value should commit only when the editor ends.
            if (committing || !grid.IsCurrentCellInEditMode || grid.CurrentCell == null ||
                Array.IndexOf(textProperties, grid.CurrentCell.OwningColumn.DataPropertyName) < 0 &&
                Array.IndexOf(textProperties, grid.CurrentCell.OwningColumn.Name) < 0) return;

            string text = editor.Text;
            // Capture the text and selection before committing so they can be restored afterwards.
            int start = editor.SelectionStart, length = editor.SelectionLength;
            committing = true;
            try
            {
                // Mark the cell dirty first so that every keystroke's commit pushes the value to
                // the data source.
                grid.NotifyCurrentCellDirty(true);
                if (grid.CommitEdit(DataGridViewDataErrorContexts.Commit)) AcceptNewItem();
                // Committing can reapply the cell value to the still-open hosted
                // editor, briefly restoring the old text. Put back the typed text
                // and the selection.
                if (editor.Text != text) editor.Text = text;
                editor.Select(start, length);
            }
            finally { committing = false; }
        }

        private void CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (committing || !grid.IsCurrentCellDirty ||
                !(grid.CurrentCell is DataGridViewCheckBoxCell) &&
                !(grid.CurrentCell is DataGridViewComboBoxCell)) return;

            committing = true;
            try
            {
                if (grid.CommitEdit(DataGridViewDataErrorContexts.Commit)) AcceptNewItem();
            }
            finally { committing = false; }
        }

        /// <summary>
        /// When the committed row is a pending new item, EndNew keeps it in the list. Nothing
        /// happens unless the source is both IList and ICancelAddNew and contains the row's item.
        /// </summary>
        private void AcceptNewItem()
        {
            var list = grid.DataSource as IList;
            var adding = grid.DataSource as ICancelAddNew;
            if (list == null || adding == null || grid.CurrentRow == null) return;
            int index = list.IndexOf(grid.CurrentRow.DataBoundItem);
            if (index >= 0) adding.EndNew(index);
        }

        /// <summary>
        /// Returns false and skips the binding step when the cell value fails to commit. Otherwise
        /// the current item's edit is also ended, so the bound object holds the value.
        /// </summary>
        public static bool Finish(DataGridView grid)
        {
            if (!grid.EndEdit()) return false;
            if (grid.DataSource != null)
                grid.BindingContext[grid.DataSource, grid.DataMember].EndCurrentEdit();
            return true;
        }
    }
}
