using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace CommunicationSimulator
{
    /// <summary>The settings window: a property grid the main window fills with the simulator settings.</summary>
    public class PropertyDockableWindow : DockContent
    {
        public readonly PropertyGrid Properties = new PropertyGrid { Dock = DockStyle.Fill };

        public PropertyDockableWindow()
        {
            Text = "Properties";
            HideOnClose = true;
            ClientSize = new Size(360, 600);
            Controls.Add(Properties);
            // Mono's PropertyGrid does not follow TypeDescriptor.Refresh (per-instance browsable/read-only changes) as .NET's does.
            RefreshEventHandler refreshed = e => { if (e.ComponentChanged != null && e.ComponentChanged == Properties.SelectedObject) Properties.Refresh(); };
            TypeDescriptor.Refreshed += refreshed;
            Disposed += (sender, e) => TypeDescriptor.Refreshed -= refreshed;
        }

        /// <summary>Shows the current values of the selected object again.</summary>
        public void refreshGrid() => Properties.Refresh();
    }
}
