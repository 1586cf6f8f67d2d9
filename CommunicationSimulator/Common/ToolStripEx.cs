using System.ComponentModel;
using System.Windows.Forms;

namespace Common
{
    /// <summary>
    /// This class extends the Windows Forms <see cref="System.Windows.Forms.ToolStrip"/> class.
    /// </summary>
    public class ToolStripEx : ToolStrip
    {
        private bool clickThrough = true;

        [DefaultValue(true)]
        public bool ClickThrough
        {
            get { return clickThrough; }
            set { clickThrough = value; }
        }

        /*
        * Allow the tool strip to work when its parent form is inactive
        * by indicating that the tool strip is transparent to mouse clicks
        * when the form is inactive.
        */
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);

            if (clickThrough && (m.Msg == NativeConstants.WM_MOUSEACTIVATE) && (m.Result == (nint)NativeConstants.MA_ACTIVATEANDEAT))
            {
                m.Result = (nint)NativeConstants.MA_ACTIVATE;
            }
          }
    }

    /*
     * This constant mirrors the C/C++ definition for Win32-based
     * applications, and is used for translating Win32 messages.
     * If you're not familiar with this type of programming, you
     * might be unfamiliar with constants.  Constants are one of the
     * most fundamental and important parts of programming.  They are
     * simply a named value.  The name is paired with a value, which
     * can then be used in your programming instead of using the numeric
     * value.
     */
    internal sealed class NativeConstants
    {
        // This constant defines behavior when a WM_MOUSEACTIVATE
        // message is generated on a deactivated form.
        internal const uint WM_MOUSEACTIVATE = 0x0021;

        // This constant defines behavior for the response to the
        // WM_MOUSEACTIVATE message for the parent form being activated
        // by the click, followed by allowing the left-mouse down message
        // to pass through to the form.
        internal const uint MA_ACTIVATE = 1;

        // This constant defines behavior for the response to the
        // WM_MOUSEACTIVATE message for the parent form being activated
        // by the click, and then eating the resulting left-mouse
        // down message.
        internal const uint MA_ACTIVATEANDEAT = 2;

        // This constant defines behavior for the response to the
        // WM_MOUSEACTIVATE message for the parent form not being activated
        // by the click, followed by allowing the left-mouse down message
        // to pass through to the form.
        internal const uint MA_NOACTIVATE = 3;

        // This constant defines behavior for the response to the
        // WM_MOUSEACTIVATE message for the parent form not being activated
        // by the click, then eating the left-mouse down message.
        internal const uint MA_NOACTIVATEANDEAT = 4;

        private NativeConstants() { }
    }
}
