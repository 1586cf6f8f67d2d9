/*
 * Installs a staged set of simulator files into the application folder, relaunches the simulator
 * in a health-check mode and undoes the install if that launch never confirms startup. CloseParent
 * runs first: it asks a running simulator from the same folder to close and waits for it to exit.
 * ApplyAndRestart then prepares a journal and applies the stage while holding a named "Folder"
 * lock. It waits for the relaunched process to create a "healthy" file in the work folder. Any
 * failure after the journal exists triggers a rollback under the same lock.
 */
namespace CommunicationSimulatorUpdater;

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Result of a successful update: the completed journal, the ID of the relaunched simulator, and
/// any cleanup message from Prune.
/// </summary>
internal sealed class UpdateCompletion
{
    internal Journal Journal = null!;
    internal int RestartedProcessId;
    internal string? CleanupWarning;
}

/// <summary>Close, install, relaunch, and recover application files as one operation.</summary>
internal static class UpdateWorkflow
{
    /// <summary>
    /// Does nothing when there is no parent or it has already exited, and refuses a process whose
    /// executable is not the one in root. The linked source ends the wait on either caller
    /// cancellation or a two-minute limit; either one makes WaitForExitAsync throw
    /// OperationCanceledException.
    /// </summary>
    internal static async Task CloseParent(string root, Process? parent, CancellationToken token)
    {
        if (parent is null || parent.HasExited) return;
        var expected = Path.Combine(root, "CommunicationSimulator.exe");
        if (!string.Equals(parent.ProgramPath(), expected, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The running simulator does not match this folder.");
        if (!parent.CloseMainWindow())
            throw new IOException("Could not request a normal simulator close. Close it yourself and try again.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromMinutes(2));
        await parent.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
    }

    internal static async Task<UpdateCompletion> ApplyAndRestart(
        string root, string work, string stage, Inventory next)
    {
        // Declared outside the try so the catch can tell whether there is anything to roll back.
        Journal? journal = null;
        try
        {
            await Task.Run(() =>
            {
                using var mutex = Core.Lock(root, "Folder");
                try
                {
                    journal = Core.Prepare(root, work, stage, next);
                    Core.Apply(root, stage, journal, null);
                }
                finally
                {
                    // Released even when Prepare or Apply throws, so the rollback path can take
                    // the lock again.
                    mutex.ReleaseMutex();
                }
            }).ConfigureAwait(false);

            var start = new ProcessStartInfo(Path.Combine(root, "CommunicationSimulator.exe"))
            { WorkingDirectory = root, UseShellExecute = false };
            start.ArgumentList.Add("--update-health");
            start.ArgumentList.Add(journal!.Token);
            using var restarted = Process.Start(start)!;
            var ack = Path.Combine(work, "healthy");
            // Polls up to 300 times at 200 ms, about 60 seconds, and stops early once the file
            // appears or the new process exits.
            for (var i = 0; i < 300 && !File.Exists(ack) && !restarted.HasExited; i++)
                await Task.Delay(200).ConfigureAwait(false);
            if (!File.Exists(ack))
            {
                // A process that is still running without confirming is asked to close, given 30
                // seconds, then killed before the update is rolled back.
                if (!restarted.HasExited)
                {
                    restarted.CloseMainWindow();
                    using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    try { await restarted.WaitForExitAsync(wait.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException)
                    {
                        restarted.Kill();
                        await restarted.WaitForExitAsync().ConfigureAwait(false);
                    }
                }
                throw new IOException("The updated simulator did not confirm startup.");
            }

            journal.Phase = "complete";
            // The result is written before the journal file is deleted.
            Core.WriteJson(Path.Combine(work, "result.json"), journal);
            File.Delete(Core.JournalPath(root));
            string? warning;
            // A failed prune does not fail the update; its message is returned as a warning
            // instead.
            try { warning = Core.Prune(root, journal); } catch (Exception c) { warning = c.Message; }
            return new UpdateCompletion
            { Journal = journal, RestartedProcessId = restarted.Id, CleanupWarning = warning };
        }
        catch (Exception failure)
        {
            // A null journal means locking or Prepare failed, so the original exception is
            // rethrown unchanged.
            if (journal is null) throw;
            try
            {
                await Task.Run(() =>
                {
                    using var mutex = Core.Lock(root, "Folder");
                    try { Core.Rollback(root, journal); }
                    finally { mutex.ReleaseMutex(); }
                }).ConfigureAwait(false);
            }
            catch (Exception cleanup)
            {
                // The rollback itself failed, so both messages are reported and the original
                // failure is kept as the inner exception.
                throw new IOException(
                    $"Update stopped: {failure.Message}. Recovery is pending: {cleanup.Message}. " +
                    "Keep .updates and reopen the updater.", failure);
            }
            throw new IOException(
                $"Update stopped: {failure.Message}. Previous application files restored; " +
                "restart CommunicationSimulator.exe.", failure);
        }
    }
}
