// Stand-in for the QWhale Editor (commercial syntax editor): the members WebClientEditor calls, on a multi-line TextBox.
// Lexers, gutter and outline ranges are kept as settings; a plain text box draws no colours, line numbers or folds.
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace QWhale.Common
{
    public enum EditBorderStyle { None, FixedSingle, Fixed3D }

    public interface IRange
    {
        Point StartPoint { get; }
        Point EndPoint { get; }
    }
}

namespace QWhale.Syntax
{
    [System.Flags] public enum SyntaxOptions { None = 0 }

    public interface ILexer { SyntaxOptions Options { get; set; } }
}

namespace QWhale.Syntax.Parsers
{
    public class JavaScriptParser : ILexer { public SyntaxOptions Options { get; set; } }

    public class XmlLiteralParser : ILexer { public SyntaxOptions Options { get; set; } }
}

namespace QWhale.Editor
{
    using QWhale.Common;
    using QWhale.Syntax;

    [System.Flags] public enum GutterOptions { None = 0, PaintLineNumbers = 1 }

    [System.Flags] public enum OutlineOptions { None = 0, DrawOutlineButtons = 1, DrawLines = 2, DrawButtons = 4, ShowHints = 8 }

    public class OutlineRange(Point start, Point end, int level, string text) : IRange
    {
        public Point StartPoint { get; } = start;
        public Point EndPoint { get; } = end;
        public int Level { get; } = level;
        public string Text { get; } = text;
    }

    public class Gutter
    {
        public bool Visible { get; set; }
        public int Width { get; set; }
        public GutterOptions Options { get; set; }
    }

    public class Outlining
    {
        public bool AllowOutlining { get; set; }
        public OutlineOptions OutlineOptions { get; set; }
        public List<IRange> Ranges { get; private set; } = [];
        public bool Collapsed { get; private set; }
        public void SetOutlineRanges(List<IRange> ranges) => Ranges = [.. ranges];
        public void UnOutline() { Ranges = []; Collapsed = false; }
        public void FullCollapse() => Collapsed = Ranges.Count > 0;
        public void FullExpand() => Collapsed = false;
    }

    public class SyntaxEdit : TextBox
    {
        public SyntaxEdit(IContainer container)
        {
            container?.Add(this);
            Multiline = true; ScrollBars = ScrollBars.Both; WordWrap = false; AcceptsTab = true;
        }

        public Gutter Gutter { get; } = new();
        public Outlining Outlining { get; } = new();
        public ILexer Lexer { get; set; }

        public new EditBorderStyle BorderStyle
        {
            get => (EditBorderStyle)base.BorderStyle;
            set => base.BorderStyle = (System.Windows.Forms.BorderStyle)value;
        }

        /// <summary>Asks for a text and selects its next occurrence after the caret (wrapping around).</summary>
        public void DisplaySearchDialog()
        {
            using var dialog = new Form { Text = "Find", FormBorderStyle = FormBorderStyle.FixedDialog, ClientSize = new Size(320, 34), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false };
            var find = new TextBox { Dock = DockStyle.Fill, Text = SelectedText };
            var next = new Button { Text = "Find next", Dock = DockStyle.Right, DialogResult = DialogResult.OK };
            dialog.Controls.Add(find); dialog.Controls.Add(next); dialog.AcceptButton = next;
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK || find.Text.Length == 0) return;
            int at = Text.IndexOf(find.Text, SelectionStart + SelectionLength, System.StringComparison.CurrentCultureIgnoreCase);
            if (at < 0) at = Text.IndexOf(find.Text, System.StringComparison.CurrentCultureIgnoreCase);
            if (at >= 0) { Select(at, find.Text.Length); ScrollToCaret(); }
        }
    }
}
