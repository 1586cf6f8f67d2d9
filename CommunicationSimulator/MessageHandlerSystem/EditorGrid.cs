using System.ComponentModel;
using System.Text.RegularExpressions;

namespace MessageHandlerSystem;

/// <summary>
/// Builds the editing grids of the auto-response, filter and sequence windows: one column a property of the row type,
/// enums as drop-downs, bools as check boxes, text otherwise.
/// </summary>
internal static class EditorGrid
{
    internal static DataGridView Create(Type rowType, Action changed, params string[] properties)
    {
        var grid = new Common_UI.BoundDataGridView
        {
            Name = "dataGridView",
            Dock = DockStyle.Fill,
            AutoGenerateColumns = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        foreach (string name in properties)
        {
            Type type = rowType.GetProperty(name).PropertyType;
            DataGridViewColumn column;
            if (type.IsEnum)
            {
                var combo = new DataGridViewComboBoxColumn { ValueType = type, FlatStyle = FlatStyle.Flat };
                combo.Items.AddRange(TypeDescriptor.GetConverter(type).GetStandardValues().Cast<object>().ToArray());
                column = combo;
            }
            else
                column = type == typeof(bool) ? new DataGridViewCheckBoxColumn() : new DataGridViewTextBoxColumn();
            column.Name = column.DataPropertyName = name;
            column.HeaderText = Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])", " ");
            grid.Columns.Add(column);
        }
        grid.CellValueChanged += (_, e) => { if (e.RowIndex >= 0) changed(); };
        grid.UserAddedRow += (_, _) => changed();
        grid.UserDeletedRow += (_, _) => changed();
        grid.CurrentCellDirtyStateChanged += (_, _) => { if (grid.CurrentCell is DataGridViewCheckBoxCell) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        grid.DataError += (_, e) => e.ThrowException = false;
        return grid;
    }
}
