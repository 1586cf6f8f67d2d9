using System;
using System.Drawing;
using System.Windows.Forms;
using Common;
using Common_DataTypes;
using Common_UI;
using WeifenLuo.WinFormsUI.Docking;

namespace CommunicationSimulator
{
    /// <summary>Shows the traced commands, each with the responses that followed it (counts, delays, unanswered).</summary>
    public class MessageTracerDockableWindow : DockContent
    {
        #region Fields
        private readonly TreeView mTree = new TreeView { Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9f), HideSelection = false };
        private readonly ToolStripButton mCapture = new ToolStripButton("Capture") { CheckOnClick = true, Checked = true, ToolTipText = "Record commands and responses" };
        private readonly System.Windows.Forms.Timer mRenderTimer = new System.Windows.Forms.Timer { Interval = 250 };
        private int mRenderedVersion = -1;
        #endregion

        #region Properties
        public CommandAndResponsesHandler CommandAndResponsesHandler { get; } = new CommandAndResponsesHandler();

        /// <summary>How the trace shows bytes that have bracket codes.</summary>
        public BracketDataType BracketMode { get; set; }

        public MessageHandlerSystem.MessageHandler MessageHandlerRef { get; set; }

        public DeviceCommandsEditorDockableWindow DeviceCommandsEditorDockableWindowRef { get; set; }
        #endregion

        /// <summary>Raised when the trace is cleared.</summary>
        public event EventHandler TraceClearedByUser;

        public MessageTracerDockableWindow()
        {
            Text = "Message Tracer";
            HideOnClose = true;
            ClientSize = new Size(600, 400);
            var tools = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
            tools.Items.Add(mCapture);
            tools.Items.Add("Clear", null, (sender, e) => ClearTrace());
            mCapture.CheckedChanged += (sender, e) => CommandAndResponsesHandler.Enabled = mCapture.Checked;
            Controls.Add(mTree);
            Controls.Add(tools);
            mRenderTimer.Tick += (sender, e) => Render(false);
            mRenderTimer.Start();
        }

        #region Methods
        /// <summary>Redraws the trace; unless <paramref name="force"/>, only when it changed.</summary>
        public void Render(bool force)
        {
            if (!force && (IsHidden || mRenderedVersion == CommandAndResponsesHandler.Version)) return;
            mTree.BeginUpdate();
            mTree.Nodes.Clear();
            lock (CommandAndResponsesHandler.SyncRoot)
            {
                mRenderedVersion = CommandAndResponsesHandler.Version;
                foreach (CommandAndResponses row in CommandAndResponsesHandler.CommandsAndResponses.CommandsAndResponsesList)
                {
                    Command c = row.command;
                    TreeNode node = mTree.Nodes.Add(Format(c.data) + "   [sent " + c.count + ", unanswered " + c.UnansweredCount + (c.locked ? ", locked" : "") + "]");
                    foreach (Response r in row.responses)
                        node.Nodes.Add(Format(r.data) + "   [received " + r.count + ", " + r.delayMS + " ms" + (r.locked ? ", locked" : "") + "]");
                }
            }
            mTree.ExpandAll();
            mTree.EndUpdate();
        }

        private string Format(byte[] data) => Utilities.ByteArrayToStringEscapedWhitespace(data ?? new byte[0], BracketMode);

        public void ClearTrace()
        {
            CommandAndResponsesHandler.Clear();
            Render(true);
            TraceClearedByUser?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Starts or stops recording.</summary>
        public void SetCapture(bool capture) => mCapture.Checked = capture;

        protected override void Dispose(bool disposing)
        {
            if (disposing) mRenderTimer.Dispose();
            base.Dispose(disposing);
        }
        #endregion
    }
}
