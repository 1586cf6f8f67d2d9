using System;
using System.ComponentModel;
using Common;
using WeifenLuo.WinFormsUI.Docking;

namespace Common_UI
{
    /// <summary>
    /// Edits the device command buttons (name and text to send) in a grid. Docked, edits apply at once and raise
    /// <see cref="DataChanged"/>; shown as a dialog, OK or Cancel decides.
    /// </summary>
    public class DeviceCommandsEditorDockableWindow : DockContent
    {
        private readonly DataGridView mGrid = new BoundDataGridView { Dock = DockStyle.Fill, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        private readonly FlowLayoutPanel mButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
        private DeviceCommands mDeviceCommands;

        public event EventHandler DataChanged;

        public DeviceCommandsEditorDockableWindow()
        {
            Text = "Device Commands Editor";
            HideOnClose = true;
            ClientSize = new Size(520, 320);
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            mButtons.Controls.AddRange(new Control[] { cancel, ok });
            AcceptButton = ok; CancelButton = cancel;
            // DeviceCommand raises no change events: an edited cell resets its item so the sidebar's buttons follow it
            mGrid.CellValueChanged += (_, e) => { if (e.RowIndex >= 0 && e.RowIndex < mDeviceCommands.Count) mDeviceCommands.ResetItem(e.RowIndex); };
            Controls.Add(mGrid);
            Controls.Add(mButtons);
            DeviceCommands = new DeviceCommands();
        }

        public DeviceCommands DeviceCommands
        {
            get { return mDeviceCommands; }
            set
            {
                if (mDeviceCommands != null) mDeviceCommands.ListChanged -= DeviceCommands_ListChanged;
                mDeviceCommands = value ?? new DeviceCommands();
                mDeviceCommands.ListChanged += DeviceCommands_ListChanged;
                mGrid.DataSource = mDeviceCommands;
            }
        }

        private void DeviceCommands_ListChanged(object sender, ListChangedEventArgs e) => DataChanged?.Invoke(this, EventArgs.Empty);

        protected override void OnLoad(EventArgs e)
        {
            mButtons.Visible = Modal;
            base.OnLoad(e);
        }
    }
}
