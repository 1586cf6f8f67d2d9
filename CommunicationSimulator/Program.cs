namespace CommunicationSimulator
{
    internal static class Program
    {
        /// <summary>The program's entry point: the main window, after the web sniffer restart and updater checks.</summary>
        [STAThread]
        static void Main()
        {
            var args = Environment.GetCommandLineArgs();
            if (!WebSnifferRestart.Handle(args)) return;
            if (!PortableUpdater.StartupAllowed(args)) return;
            Application.EnableVisualStyles();
            var form = new ChromeForm();
            form.Shown += (_, _) => PortableUpdater.ConfirmStartup();
            CloseOnSigterm(form);
            if (Type.GetType("Mono.Runtime") != null) OpenSplitButtonMenus(form);
            Application.Run(form);
        }

        /// <summary>Mono looks for a split button's arrow at the toolbar's top (DropDownButtonBounds has Y 0), so on the
        /// second row of a wrapped toolbar (Windows, Help) the arrow did nothing: open the menu there.</summary>
        static void OpenSplitButtonMenus(Control parent)
        {
            foreach (Control child in parent.Controls) OpenSplitButtonMenus(child);
            if (parent is ToolStrip strip)
                foreach (var split in strip.Items.OfType<ToolStripSplitButton>())
                    split.MouseUp += (_, e) => { if (!split.ButtonBounds.Contains(e.Location) && !split.DropDownButtonBounds.Contains(e.Location)) split.ShowDropDown(); };
        }

        /// <summary>On Mono the updater's Process.CloseMainWindow sends SIGTERM: close the window normally then.</summary>
        static void CloseOnSigterm(Form form)
        {
            var signal = Type.GetType("Mono.Unix.UnixSignal, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            if (signal == null) return;
            var sigterm = (WaitHandle)Activator.CreateInstance(signal, Enum.Parse(signal.Assembly.GetType("Mono.Unix.Native.Signum"), "SIGTERM"));
            new Thread(() => { if (sigterm.WaitOne()) form.BeginInvoke((Action)form.Close); }) { IsBackground = true }.Start();
        }
    }
}
