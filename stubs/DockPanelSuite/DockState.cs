// Stand-in for DockPanelSuite (WeifenLuo.WinFormsUI.Docking): DockState, IDockContent and DeserializeDockContent.
namespace WeifenLuo.WinFormsUI.Docking
{
    /// <summary>Where a content is shown: the document area, a side area, or hidden.</summary>
    public enum DockState { Unknown, Float, Document, DockTop, DockLeft, DockBottom, DockRight, Hidden }

    /// <summary>A content a DockPanel holds (DockContent).</summary>
    public interface IDockContent
    {
        DockContentHandler DockHandler { get; }
    }

    /// <summary>Returns the content for a persist string saved by DockPanel.SaveAsXml, or null to skip it.</summary>
    public delegate IDockContent DeserializeDockContent(string persistString);
}
