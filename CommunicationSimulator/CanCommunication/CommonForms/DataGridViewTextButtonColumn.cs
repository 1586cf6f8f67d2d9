using System;
using DataGridViewTextButton.DataGridViewElements;

namespace CanCommunication.CommonForms
{
	/// <summary>A text column whose cells edit with a browse button that calls <see cref="ButtonClickHandler"/>.</summary>
	public class DataGridViewTextButtonColumn : DataGridViewTextBoxColumn
	{
		public DataGridViewTextButtonColumn() { CellTemplate = new DataGridViewTextButtonCell(); }

		public EventHandler<TextButton.TextButtonEventArgs> ButtonClickHandler { get; set; }

		public override object Clone()
		{
			var column = (DataGridViewTextButtonColumn)base.Clone();
			column.ButtonClickHandler = ButtonClickHandler;
			return column;
		}
	}

	/// <summary>The cell of a <see cref="DataGridViewTextButtonColumn"/>.</summary>
	public class DataGridViewTextButtonCell : DataGridViewTextBoxCell
	{
		public override Type EditType => typeof(TextButton);
	}
}
