using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace CanCommunication
{
	/// <summary>Chooses a channel's DBC or A2L descriptor file in the property grid.</summary>
	public class CanDescriptorFileEditor : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) => UITypeEditorEditStyle.Modal;

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			using (var dialog = new OpenFileDialog { Title = "Descriptor File", Filter = "CAN descriptor files (*.dbc;*.a2l)|*.dbc;*.a2l|All files (*.*)|*.*", FileName = value as string ?? "" })
				return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : value;
		}
	}
}
