using System.Windows.Forms;

namespace CommunicationSimulator
{
    /// <summary>
    /// A tool strip button that can carry data bindings (e.g. "Checked" to a setting); .NET Framework tool strip
    /// items have no DataBindings of their own.
    /// </summary>
    public class ToolStripButton_Ext : ToolStripButton, IBindableComponent
    {
        #region Fields
        private ControlBindingsCollection mDataBindings;
        private BindingContext mBindingContext;
        #endregion

        #region Properties
        public ControlBindingsCollection DataBindings => mDataBindings ??= new ControlBindingsCollection(this);

        public BindingContext BindingContext
        {
            get => mBindingContext ??= new BindingContext();
            set => mBindingContext = value;
        }
        #endregion
    }
}
