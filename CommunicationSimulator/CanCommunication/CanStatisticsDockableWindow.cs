using System;
using System.ComponentModel;
using System.Linq;
using WeifenLuo.WinFormsUI.Docking;

namespace CanCommunication
{
	/// <summary>The CAN counters (messages, receive, transmit, errors: totals and rates) of the open session.</summary>
	public class CanStatisticsDockableWindow : DockContent
	{
		private static string lastDiscovery;
		private readonly DataGridView dataGridView_CanStatistics = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };

		public CanStatisticsDockableWindow()
		{
			Text = TabText = "CAN Statistics";
			HideOnClose = true;
			Common.PikaIcons.Watch(this);
			var toolStrip = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
			var reset = new ToolStripButton("Reset") { ToolTipText = "Set every counter to zero" };
			reset.Click += (s, e) => CanBus?.CanBusStatistics.ResetStatistics();
			toolStrip.Items.Add(reset);
			Controls.Add(dataGridView_CanStatistics);
			Controls.Add(toolStrip);
		}

		public DataGridView DataGridView => dataGridView_CanStatistics;

		private CanBus mCanBus;

		/// <summary>The bus whose statistics the grid shows.</summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public CanBus CanBus { get => mCanBus; set { mCanBus = value; dataGridView_CanStatistics.DataSource = value?.CanBusStatistics; } }

		/// <summary>Discovers the CAN adapters and their channels again; true when the set differs from the last discovery.</summary>
		public static bool GenerateDescriptors()
		{
			var result = CanDeviceRegistry.Discover();
			string found = string.Join("\n", result.Devices.Select(d => d.HardwareID + ":" + d.Channels.Count).OrderBy(s => s, StringComparer.Ordinal));
			bool changed = found != lastDiscovery;
			lastDiscovery = found;
			return changed;
		}
	}
}
