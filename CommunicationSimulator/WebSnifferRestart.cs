/*
 * Startup handshake for the elevated restart. It checks the arguments, signals readiness through
 * named events, waits for go or cancel, and then waits for the parent process to exit.
 */
using System.Diagnostics;
namespace CommunicationSimulator;

internal static class WebSnifferRestart
{
    public static bool Handle(string[] args)
    {
        // Ordinary launches lack the flag and continue with true.
        if (args.Length < 2 || args[1] != "--web-sniffer-restart") return true;
        if (args.Length != 5 || !int.TryParse(args[2], out int parent) || args[3] != WebHttpClient.WebSnifferState.UserSid || !Guid.TryParseExact(args[4], "N", out var nonce) || !WebHttpClient.WebSnifferState.Elevated)
        {
            MessageBox.Show("Web Sniffer requires elevated restart under the same Windows user. The original program was left open.", "Web Sniffer");
            return false;
        }
        try
        {
            using var ready = EventWaitHandle.OpenExisting("Local\\WebSniffer.Ready." + args[4]);
            using var go = EventWaitHandle.OpenExisting("Local\\WebSniffer.Go." + args[4]);
            using var cancel = EventWaitHandle.OpenExisting("Local\\WebSniffer.Cancel." + args[4]);
            ready.Set();
            // Any result other than index 0 aborts, including cancel and the 90-second timeout.
            if (WaitHandle.WaitAny(new WaitHandle[] { go, cancel }, 90000) != 0) return false;
            // GetProcessById throws ArgumentException when the parent has already exited, which
            // counts as success.
            try { using var old = Process.GetProcessById(parent); if (!old.WaitForExit(15000)) return false; }
            catch (ArgumentException) { /* already exited */ }
            return true;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Web Sniffer restart"); return false; }
    }
}
