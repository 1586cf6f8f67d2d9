using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Common;
using WeifenLuo.WinFormsUI.Docking;

namespace CommunicationSimulator
{
    /// <summary>One button a device command; a button's Tag is the text it sends.</summary>
    public class DeviceCommandsToolDockableWindow : DockContent
    {
        #region Fields
        private readonly FlowLayoutPanel mButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        private DeviceCommands mCommands;
        #endregion

        /// <summary>Raised with the pressed button as sender.</summary>
        public event EventHandler ButtonPressed;

        public DeviceCommandsToolDockableWindow()
        {
            Text = "Device Commands";
            HideOnClose = true;
            ClientSize = new Size(200, 400);
            Controls.Add(mButtons);
        }

        /// <summary>The commands shown; the buttons follow later edits of the list.</summary>
        public DeviceCommands Commands
        {
            get { return mCommands; }
            set
            {
                if (mCommands != null) mCommands.ListChanged -= Commands_ListChanged;
                mCommands = value;
                if (mCommands != null) mCommands.ListChanged += Commands_ListChanged;
                BuildButtons();
            }
        }

        private void Commands_ListChanged(object sender, ListChangedEventArgs e) => BuildButtons();

        private void BuildButtons()
        {
            while (mButtons.Controls.Count > 0) mButtons.Controls[0].Dispose();
            if (mCommands == null) return;
            foreach (DeviceCommand command in mCommands)
            {
                var button = new Button { Text = command.Name, Tag = command.SendText, Width = 180 };
                button.Click += (sender, e) => ButtonPressed?.Invoke(sender, e);
                mButtons.Controls.Add(button);
            }
        }
    }
}
