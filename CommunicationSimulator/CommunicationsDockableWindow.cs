using System;
using System.Drawing;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace CommunicationSimulator
{
    /// <summary>
    /// The message window: the communications output, its toolbar (pause, filter, whitespace, filter editor, record
    /// to file, log folder) and the send box with send, send to device 1 and repeat. The main window wires the handlers.
    /// </summary>
    public class CommunicationsDockableWindow : DockContent
    {
        #region Controls
        public readonly RichTextBox OutputWindow = new RichTextBox
        {
            Dock = DockStyle.Fill, ReadOnly = true, HideSelection = false, WordWrap = false,
            Font = new Font(FontFamily.GenericMonospace, 9f)
        };
        public readonly ComboBox SendText = new ComboBox { Dock = DockStyle.Fill };
        public readonly Button SendButton = new Button { Text = "Send", Dock = DockStyle.Right, AutoSize = true, Enabled = false };
        public readonly Button SendDevice1Button = new Button { Text = "Send to Device 1", Dock = DockStyle.Right, AutoSize = true, Visible = false, Enabled = false };
        public readonly Button RepeatButton = new Button { Text = "Repeat", Dock = DockStyle.Right, AutoSize = true, Enabled = false };
        public readonly TextBox RepeatDelayTextbox = new TextBox { Text = "1", Dock = DockStyle.Right, Width = 60 };
        public readonly ToolStripButton PauseOutputWindowToolBarButton = new ToolStripButton("Pause") { CheckOnClick = true, ToolTipText = "Freeze the output window" };
        public readonly ToolStripButton FilterOutputWindowToolBarButton = new ToolStripButton("Filter") { CheckOnClick = true, ToolTipText = "Apply the filter rules to the output" };
        public readonly ToolStripButton_Ext ShowWhiteSpaceToolBarButton = new ToolStripButton_Ext { Text = "Whitespace", CheckOnClick = true, ToolTipText = "Show whitespace as bracket codes" };
        public readonly ToolStripButton EditFilterWindowToolBarButton = new ToolStripButton("Edit Filters") { ToolTipText = "Show or hide the filter editor" };
        public readonly ToolStripButton_Ext LogToFileToolBarButton = new ToolStripButton_Ext { Text = "Record", CheckOnClick = true, ToolTipText = "Record the messages to a log file" };
        public readonly ToolStripButton ShowLogFolderToolBarButton = new ToolStripButton("Log Folder") { ToolTipText = "Open the log file folder" };
        #endregion

        #region Properties
        /// <summary>The main window that owns this message window.</summary>
        public Form ParentChromeForm { get; set; }

        /// <summary>True while the output is frozen: appended text is not shown.</summary>
        public bool Paused => PauseOutputWindowToolBarButton.Checked;

        /// <summary>True while this window itself changes the output text (selection events are not the user's).</summary>
        public bool UpdatingDisplay { get; private set; }
        #endregion

        public CommunicationsDockableWindow()
        {
            Text = "Communications Output";
            HideOnClose = true;
            ClientSize = new Size(800, 500);

            var tools = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
            tools.Items.AddRange(new ToolStripItem[] { PauseOutputWindowToolBarButton, FilterOutputWindowToolBarButton,
                ShowWhiteSpaceToolBarButton, EditFilterWindowToolBarButton, new ToolStripSeparator(),
                LogToFileToolBarButton, ShowLogFolderToolBarButton });

            var send = new Panel { Dock = DockStyle.Bottom, Height = 28 };
            send.Controls.Add(SendText);
            send.Controls.Add(SendButton);
            send.Controls.Add(SendDevice1Button);
            send.Controls.Add(RepeatButton);
            send.Controls.Add(new Label { Text = "Delay (s)", Dock = DockStyle.Right, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(0, 6, 0, 0) });
            send.Controls.Add(RepeatDelayTextbox);
            SendButton.EnabledChanged += (sender, e) => SendDevice1Button.Enabled = SendButton.Enabled;

            Controls.Add(OutputWindow);
            Controls.Add(send);
            Controls.Add(tools);
        }

        #region Methods
        /// <summary>Appends text to the output (from any thread); dropped while paused.</summary>
        public void AppendTextToLog(string text)
        {
            if (IsDisposed || Paused) return;
            if (InvokeRequired) { BeginInvoke((MethodInvoker)(() => AppendTextToLog(text))); return; }
            UpdatingDisplay = true;
            try { OutputWindow.AppendText(text); }
            finally { UpdatingDisplay = false; }
        }

        public void ClearDisplay()
        {
            UpdatingDisplay = true;
            try { OutputWindow.Clear(); }
            finally { UpdatingDisplay = false; }
        }

        /// <summary>Man in the middle: Send goes to device 2 and a second button sends to device 1.</summary>
        public void SetMitmSendMode(bool mitm)
        {
            SendButton.Text = mitm ? "Send to Device 2" : "Send";
            SendDevice1Button.Visible = mitm;
        }
        #endregion
    }
}
