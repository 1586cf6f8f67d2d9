using System;
using System.ComponentModel;
using System.Linq;
using WeifenLuo.WinFormsUI.Docking;

namespace CanCommunication
{
	/// <summary>
	/// The CAN watch list: chosen bit ranges of received messages rendered as a data type, with gain, offset, a simulator
	/// variable and recording. Pausing freezes the display only; rendering and recording go on underneath.
	/// </summary>
	public class CanWatchDockableWindow : DockContent
	{
		private readonly DataGridView dataGridView_CanWatch = new DataGridView { Dock = DockStyle.Fill, AutoGenerateColumns = false, AllowUserToAddRows = false, EditMode = DataGridViewEditMode.EditOnEnter };
		private readonly ToolStripButton toolStripButton_Pause = new ToolStripButton("Pause") { CheckOnClick = true, ToolTipText = "Pause the watch display (rendering and recording continue)" };
		private readonly ToolStripButton toolStripButton_Record = new ToolStripButton("Record") { CheckOnClick = true, ToolTipText = "Record every update of rows marked Rec" };
		private object liveSource;

		#region Constructor
		public CanWatchDockableWindow()
		{
			Text = TabText = "CAN Watch";
			HideOnClose = true;
			Common.PikaIcons.Watch(this);
			var toolStrip = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
			var clear = new ToolStripButton("Clear recording") { ToolTipText = "Delete the recorded watch values" };
			clear.Click += (s, e) => CanBus?.ClearCanWatchRecordings();
			toolStrip.Items.AddRange(new ToolStripItem[] { toolStripButton_Pause, toolStripButton_Record, clear });
			toolStripButton_Pause.CheckedChanged += (s, e) => PauseChanged();
			toolStripButton_Record.CheckedChanged += (s, e) => { if (CanBus != null) CanBus.EnableRecording = toolStripButton_Record.Checked; };
			dataGridView_CanWatch.DefaultCellStyle.Font = new Font("Courier New", 8);
			AddColumn(new DataGridViewTextBoxColumn { ReadOnly = true }, "ChannelNumber", "C", 25);
			AddColumn(new DataGridViewTextBoxColumn { ReadOnly = true }, "MessageIdAsString", "ID", 80);
			AddColumn(new DataGridViewComboBoxColumn { DataSource = Enum.GetValues(typeof(CanBusDataType)).Cast<CanBusDataType>().Distinct().Select(t => t.ToString()).ToList() }, "DataType", "Data Type", 90);
			AddColumn(new DataGridViewComboBoxColumn { DataSource = new[] { "MSB", "LSB" } }, "ByteOrder", "Byte Order", 60);
			AddColumn(new DataGridViewTextBoxColumn(), "StartBit", "Start Bit", 45);
			AddColumn(new DataGridViewTextBoxColumn(), "Length", "Length", 45);
			AddColumn(new DataGridViewTextBoxColumn(), "Gain", "Gain", 45);
			AddColumn(new DataGridViewTextBoxColumn(), "Offset", "Offset", 45);
			AddColumn(new DataGridViewTextBoxColumn { ReadOnly = true }, "DisplayDataAsString", "Value", 200);
			AddColumn(new DataGridViewTextBoxColumn(), "VariableName", "Variable", 100);
			AddColumn(new DataGridViewCheckBoxColumn(), "Record", "Rec", 35);
			AddColumn(new DataGridViewTextBoxColumn(), "Notes", "Notes", 150);
			dataGridView_CanWatch.DataError += (s, e) => e.ThrowException = false;
			Controls.Add(dataGridView_CanWatch);
			Controls.Add(toolStrip);
		}

		private void AddColumn(DataGridViewColumn column, string property, string header, int width)
		{
			column.DataPropertyName = property; column.Name = property; column.HeaderText = header; column.Width = width;
			dataGridView_CanWatch.Columns.Add(column);
		}
		#endregion

		#region Properties and methods
		public DataGridView DataGridView => dataGridView_CanWatch;

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public CanBus CanBus { get; set; }

		[Browsable(false)]
		public bool IsDisplayPaused => toolStripButton_Pause.Checked;

		public void SetDisplayPaused(bool paused) => toolStripButton_Pause.Checked = paused;

		public void SetRecording(bool recording)
		{
			toolStripButton_Record.Checked = recording;
			if (CanBus != null) CanBus.EnableRecording = recording;
		}

		/// <summary>Repaints the rendered values (the timer calls it); a paused display keeps its snapshot.</summary>
		public void RefreshWatchDisplay()
		{
			if (!IsDisposed && !IsDisplayPaused) dataGridView_CanWatch.Invalidate();
		}

		private void PauseChanged()
		{
			dataGridView_CanWatch.CancelEdit();
			if (IsDisplayPaused)
			{
				liveSource = dataGridView_CanWatch.DataSource;
				var snapshot = new RenderableCanMessages();
				if (liveSource is RenderableCanMessages live)
					foreach (RenderableCanMessage message in live) snapshot.Add(message.CreateDisplaySnapshot());
				dataGridView_CanWatch.DataSource = snapshot;
				TabText = "CAN Watch (paused)";
			}
			else
			{
				dataGridView_CanWatch.DataSource = liveSource ?? CanBus?.CanMessagesWatchList;
				TabText = "CAN Watch";
			}
		}
		#endregion
	}
}
