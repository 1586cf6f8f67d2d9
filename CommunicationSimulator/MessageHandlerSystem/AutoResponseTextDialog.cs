/*
 * Shows a modal dialog for editing one cell's text and keeps that text on a single line. Every way
 * text can enter the box goes through SingleLine, which turns each line break into a space: the
 * value passed to the constructor, typing, and paste handled by TextChanged. Value applies the
 * same flattening again when the caller reads it. Enter is swallowed, Ctrl+Enter clicks OK, and
 * Escape triggers Cancel through CancelButton.
 */
namespace MessageHandlerSystem;

sealed class AutoResponseTextDialog : Form
{
    private readonly TextBox _text;

    public string Value => SingleLine(_text.Text);

    /// <summary>
    /// The two-character pair "\r\n" is tried first, so a Windows line ending becomes one space
    /// rather than two. A lone CR, LF, NEL, line separator or paragraph separator each becomes one
    /// space. For example, "a\r\nb\nc" becomes "a b c".
    /// </summary>
    private static string SingleLine(string value) =>
        System.Text.RegularExpressions.Regex.Replace(value, @"\r\n|[\r\n\u0085\u2028\u2029]", " ");

    public AutoResponseTextDialog(string column, string value)
    {
        Text = "Edit " + column;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        MaximizeBox = true;
        ClientSize = new Size(800, 450);
        MinimumSize = new Size(480, 280);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(10) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(new Label { Text = "Edit text and tokens. Long text wraps visually; line breaks are not allowed. OK updates the working cell; use Apply to activate the table.", AutoSize = true, MaximumSize = new Size(740, 0) }, 0, 0);
        // Multiline with WordWrap lets long text wrap on screen. AcceptsReturn false and the
        // KeyDown handler keep Enter from inserting a break. AcceptsTab lets Tab type a tab
        // instead of moving focus. MaxLength 0 removes the TextBox length limit.
        _text = new TextBox
        {
            Text = SingleLine(value ?? ""),
            Dock = DockStyle.Fill,
            Font = new Font("Consolas", 10),
            Multiline = true,
            AcceptsReturn = false,
            AcceptsTab = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            MaxLength = 0
        };
        Common_UI.RandomTokenMenu.Attach(_text);
        layout.Controls.Add(_text, 0, 1);
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        layout.Controls.Add(buttons, 0, 2);
        Controls.Add(layout);
        CancelButton = cancel;
        // Enter is suppressed in every case, so no break reaches the text. With Ctrl held, it also
        // clicks OK, which closes the dialog with DialogResult.OK.
        _text.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                if (e.Control)
                    ok.PerformClick();
            }
        };
        // This repairs text that arrived with breaks, for example from a paste, and puts the caret
        // back where it was. The caret index is recomputed by flattening only the text before it,
        // because a CRLF pair shrinks to one character: for "ab\r\ncd" with the caret at 4, the
        // prefix "ab\r\n" becomes "ab ", giving 3. The equality check ends the second TextChanged
        // raised by setting Text, since that text is already clean.
        _text.TextChanged += (_, _) =>
        {
            var clean = SingleLine(_text.Text);
            if (clean == _text.Text)
                return;
            var start = SingleLine(_text.Text[.._text.SelectionStart]).Length;
            _text.Text = clean;
            _text.Select(Math.Min(start, clean.Length), 0);
        };
        var tips = new ToolTip();
        tips.SetToolTip(_text, "Edit long response or receive-pattern text; wraps visually without line breaks");
        tips.SetToolTip(ok, "Update the working cell (Ctrl+Enter); Apply activates the table");
        tips.SetToolTip(cancel, "Discard dialog edits (Escape)");
        // The ToolTip and the Font created in the constructor belong to this dialog and are
        // released when it is disposed.
        Disposed += (_, _) =>
        {
            tips.Dispose();
            _text.Font.Dispose();
        };
        // The caret is placed at the end so the user can continue the existing text.
        Shown += (_, _) =>
        {
            _text.Focus();
            _text.Select(_text.TextLength, 0);
        };
    }
}
