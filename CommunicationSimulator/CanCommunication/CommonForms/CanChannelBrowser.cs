using System;

namespace CanCommunication.CommonForms
{
	/// <summary>Lists the messages and signals of a channel's descriptor file; choosing a signal sets <see cref="SelectedSignalDescriptor"/>.</summary>
	public class CanChannelBrowser : Form
	{
		private readonly TreeView mTreeView = new TreeView { Dock = DockStyle.Fill, HideSelection = false };

		public CanChannelBrowser(int channelNumber, CanBus canBus)
		{
			Text = "CAN Channel " + channelNumber + " Signals";
			Size = new Size(420, 480);
			StartPosition = FormStartPosition.CenterParent;
			var ok = new Button { Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
			AcceptButton = ok;
			Controls.Add(mTreeView);
			Controls.Add(ok);

			CanBusDescriptorFileDbc file = channelNumber == 1 ? canBus?.Channel1CanBusDescriptorFile : channelNumber == 2 ? canBus?.Channel2CanBusDescriptorFile : null;
			foreach (DbcMessageDescriptor message in file?.MessageDescriptors ?? new List<DbcMessageDescriptor>())
			{
				TreeNode node = mTreeView.Nodes.Add(message.MessageName + " (" + CanMessageIdText.Format(message.MessageID, canBus.MessageIDRenderType) + ")");
				foreach (DbcSignalDescriptor signal in message.SignalDescriptors)
					node.Nodes.Add(new TreeNode(signal.SignalName + (string.IsNullOrEmpty(signal.Unit) ? "" : " [" + signal.Unit + "]")) { Tag = signal });
			}
			if (mTreeView.Nodes.Count == 0)
				mTreeView.Nodes.Add(file == null || string.IsNullOrEmpty(file.FilePath) ? "No descriptor file for this channel." : file.LastError.Length > 0 ? file.LastError : "No messages in " + file.FilePath);
			mTreeView.NodeMouseDoubleClick += (s, e) => { if (e.Node.Tag != null) { DialogResult = DialogResult.OK; Close(); } };
			FormClosing += (s, e) => SelectedSignalDescriptor = DialogResult == DialogResult.OK ? mTreeView.SelectedNode?.Tag as DbcSignalDescriptor : null;
		}

		public DbcSignalDescriptor SelectedSignalDescriptor { get; private set; }
	}
}
