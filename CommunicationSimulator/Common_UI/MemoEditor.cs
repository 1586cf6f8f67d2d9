using System;

namespace Common_UI
{
    /// <summary>
    /// A dialog for editing a multi-line note.
    /// </summary>
    public class MemoEditor : Form
    {
        private readonly TextBox mText = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, AcceptsReturn = true, AcceptsTab = true, Dock = DockStyle.Fill };

        public MemoEditor()
        {
            Text = "Notes";
            ClientSize = new Size(480, 320);
            StartPosition = FormStartPosition.CenterParent;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            buttons.Controls.AddRange(new Control[] { cancel, ok });
            CancelButton = cancel;
            Controls.Add(mText);
            Controls.Add(buttons);
        }

        public string NoteText { get { return mText.Text; } set { mText.Text = value; } }
    }
}
