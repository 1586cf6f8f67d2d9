using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;

[assembly: InternalsVisibleTo("CommunicationSimulator.Tests")]

namespace CommunicationSimulatorUpdater;

/// <summary>
/// The updater's start: <c>--root &lt;folder&gt; --parent &lt;pid&gt;</c>. Checks the signed feed named in
/// updater-settings.json, downloads and verifies a newer package, closes the running simulator, installs,
/// restarts it and reports the outcome; an interrupted update found on start is rolled back first.
/// </summary>
internal static class Program
{
    internal const string SettingsName = "updater-settings.json";

    private static int Main(string[] args)
    {
        try
        {
            string root = Path.GetFullPath(Option(args, "--root") ?? Path.Combine(AppContext.BaseDirectory, ".."));
            Process? parent = null;
            if (Option(args, "--parent") is string pid)
                try { parent = Process.GetProcessById(int.Parse(pid)); }
                catch (ArgumentException) { } // already closed
            using Mutex running = Core.Lock(root, "Update");
            try { Run(root, parent).GetAwaiter().GetResult(); }
            finally { running.ReleaseMutex(); }
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("Update failed: " + error.Message);
            return 1;
        }
    }

    private static async Task Run(string root, Process? parent)
    {
        if (File.Exists(Core.JournalPath(root)))
        {
            Journal pending = Core.ReadJson<Journal>(Core.JournalPath(root));
            using Mutex folder = Core.Lock(root, "Folder");
            try
            {
                if (Core.Previous(root)?.Token == pending.Token)
                    File.Delete(Core.JournalPath(root)); // it had completed
                else
                {
                    Core.Rollback(root, pending);
                    Console.WriteLine("An interrupted update was found: the previous application files are restored.");
                }
            }
            finally { folder.ReleaseMutex(); }
        }
        using JsonDocument settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, SettingsName)));
        string feed = settings.RootElement.GetProperty("feed").GetString()!;
        string publicKey = settings.RootElement.GetProperty("publicKey").GetString()!;
        Inventory installed = Core.ReadInventory(root);
        string work = Path.Combine(root, ".updates", "update-" + Guid.NewGuid().ToString("N"));
        string stage = Path.Combine(work, "stage");
        Directory.CreateDirectory(work);
        Inventory next;
        try
        {
            Console.WriteLine($"Installed version {installed.Version}. Checking {feed}");
            string envelope = Path.Combine(work, "release.json");
            await Core.Download(feed, envelope, 0, 131072, CancellationToken.None);
            Release release = Core.VerifyRelease(File.ReadAllBytes(envelope), publicKey);
            if (Core.VersionOf(release.Version) <= Core.VersionOf(installed.Version))
            {
                Console.WriteLine($"No newer version is available (the feed offers {release.Version}).");
                Core.DeletePlainTree(work);
                return;
            }
            Console.WriteLine($"Downloading version {release.Version} ({release.SizeBytes} bytes)");
            string zip = Path.Combine(work, "package.zip");
            await Core.Download(release.DownloadUrl, zip, release.SizeBytes, 512L * 1024 * 1024,
                CancellationToken.None, new ConsoleProgress());
            next = Core.Extract(zip, stage, release);
            Console.WriteLine("Package verified. Closing the running simulator.");
            await UpdateWorkflow.CloseParent(root, parent, CancellationToken.None);
        }
        catch
        {
            try { Core.DeletePlainTree(work); } catch (IOException) { }
            throw;
        }
        Console.WriteLine("Installing.");
        UpdateCompletion done = await UpdateWorkflow.ApplyAndRestart(root, work, stage, next);
        Console.WriteLine($"Updated to version {next.Version}; the simulator restarted (process {done.RestartedProcessId}).");
        if (!string.IsNullOrEmpty(done.CleanupWarning))
            Console.WriteLine("Cleanup warning: " + done.CleanupWarning);
    }

    private static string? Option(string[] args, string name)
    {
        int index = Array.IndexOf(args, name);
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    /// <summary>Prints each new progress line once.</summary>
    private sealed class ConsoleProgress : IProgress<string>
    {
        private string? last;

        public void Report(string value)
        {
            if (value != last)
                Console.WriteLine(last = value);
        }
    }
}
