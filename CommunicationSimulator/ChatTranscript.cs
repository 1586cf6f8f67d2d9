/*
 * Chat transcript rendered as HTML in a WebBrowser control. Messages collect in a list, and Flush
 * appends only those not yet in the page. It keeps the view pinned to the bottom when the reader
 * was already there, and waits while a batch is open or the page is still loading. An activity
 * line always follows the last message. After the page loads, a native drop target is registered
 * on the browser's child windows, so files dropped on the chat are raised through FilesDropped,
 * gated by CanDropFiles.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;
using System.Text;
using System.Text.RegularExpressions;

namespace CommunicationSimulator;

internal sealed class ChatTranscript : WebBrowser
{
    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(IntPtr parent, EnumWindow callback, IntPtr parameter);
    private delegate bool EnumWindow(IntPtr handle, IntPtr parameter);
    [DllImport("ole32.dll")] private static extern int RevokeDragDrop(IntPtr handle);
    [DllImport("ole32.dll")] private static extern int RegisterDragDrop(IntPtr handle, INativeDropTarget target);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint DragQueryFile(IntPtr drop, uint index, StringBuilder? name, uint size);
    [DllImport("ole32.dll")] private static extern void ReleaseStgMedium(ref STGMEDIUM medium);

    [Guid("00000122-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    private interface INativeDropTarget
    {
        /// <summary>
        /// PreserveSig makes each method return its HRESULT directly; 0 means success.
        /// </summary>
        [PreserveSig] int DragEnter(IDataObject data, uint keys, long point, ref uint effect);
        [PreserveSig] int DragOver(uint keys, long point, ref uint effect);
        [PreserveSig] int DragLeave();
        [PreserveSig] int Drop(IDataObject data, uint keys, long point, ref uint effect);
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    private sealed class FileDropTarget : INativeDropTarget
    {
        private readonly ChatTranscript owner;
        private bool files;

        public FileDropTarget(ChatTranscript owner) => this.owner = owner;
        /// <summary>
        /// Requests the format that Drop later reads with DragQueryFile, as a global memory handle.
        /// </summary>
        private static FORMATETC Format() => new() { cfFormat = 15, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = TYMED.TYMED_HGLOBAL };
        /// <summary>
        /// Checks once per drag whether that format is offered; DragOver reuses the answer.
        /// </summary>
        public int DragEnter(IDataObject data, uint keys, long point, ref uint effect)
        { var format = Format(); files = data.QueryGetData(ref format) == 0; return DragOver(keys, point, ref effect); }
        /// <summary>
        /// A nonzero effect accepts the drop only when files are present and CanDropFiles returns
        /// true; 0 refuses it.
        /// </summary>
        public int DragOver(uint keys, long point, ref uint effect)
        { effect = files && (owner.CanDropFiles?.Invoke() ?? false) ? 1u : 0u; return 0; }
        public int DragLeave() { files = false; return 0; }
        public int Drop(IDataObject data, uint keys, long point, ref uint effect)
        {
            effect = 0;
            if (!files || owner.CanDropFiles?.Invoke() != true) return 0;
            try
            {
                var format = Format(); STGMEDIUM medium;
                data.GetData(ref format, out medium);
                try
                {
                    // Passing index uint.MaxValue makes DragQueryFile return the file count
                    // instead of a name.
                    uint count = ChatTranscript.DragQueryFile(medium.unionmember, uint.MaxValue, null, 0);
                    // Six or more files throw, and the catch below shows the message, so nothing
                    // is attached.
                    if (count > 5) throw new ArgumentException("Attach at most five reference files.");
                    string[] names = new string[count];
                    for (uint i = 0; i < count; i++)
                    {
                        // Each name's length is queried first, and one is added for the
                        // terminating null.
                        var builder = new StringBuilder(checked((int)ChatTranscript.DragQueryFile(medium.unionmember, i, null, 0) + 1));
                        ChatTranscript.DragQueryFile(medium.unionmember, i, builder, (uint)builder.Capacity);
                        names[i] = builder.ToString();
                    }
                    owner.FilesDropped?.Invoke(names);
                    effect = 1;
                }
                finally { ChatTranscript.ReleaseStgMedium(ref medium); }
            }
            catch (Exception e) { MessageBox.Show(owner, e.Message, "Attach files"); }
            files = false;
            return 0;
        }
    }

    /// <summary>
    /// Holds every added message; rendered counts how many are already in the page.
    /// </summary>
    private readonly List<(string Who, string Body)> messages = [];
    private int rendered;
    private bool ready, batching;
    private string activityText = "";
    private int activityPhase;
    public Func<bool>? CanDropFiles;
    private FileDropTarget? fileDropTarget;
    private int fileDropRegistrations;
    public event Action<string[]>? FilesDropped;

    public ChatTranscript()
    {
        AllowWebBrowserDrop = false;
        IsWebBrowserContextMenuEnabled = false;
        ScriptErrorsSuppressed = true;
        WebBrowserShortcutsEnabled = true;
        // Once the page exists, queued messages and the pending activity are written and the drop
        // target is installed.
        DocumentCompleted += (_, _) => { ready = true; Flush(); SetActivity(activityText, activityPhase); InstallFileDrop(); };
        DocumentText = "<!doctype html><html><head><meta http-equiv='X-UA-Compatible' content='IE=edge'><meta charset='utf-8'><style>html,body{margin:0;background:#f7f8fa;color:#25303b;font:14px 'Segoe UI',sans-serif;}body{padding:18px;}.row{margin:0 0 16px;overflow:hidden;} .bubble{max-width:82%;padding:12px 16px;border-radius:16px;background:#e5e7eb;float:left;}.user{float:right;background:#1769c2;color:white;}.body{white-space:pre-wrap;word-wrap:break-word;}a{color:#1557a0;} .user a{color:white;}</style></head><body></body></html>";
    }

    public override string Text
    {
        // Plain-text transcript built from messages, each as sender, body and a blank line;
        // assignments are ignored.
        get => String.Concat(messages.Select(m => m.Who + "\r\n" + m.Body + "\r\n\r\n"));
        set { }
    }

    private void InstallFileDrop()
    {
        fileDropTarget ??= new FileDropTarget(this);
        fileDropRegistrations = 0;
        // Browser content lives in child windows, so each window's drop registration is revoked
        // and replaced; the counter records successful registrations.
        EnumChildWindows(Handle, (handle, _) => { RevokeDragDrop(handle); if (RegisterDragDrop(handle, fileDropTarget) == 0) fileDropRegistrations++; return true; }, IntPtr.Zero);
    }

    public void SetActivity(string text, int phase = 0)
    {
        if (IsDisposed) return;
        // Moves calls from other threads onto the UI thread before the document is touched.
        if (InvokeRequired) { BeginInvoke(() => SetActivity(text, phase)); return; }
        activityText = text ?? "";
        activityPhase = phase;
        // Text and phase are stored first, so DocumentCompleted can show them after the page
        // loads.
        if (!ready || Document?.Body == null) return;
        var root = Document.GetElementsByTagName("html")[0];
        // Being within 80 pixels of the bottom counts as following the chat; only then does the
        // view scroll.
        bool atBottom = root.ScrollRectangle.Height - root.ScrollTop <= ClientSize.Height + 80;
        var activity = Document.GetElementById("activity");
        if (activity == null) { activity = Document.CreateElement("div"); activity.Id = "activity"; Document.Body.AppendChild(activity); }
        activity.Style = "clear:both;color:#687583;padding:4px 16px 18px;font-style:italic;display:" + (activityText.Length == 0 ? "none" : "block");
        // The phase adds that many dots: text "Working" with phase 3 shows "Working...".
        activity.InnerText = activityText + (activityText.Length > 0 && phase > 0 ? new string('.', phase) : "");
        if (atBottom && activityText.Length > 0) activity.ScrollIntoView(false);
    }

    public void Add(string who, string body)
    {
        messages.Add((who, body));
        Flush();
    }

    public void BeginBatch() => batching = true;
    public void EndBatch() { batching = false; Flush(); }

    public void Clear()
    {
        messages.Clear();
        rendered = 0;
        // Wiping the body also removes the activity element, and the next SetActivity creates it
        // again.
        if (ready && Document?.Body != null) Document.Body.InnerHtml = "";
    }

    private void Flush()
    {
        if (batching || !ready || Document?.Body == null) return;
        var root = Document.GetElementsByTagName("html")[0];
        // An empty page, or a reader within 80 pixels of the bottom, keeps auto-scrolling to the
        // newest message.
        bool atBottom = rendered == 0 || root.ScrollRectangle.Height - root.ScrollTop <= ClientSize.Height + 80;
        HtmlElement? last = null;
        while (rendered < messages.Count)
        {
            var item = messages[rendered++];
            var row = Document.CreateElement("div"); row.SetAttribute("className", "row");
            var bubble = Document.CreateElement("div"); bubble.SetAttribute("className", item.Who == "You" ? "bubble user" : "bubble");
            var body = Document.CreateElement("div"); body.SetAttribute("className", "body");
            // The body is HTML-encoded first. Then http and https URLs become links when IsWebUrl
            // accepts the decoded URL, with the href encoded again.
            body.InnerHtml = Regex.Replace(WebUtility.HtmlEncode(item.Body), @"https?://[^\s<>""']+", match =>
            {
                string link = WebUtility.HtmlDecode(match.Value);
                return AiProviderClient.IsWebUrl(link) ? $"<a href=\"{WebUtility.HtmlEncode(link)}\">{match.Value}</a>" : match.Value;
            });
            bubble.AppendChild(body); row.AppendChild(bubble); Document.Body.AppendChild(row); last = row;
        }
        var activity = Document.GetElementById("activity");
        // Appending it again moves the existing activity line below the new messages.
        if (activity != null) Document.Body.AppendChild(activity);
        if (atBottom) last?.ScrollIntoView(false);
    }
}
