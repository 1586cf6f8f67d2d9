/*
 * Provides a code-editor control for request and response bodies: a SyntaxEdit under a toolbar,
 * with JSON or XML highlighting, fold ranges and a status label. Each edit restarts a 400 ms timer
 * whose tick runs RefreshSyntax, while SetText, SetContentType and Format run it at once.
 * RefreshSyntax picks JSON or XML from the content type or the first non-blank character,
 * validates the text through WebServiceClient.Pretty, then rebuilds the outline ranges. The
 * read-only constructor gives a viewer, and the request constructor swaps the built-in Format and
 * Copy buttons for items supplied by the caller.
 */
namespace WebHttpClient;

using QWhale.Editor;
using QWhale.Syntax;
using QWhale.Syntax.Parsers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using System.Xml;

public sealed class WebClientEditor : UserControl
{
    /// <summary>
    /// Owns the Editor, so disposing it in Dispose disposes the editor too.
    /// </summary>
    private readonly Container components = new();
    private readonly ToolStrip toolbar = new()
    {
        Dock = DockStyle.Top,
        GripStyle = ToolStripGripStyle.Hidden,
        ImageScalingSize = new Size(16, 16),
        ShowItemToolTips = true,
        BackColor = Color.FromArgb(246, 248, 250),
    };
    private readonly ToolStripLabel notice = new() { ForeColor = Color.DimGray };
    /// <summary>
    /// Debounce timer: each edit restarts it, so syntax and folding are rebuilt only after 400 ms
    /// without typing.
    /// </summary>
    private readonly System.Windows.Forms.Timer parseTimer = new() { Interval = 400 };
    private readonly bool readOnly;
    private readonly JavaScriptParser jsonParser = new() { Options = SyntaxOptions.None };
    private readonly XmlLiteralParser xmlParser = new() { Options = SyntaxOptions.None };
    /// <summary>
    /// Content-type hint read by RefreshSyntax and Format; when empty, the kind is guessed from the
    /// text alone.
    /// </summary>
    private string contentType = "";

    public SyntaxEdit Editor { get; }

    /// <summary>
    /// Items[0] and Items[5] are the built-in Format and Copy buttons in the order the base
    /// constructor adds them. They are hidden so the caller's format, minify and copy items,
    /// appended after a separator, take their place.
    /// </summary>
    public WebClientEditor(ComboBox bodyMode, ToolStripItem format, ToolStripItem minify, ToolStripItem copy, string settingsPath) : this(false)
    { toolbar.Items[0].Visible = toolbar.Items[5].Visible = false; toolbar.Items.AddRange([new ToolStripSeparator(), format, minify, copy]); }
    public WebClientEditor(string name, IEnumerable<Component> requestTools, string settingsPath) : this(true) => Name = name;
    public WebClientEditor(bool readOnly)
    {
        this.readOnly = readOnly;
        Editor = new(components)
        {
            Dock = DockStyle.Fill,
            Font = new("Consolas", 10),
            ReadOnly = readOnly,
            BackColor = Color.White,
            BorderStyle = QWhale.Common.EditBorderStyle.None,
        };
        Editor.Gutter.Visible = true;
        Editor.Gutter.Width = 16;
        Editor.Gutter.Options |= GutterOptions.PaintLineNumbers;
        Editor.Outlining.AllowOutlining = true;
        Editor.Outlining.OutlineOptions = OutlineOptions.DrawOutlineButtons | OutlineOptions.DrawLines | OutlineOptions.DrawButtons | OutlineOptions.ShowHints;
        var format = new ToolStripButton("Format")
        {
            Image = WebClientIcons.Load("format"),
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            ToolTipText = "Format valid JSON or XML; malformed text stays unchanged."
        };
        var collapse = new ToolStripButton("Collapse") { ToolTipText = "Collapse JSON objects, arrays and XML elements." };
        var expand = new ToolStripButton("Expand") { ToolTipText = "Expand all folded sections." };
        var find = new ToolStripButton("Find") { ToolTipText = "Find text in this editor (Ctrl+F)." };
        var copy = new ToolStripButton("Copy")
        {
            Image = WebClientIcons.Load("copy"),
            DisplayStyle = ToolStripItemDisplayStyle.Image,
            AccessibleName = "Copy displayed text",
            ToolTipText = "Copy the displayed text to the clipboard.",
        };
        format.Visible = !readOnly;
        toolbar.Items.AddRange([format, collapse, expand, new ToolStripSeparator(), find, copy, new ToolStripSeparator(), notice]);
        format.Click += (_, __) => Format();
        collapse.Click += (_, __) => Editor.Outlining.FullCollapse();
        expand.Click += (_, __) => Editor.Outlining.FullExpand();
        find.Click += (_, __) => Editor.DisplaySearchDialog();
        // Clipboard.SetText throws on an empty string, so an empty editor copies nothing.
        copy.Click += (_, __) => { if (Editor.Text.Length > 0) Clipboard.SetText(Editor.Text); };
        Controls.Add(Editor);
        // The toolbar is added last so WinForms docks it first at the top, and the Fill-docked
        // editor then takes only the remaining area.
        Controls.Add(toolbar);
        Editor.TextChanged += (_, __) => { parseTimer.Stop(); parseTimer.Start(); };
        // Stopping first makes the tick fire once per burst of edits.
        parseTimer.Tick += (_, __) => { parseTimer.Stop(); RefreshSyntax(); };
        Editor.KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.F)
            {
                // Suppressing the key press keeps Ctrl+F from reaching the editor as input.
                e.SuppressKeyPress = true;
                Editor.DisplaySearchDialog();
            }
        };
    }

    public void SetText(string text, string type = "")
    {
        // Null becomes empty so the Contains checks in RefreshSyntax never see null, and the type
        // is stored before the refresh so it drives detection.
        contentType = type ?? "";
        Editor.Text = text ?? "";
        RefreshSyntax();
    }

    public void SetContentType(string type)
    {
        contentType = type ?? "";
        RefreshSyntax();
    }

    /// <summary>
    /// The text is replaced only when Pretty returns. On a caught JSON, XML or argument error the
    /// text is unchanged, false is returned and the message goes into the notice tooltip.
    /// </summary>
    public bool Format()
    {
        try
        {
            Editor.Text = WebServiceClient.Pretty(Editor.Text, contentType);
            RefreshSyntax();
            // Set after RefreshSyntax, which would otherwise leave the label as JSON or XML.
            notice.Text = "Formatted";
            return true;
        }
        catch (Exception ex) when (ex is JsonException or XmlException or ArgumentException)
        {
            notice.Text = "Invalid content";
            notice.ToolTipText = ex.Message;
            return false;
        }
    }

    public void RefreshSyntax()
    {
        // Stops a pending tick so an explicit call is not followed by a redundant one.
        parseTimer.Stop();
        var text = Editor.Text;
        var trimmed = text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        var json = contentType.Contains("json", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("{") || trimmed.StartsWith("[");
        // JSON wins when both kinds apply, so a json content type with text starting with "<" is
        // still handled as JSON.
        var xml = !json && (contentType.Contains("xml", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("<"));
        try
        {
            // The lexer is set before validation, so highlighting stays even when the content
            // proves invalid.
            Editor.Lexer = json ? jsonParser : xml ? xmlParser : null;
            var ranges = new List<QWhale.Common.IRange>();
            // The pretty result is discarded because the call only validates; a caught exception
            // skips to the catch, which clears folding.
            if (json || xml) WebServiceClient.Pretty(text, json ? "application/json" : "application/xml");
            if (json)
            {
                var stack = new Stack<Point>();
                // Brackets inside string literals are ignored, and escape keeps \" from ending the
                // string.
                bool inStr = false, escape = false;
                int line = 0, col = 0;
                foreach (var ch in text)
                {
                    if (inStr) { if (escape) escape = false; else if (ch == '\\') escape = true; else if (ch == '"') inStr = false; }
                    else if (ch == '"') inStr = true;
                    else if (ch is '{' or '[') stack.Push(new Point(col, line));
                    else if (ch is '}' or ']' && stack.Count > 0)
                    {
                        var open = stack.Pop();
                        if (open.Y < line) ranges.Add(new OutlineRange(open, new Point(col + 1, line), stack.Count, "…"));
                    }
                    // Line and column are zero-based, and '\r' counts as a column.
                    if (ch == '\n') { line++; col = 0; } else col++;
                }
            }
            else if (xml)
            {
                // DTDs are refused and no resolver is set, so no external entities are fetched
                // while outlining.
                using var reader = XmlReader.Create(new StringReader(text), new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
                var stack = new Stack<(Point Start, string Name)>();
                while (reader.Read())
                {
                    var info = (IXmlLineInfo)reader;
                    // Self-closing elements get no EndElement, so they are not pushed.
                    // LinePosition is one-based and points at the name after "<", so subtracting 2
                    // gives the zero-based column of "<"; "<a>" at line start has LinePosition 2,
                    // which gives column 0.
                    if (reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                        stack.Push((new Point(Math.Max(0, info.LinePosition - 2), info.LineNumber - 1), reader.Name));
                    else if (reader.NodeType == XmlNodeType.EndElement && stack.Count > 0)
                    {
                        var start = stack.Pop();
                        // For an end tag, LinePosition points at the name after "</", and adding
                        // the name length gives the column just past ">"; "</a>" at column 0 has
                        // LinePosition 3, which gives end column 4.
                        if (start.Start.Y < info.LineNumber - 1)
                            ranges.Add(new OutlineRange(start.Start, new Point(info.LinePosition + reader.Name.Length, info.LineNumber - 1), stack.Count, "<" + start.Name + "> … </" + start.Name + ">"));
                    }
                }
            }
            Editor.Outlining.SetOutlineRanges(ranges);
            // Plain text shows "Text" in the read-only viewer and "UTF-8" in the editable body.
            notice.Text = json ? "JSON" : xml ? "XML" : readOnly ? "Text" : "UTF-8";
            notice.ToolTipText = "";
        }
        catch (Exception ex) when (ex is JsonException or XmlException or ArgumentException)
        {
            // Invalid content removes all folding and shows the parser message in the tooltip.
            Editor.Outlining.UnOutline();
            notice.Text = "Invalid content";
            notice.ToolTipText = ex.Message;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is not in components, so it is disposed separately.
            parseTimer.Dispose();
            foreach (ToolStripItem item in toolbar.Items)
                using (item.Image) item.Image = null; // Mono lays the strip out again while it is disposed
            components.Dispose();
        }
        base.Dispose(disposing);
    }
}
