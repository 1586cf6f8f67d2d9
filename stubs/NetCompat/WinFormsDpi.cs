// Stand-in: Mono's System.Windows.Forms has no Control.DeviceDpi, Control.DpiChangedAfterParent or Form.DpiChanged
// (a method that uses them fails with MissingMethodException). These use them where the runtime has them; on Mono the
// DPI is the screen's and never changes, so no change event is hooked.
using System.Runtime.CompilerServices;

namespace System.Windows.Forms
{
    public static class WinFormsDpiExtensions
    {
        private static readonly bool Mono = Type.GetType("Mono.Runtime") != null;

        extension(Control control)
        {
            /// <summary>The control's DPI (DeviceDpi), or on Mono the screen DPI (96 before the handle exists).</summary>
            public int CurrentDpi => !Mono ? DeviceDpi(control) : control.IsHandleCreated ? ScreenDpi(control) : 96;

            public void WhenDpiChangedAfterParent(EventHandler handler) { if (!Mono) HookAfterParent(control, handler); }
        }

        extension(Form form)
        {
            public void WhenDpiChanged(EventHandler handler) { if (!Mono) HookForm(form, handler); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)] private static int DeviceDpi(Control control) => control.DeviceDpi;
        [MethodImpl(MethodImplOptions.NoInlining)] private static void HookAfterParent(Control control, EventHandler handler) => control.DpiChangedAfterParent += handler;
        [MethodImpl(MethodImplOptions.NoInlining)] private static void HookForm(Form form, EventHandler handler) => form.DpiChanged += (sender, e) => handler(sender, e);

        private static int ScreenDpi(Control control)
        {
            using (var graphics = control.CreateGraphics()) return (int)Math.Round(graphics.DpiX);
        }
    }
}
