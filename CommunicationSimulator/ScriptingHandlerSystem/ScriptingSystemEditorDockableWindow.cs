using System;
using System.CodeDom.Compiler;
using WeifenLuo.WinFormsUI.Docking;

namespace ScriptingHandlerSystem
{
    /// <summary>
    /// Dock window for the simulator script: edit, compile, apply (ApplyCodeChange), save, start/stop button for the script.
    /// </summary>
    public class ScriptingSystemEditorDockableWindow : DockContent
    {
        #region Fields
        private readonly TextBox mCode;
        private readonly ListBox mErrors;
        private readonly ToolStripLabel mStatus = new ToolStripLabel();
        private string mAppliedCode = "";
        private bool mLoading;
        #endregion

        public event EventHandler ApplyCodeChange;
        public event EventHandler DataChanged;
        public event EventHandler SaveFileEvent;
        public event EventHandler PlayButtonPressed;

        public bool AllowDebug { get; set; }

        public string ScriptCode
        {
            get { return mCode.Text; }
            set
            {
                mLoading = true;
                mCode.Text = value ?? "";
                mLoading = false;
                mAppliedCode = mCode.Text;
                UpdateStatus();
            }
        }

        public ScriptingSystemEditorDockableWindow()
        {
            Text = "Script Editor";
            HideOnClose = true;
            Size = new Size(900, 600);
            (mCode, mErrors) = ScriptingSystemEditor.BuildEditor(this);
            mCode.TextChanged += (_, _) =>
            {
                UpdateStatus();
                if (!mLoading) DataChanged?.Invoke(this, EventArgs.Empty);
            };
            var tools = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
            tools.Items.Add("Compile", null, (_, _) => ScriptingSystemEditor.Compile(mCode, mErrors, AllowDebug)).ToolTipText = "Compile the script and list errors by line";
            tools.Items.Add("Apply", null, (_, _) =>
            {
                if (ScriptingSystemEditor.Compile(mCode, mErrors, AllowDebug) != null)
                {
                    ApplyCodeChange?.Invoke(this, EventArgs.Empty);
                    MarkScriptApplied(null);
                }
            }).ToolTipText = "Compile and make this the running script";
            tools.Items.Add("Save", null, (_, _) => SaveFileEvent?.Invoke(this, EventArgs.Empty)).ToolTipText = "Save the simulator file";
            var play = new ToolStripButton("Start/Stop") { CheckOnClick = true, ToolTipText = "Call the script's UserPressedStartStopToolbarButton" };
            play.Click += (sender, e) => PlayButtonPressed?.Invoke(sender, e);
            tools.Items.Add(play);
            tools.Items.Add(mStatus);
            Controls.Add(tools);
        }

        /// <summary>Marks the current code as the applied script; the returned action undoes the mark.</summary>
        public Action MarkScriptApplied(CompilerResults result)
        {
            string previous = mAppliedCode;
            mAppliedCode = mCode.Text;
            UpdateStatus();
            return () => { mAppliedCode = previous; UpdateStatus(); };
        }

        private void UpdateStatus()
        {
            mStatus.Text = mCode.Text == mAppliedCode ? "" : "Changes not applied";
        }
    }
}
