namespace Common
{
    /// <summary>
    /// Enables controls and tool strip items from any thread by marshalling to the owner's UI thread.
    /// </summary>
    public static class ThreadHelpers
    {
        public static void EnableToolStripItem(Control owner, ToolStripItem item, bool enabled)
        {
            if (owner.InvokeRequired) owner.BeginInvoke((MethodInvoker)(() => item.Enabled = enabled));
            else item.Enabled = enabled;
        }

        public static void EnableControl(Control owner, Control control, bool enabled)
        {
            if (owner.InvokeRequired) owner.BeginInvoke((MethodInvoker)(() => control.Enabled = enabled));
            else control.Enabled = enabled;
        }
    }
}
