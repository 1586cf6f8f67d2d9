using System;
using System.Windows.Forms;

namespace Common_UI
{
    /// <summary>
    /// The DataGridView of the grids bound to a list whose new row the user types into. Mono's grid adds a list item as
    /// soon as its new row is entered (an empty item stays behind) and on Tab or Enter removes the row under its current
    /// cell and fails (ArgumentOutOfRangeException in OnCellEnter). On Mono this grid adds nothing on entering the new
    /// row; its first edit adds one item through the binding and edits that item's row instead, as Windows does.
    /// </summary>
    public class BoundDataGridView : DataGridView
    {
        private static readonly bool Mono = Type.GetType("Mono.Runtime") != null;

        private bool MonoBound => Mono && DataSource != null && BindingContext != null;

        protected override void OnUserAddedRow(DataGridViewRowEventArgs e)
        {
            if (!MonoBound) base.OnUserAddedRow(e);
        }

        protected override void OnCellBeginEdit(DataGridViewCellCancelEventArgs e)
        {
            if (!MonoBound || e.RowIndex != NewRowIndex)
            {
                base.OnCellBeginEdit(e);
                return;
            }
            e.Cancel = true;
            BindingContext[DataSource, DataMember].AddNew(); // the item's row comes before the new row and becomes current
            BeginEdit(true);
        }
    }
}
