/*
 * Guards the portable application folder around updates. Launch copies the Updater folder into a
 * fresh helper folder under .updates and starts that copy. StartupAllowed decides whether the app
 * may run, letting a health-check run through only when its token matches pending.json.
 * ConfirmStartup then marks that run healthy in the update's work folder. RejectLinks is used by
 * all three to refuse linked folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;

namespace CommunicationSimulator
{
    internal static class PortableUpdater
    {
        internal static void Launch(IWin32Window owner)
        {
            try
            {
                var root = FolderInstanceGuard.ExecutableDirectory();
                var source = Path.Combine(root, "Updater");
                if (!File.Exists(Path.Combine(source, "CommunicationSimulatorUpdater.exe"))) throw new IOException("The separate updater is missing. Extract a complete newer portable package from https://obreren.com/communicationsimulator/.");
                var helper = Path.Combine(root, ".updates", "helper-" + Guid.NewGuid().ToString("N"));
                // The helper folder does not exist yet; RejectLinks skips missing components and
                // still checks its existing parents.
                RejectLinks(root); RejectLinks(helper); Directory.CreateDirectory(helper);
                foreach (var path in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                {
                    RejectLinks(path); var target = Path.Combine(helper, Path.GetRelativePath(source, path));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(path, target);
                }
                // The copy in the helper folder is started, not the file in Updater, with the app
                // root and this process id.
                Process.Start(new ProcessStartInfo(Path.Combine(helper, "CommunicationSimulatorUpdater.exe")) { UseShellExecute = false, WorkingDirectory = root, ArgumentList = { "--root", root, "--parent", Process.GetCurrentProcess().Id.ToString() } });
            }
            catch (Exception error) { MessageBox.Show(owner, error.Message, "Check for update", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }
        static void RejectLinks(string path)
        {
            // Walks from the full path up to the volume root and fails on the first existing
            // component marked as a reparse point, such as a symbolic link or junction.
            for (var item = Path.GetFullPath(path); item != null; item = Path.GetDirectoryName(item))
            {
                if (!Directory.Exists(item) && !File.Exists(item)) continue;
                if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Automatic updates do not support linked application folders.");
            }
        }
        internal static bool StartupAllowed(string[] args)
        {
            var root = FolderInstanceGuard.ExecutableDirectory();
            var updates = Path.Combine(root, ".updates"); var pending = Path.Combine(updates, "pending.json");
            try { RejectLinks(pending); }
            catch (IOException error) { MessageBox.Show(error.Message, "Communication Simulator", MessageBoxButtons.OK, MessageBoxIcon.Information); return false; }
            // A health-check run has the flag at index 1 and the token at index 2; it may start
            // only if pending.json is in the awaiting-startup phase with the same token, and any
            // read or parse failure refuses it.
            if (args.Length == 3 && args[1] == "--update-health" && File.Exists(pending))
            {
                try
                {
                    using var document = JsonDocument.Parse(File.ReadAllText(pending));
                    return document.RootElement.GetProperty("phase").GetString() == "awaiting-startup" && document.RootElement.GetProperty("token").GetString() == args[2];
                }
                catch { return false; }
            }
            var identity = FolderInstanceGuard.FolderIdentity(root);
            using var locked = new Mutex(false, @"Global\CommunicationSimulator.Update." + identity);
            // A zero-wait acquire tests whether another process holds the update lock; an
            // abandoned mutex still gives this thread ownership, so it counts as free.
            bool owned; try { owned = ProcessLock.Free("CommunicationSimulator.Update." + identity) && locked.WaitOne(0); } catch (AbandonedMutexException) { owned = true; } // Mono: named mutexes are process-local
            // Ownership is released at once; the lock is only tested, not held while the app runs.
            if (owned) locked.ReleaseMutex();
            // Outside a health-check run, any pending.json blocks startup even when the lock is
            // free.
            if (!owned || File.Exists(pending))
            {
                MessageBox.Show("An update is running or recovery is pending. Use the separate updater in the Updater folder to finish or restore the previous files.", "Communication Simulator", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            return true;
        }
        internal static void ConfirmStartup()
        {
            var args = Environment.GetCommandLineArgs();
            if (args.Length != 3 || args[1] != "--update-health") return;
            // The trailing separator keeps a sibling folder whose name starts with .updates from
            // passing the prefix check below.
            var root = Path.GetFullPath(Path.Combine(FolderInstanceGuard.ExecutableDirectory(), ".updates")) + Path.DirectorySeparatorChar;
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "pending.json")));
            // A token that does not match returns without writing; a missing pending.json makes
            // ReadAllText throw to the caller.
            if (document.RootElement.GetProperty("token").GetString() != args[2]) return;
            var work = Path.GetFullPath(document.RootElement.GetProperty("work").GetString()!);
            if (!work.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid update health location.");
            RejectLinks(work); File.WriteAllText(Path.Combine(work, "healthy"), args[2]);
        }
    }
}
