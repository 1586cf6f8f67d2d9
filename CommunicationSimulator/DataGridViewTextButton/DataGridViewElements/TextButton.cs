using System;

namespace DataGridViewTextButton.DataGridViewElements
{
	/// <summary>The editing control of a <see cref="CanCommunication.CommonForms.DataGridViewTextButtonColumn"/> cell: a text box with a browse button.</summary>
	public class TextButton : DataGridViewTextBoxEditingControl
	{
		/// <summary>The text being edited; a handler that sets <see cref="Handled"/> replaces it with <see cref="Text"/>.</summary>
		public class TextButtonEventArgs : EventArgs
		{
			public string Text { get; set; }
			public bool Handled { get; set; }
		}

		public TextButton()
		{
			var button = new Button { Text = "...", Dock = DockStyle.Right, Width = 20, Cursor = Cursors.Default };
			button.Click += (s, e) =>
			{
				var column = EditingControlDataGridView?.CurrentCell?.OwningColumn as CanCommunication.CommonForms.DataGridViewTextButtonColumn;
				var args = new TextButtonEventArgs { Text = Text };
				column?.ButtonClickHandler?.Invoke(this, args);
				if (!args.Handled) return;
				Text = args.Text;
				EditingControlValueChanged = true;
				EditingControlDataGridView?.NotifyCurrentCellDirty(true);
			};
			Controls.Add(button);
		}
	}
}
