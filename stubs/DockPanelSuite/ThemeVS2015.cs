// Stand-in for DockPanelSuite's ThemeVS2015 namespace: the program only names it in a using; no theme is applied.
namespace WeifenLuo.WinFormsUI.Docking.ThemeVS2015
{
    /// <summary>Placeholder so the namespace exists.</summary>
    public static class ThemeVS2015Info
    {
    }
}
