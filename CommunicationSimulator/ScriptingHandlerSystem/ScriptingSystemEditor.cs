using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;

namespace ScriptingHandlerSystem
{
    /// <summary>
    /// Dialog that edits a script: code box, compile (errors listed with their line) and OK/Cancel.
    /// </summary>
    public class ScriptingSystemEditor : Form
    {
        #region Fields
        private readonly TextBox mCode;
        private readonly ListBox mErrors;
        #endregion

        public bool AllowDebug { get; set; }

        public string ScriptCode
        {
            get { return mCode.Text; }
            set { mCode.Text = value; }
        }

        public ScriptingSystemEditor()
        {
            Text = "Script Editor";
            Size = new Size(900, 650);
            StartPosition = FormStartPosition.CenterParent;
            (mCode, mErrors) = BuildEditor(this);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            var ok = new Button { Text = "OK", AutoSize = true };
            var compile = new Button { Text = "Compile", AutoSize = true };
            ok.Click += (_, _) => { if (Compile(mCode, mErrors, AllowDebug) != null) DialogResult = DialogResult.OK; };
            compile.Click += (_, _) => Compile(mCode, mErrors, AllowDebug);
            buttons.Controls.AddRange(new Control[] { cancel, ok, compile });
            Controls.Add(buttons);
            CancelButton = cancel;
        }

        #region Shared editor parts
        /// <summary>Adds a code box and an error list below it to the parent.</summary>
        internal static (TextBox code, ListBox errors) BuildEditor(Control parent)
        {
            var code = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                AcceptsTab = true,
                AcceptsReturn = true,
                WordWrap = false,
                ScrollBars = ScrollBars.Both,
                MaxLength = 0,
                Font = new Font(FontFamily.GenericMonospace, 10)
            };
            var errors = new ListBox { Dock = DockStyle.Bottom, Height = 90, IntegralHeight = false };
            errors.DoubleClick += (_, _) =>
            {
                if (errors.SelectedItem is CompilerError error && error.Line > 0 && error.Line <= code.Lines.Length)
                {
                    code.Select(code.GetFirstCharIndexFromLine(error.Line - 1), code.Lines[error.Line - 1].Length);
                    code.ScrollToCaret();
                    code.Focus();
                }
            };
            parent.Controls.Add(code);
            parent.Controls.Add(errors);
            return (code, errors);
        }

        /// <summary>Compiles the code box, lists errors and warnings; returns the results, or null when it has errors.</summary>
        internal static CompilerResults Compile(TextBox code, ListBox errors, bool debug)
        {
            CompilerResults results = ScriptingHelpers.CompileScript(code.Text, debug, Path.GetTempPath());
            errors.Items.Clear();
            errors.Items.AddRange(results.Errors.Cast<CompilerError>().ToArray());
            if (errors.Items.Count == 0)
                errors.Items.Add("Compiled without errors");
            return results.Errors.HasErrors ? null : results;
        }
        #endregion
    }
}
