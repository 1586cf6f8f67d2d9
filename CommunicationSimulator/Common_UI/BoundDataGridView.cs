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

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (MonoBound && !ContainsFocus) Focus(); // Mono focuses a clicked control only while its window holds the focus, which a closed modal dialog does not give back
            base.OnMouseDown(e);
        }

        protected override void OnUserAddedRow(DataGridViewRowEventArgs e)
        {
            if (!MonoBound) base.OnUserAddedRow(e);
        }

        protected override bool SetCurrentCellAddressCore(int columnIndex, int rowIndex, bool setAnchorCellAddress, bool validateCurrentCell, bool throughMouseClick)
        {
            // Mono moves the binding to the new row's index, which the list clamps to its last item: from another row that
            // makes the last item's cell current. Moving to the last item first leaves the new row current.
            if (MonoBound && rowIndex == NewRowIndex && rowIndex > 0) BindingContext[DataSource, DataMember].Position = rowIndex - 1;
            return base.SetCurrentCellAddressCore(columnIndex, rowIndex, setAnchorCellAddress, validateCurrentCell, throughMouseClick);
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
