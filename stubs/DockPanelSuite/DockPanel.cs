// Stand-in for DockPanelSuite's DockPanel (WeifenLuo.WinFormsUI.Docking, not served by NuGet here).
// A Control with a tabbed document area filling the centre and tabbed side areas (left, right, top, bottom) behind
// splitters; a side area shows only while it holds a visible content. SaveAsXml/LoadFromXml keep the layout as the
// persist string, dock state and hidden flag of each content. Floating windows are not supported (no caller floats).
using System.Collections.ObjectModel;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace WeifenLuo.WinFormsUI.Docking
{
    public class DockPanel : Control
    {
        #region Fields
        readonly List<IDockContent> mContents = new List<IDockContent>();
        readonly Dictionary<DockState, DockPane> mPanes = new Dictionary<DockState, DockPane>();
        readonly Dictionary<DockState, Splitter> mSplitters = new Dictionary<DockState, Splitter>();
        // Size of each side area: a fraction of the panel when <= 1, else pixels.
        readonly Dictionary<DockState, double> mPortions = new Dictionary<DockState, double>
        {
            [DockState.DockLeft] = 0.25, [DockState.DockRight] = 0.25, [DockState.DockTop] = 0.25, [DockState.DockBottom] = 0.25,
        };
        #endregion

        public DockPanel()
        {
            Contents = new ReadOnlyCollection<IDockContent>(mContents);
            // Docking runs from the last added control to the first: sides first, each splitter inside its side, the document area last.
            Controls.Add(mPanes[DockState.Document] = new DockPane(this, DockState.Document) { Dock = DockStyle.Fill });
            foreach (var (state, dock) in new[] { (DockState.DockLeft, DockStyle.Left), (DockState.DockRight, DockStyle.Right), (DockState.DockBottom, DockStyle.Bottom), (DockState.DockTop, DockStyle.Top) })
            {
                var splitter = new Splitter { Dock = dock, Visible = false };
                splitter.SplitterMoved += (s, e) => mPortions[state] = mPortions[state] > 1 || Extent(state) == 0 ? SideSize(state) : SideSize(state) / (double)Extent(state);
                Controls.Add(mSplitters[state] = splitter);
                Controls.Add(mPanes[state] = new DockPane(this, state) { Dock = dock, Visible = false });
            }
        }

        #region Properties
        /// <summary>Every content attached to this panel, shown or hidden.</summary>
        public IReadOnlyList<IDockContent> Contents { get; }

        /// <summary>Width of the right area: a fraction of the panel when <= 1, else pixels.</summary>
        public double DockRightPortion
        {
            get => mPortions[DockState.DockRight];
            set { mPortions[DockState.DockRight] = value; ApplySizes(); }
        }
        #endregion

        #region Layout
        internal DockPane PaneFor(DockState state) => mPanes.TryGetValue(state, out var pane) ? pane : mPanes[DockState.Document];

        internal void Attach(IDockContent content) { if (!mContents.Contains(content)) mContents.Add(content); }

        internal void Detach(IDockContent content) => mContents.Remove(content);

        /// <summary>Shows each side area (and its splitter) only while it has tabs.</summary>
        internal void UpdatePanes()
        {
            foreach (var pair in mSplitters)
                pair.Value.Visible = mPanes[pair.Key].Visible = mPanes[pair.Key].TabCount > 0;
        }

        int Extent(DockState state) => state == DockState.DockLeft || state == DockState.DockRight ? Width : Height;

        int SideSize(DockState state) => state == DockState.DockLeft || state == DockState.DockRight ? mPanes[state].Width : mPanes[state].Height;

        void ApplySizes()
        {
            foreach (var pair in mPortions)
            {
                int size = (int)(pair.Value <= 1 ? Extent(pair.Key) * pair.Value : pair.Value);
                if (pair.Key == DockState.DockLeft || pair.Key == DockState.DockRight) mPanes[pair.Key].Width = size; else mPanes[pair.Key].Height = size;
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            ApplySizes();
            base.OnSizeChanged(e);
        }

        /// <summary>Disposes every content it holds: shown ones go with the control tree, hidden ones are in none.</summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing) foreach (var content in mContents.OfType<Form>().ToList()) content.Dispose();
        }
        #endregion

        #region Save and load
        public void SaveAsXml(string fileName) => SaveAsXml(fileName, Encoding.UTF8);

        public void SaveAsXml(string fileName, Encoding encoding)
        {
            var root = new XElement("DockPanel", new XAttribute("DockRightPortion", DockRightPortion),
                mContents.OfType<DockContent>().Select(content => new XElement("Content",
                    new XAttribute("PersistString", content.PersistString),
                    new XAttribute("DockState", content.VisibleState),
                    new XAttribute("IsHidden", content.IsHidden),
                    new XAttribute("IsActive", !content.IsHidden && content.Pane?.ActiveContent == content))));
            using (var writer = XmlWriter.Create(fileName, new XmlWriterSettings { Encoding = encoding, Indent = true }))
                new XDocument(root).Save(writer);
        }

        public void LoadFromXml(string fileName, DeserializeDockContent deserializeContent)
        {
            using (var stream = File.OpenRead(fileName))
                LoadFromXml(stream, deserializeContent);
        }

        /// <summary>Asks the delegate for each saved persist string and shows the content in its saved state (null is skipped).</summary>
        public void LoadFromXml(Stream stream, DeserializeDockContent deserializeContent)
        {
            var root = XDocument.Load(stream).Root;
            if (root.Attribute("DockRightPortion") is XAttribute portion) DockRightPortion = (double)portion;
            var active = new List<DockContent>();
            foreach (var element in root.Elements("Content"))
            {
                if (!(deserializeContent((string)element.Attribute("PersistString")) is DockContent content)) continue;
                var state = (DockState)Enum.Parse(typeof(DockState), (string)element.Attribute("DockState"));
                if ((bool)element.Attribute("IsHidden") || state == DockState.Unknown)
                    content.RestoreHidden(this, state);
                else
                {
                    content.Show(this, state);
                    if ((bool?)element.Attribute("IsActive") == true) active.Add(content);
                }
            }
            active.ForEach(content => content.Activate());
        }
        #endregion
    }
}
