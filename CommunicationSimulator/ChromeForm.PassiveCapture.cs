/*
 * Routes captured traffic into the form's passive Modbus decoder and restarts the program elevated
 * for the web sniffer. Chunks reach the decoder only while the form's capture flag reads 1. Serial
 * data from the primary capture is fed as channel 1, serial data from the secondary capture as
 * channel 2, and any other primary source is passed whole as TCP. The elevated restart launches a
 * second copy through the runas verb and coordinates with it through three session-local named
 * events built from one random token. After that copy acknowledges, this form closes itself, and
 * the cancel event is raised if the close does not complete.
 */
using Common_DataTypes;
using CommunicationSimulator.OpcUa;
using CommunicationSimulator.Sniffing;
using System.Windows.Forms;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using WeifenLuo.WinFormsUI.Docking;
using Common;
using WebHttpClient;
using Panel = System.Windows.Forms.Panel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.ReadingOrderDetector;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace CommunicationSimulator
{
    public partial class ChromeForm : Form
    {
        private sealed partial class ChromeModbusMenu
        {
            internal void FeedPrimaryCapture(PassiveCaptureChunk chunk)
            {
                // The flag and the decoder are both read with Volatile.Read and captured once, so
                // a null decoder (not running, or not created) makes both feeds below do nothing.
                ModbusPassiveDecoder decoder = Volatile.Read(ref form.passiveCaptureRunning) == 1 ? Volatile.Read(ref form.passiveModbus) : null;
                // Only the exact source string "serial" takes the serial path, and every other
                // source is treated as TCP.
                if (chunk.Source == "serial")
                {
                    decoder?.FeedSerial(1, chunk.CopyBytes(), chunk.Utc);
                }
                else
                {
                    decoder?.FeedTcp(chunk);
                }
            }

            /// <summary>
            /// The secondary capture is always decoded as serial channel 2, whatever its chunk
            /// source says.
            /// </summary>
            internal void FeedSecondaryCapture(PassiveCaptureChunk chunk)
            {
                if (Volatile.Read(ref form.passiveCaptureRunning) == 1)
                {
                    Volatile.Read(ref form.passiveModbus)?.FeedSerial(2, chunk.CopyBytes(), chunk.Utc);
                }
            }

            internal void MenuClick(object sender, EventArgs args)
            {
                form.ShowModbusSniffer();
            }

            internal void PollTick(object sender, EventArgs args)
            {
                form.DrainPassiveModbus();
            }

            internal void OwnerClosing(object sender, EventArgs args)
            {
                form.StopPassiveModbus();
                // Capture is stopped before the poll object, sniffer window and menu image are
                // disposed.
                form.passivePoll.Dispose(); form.modbusSnifferWindow?.Dispose(); menu.Image?.Dispose();
            }
        }

        private async void RestartWebSnifferElevated()
        {
            try
            {
                ElevatedRestartHandshake handshake = new ElevatedRestartHandshake();
                string processPath = Environment.ProcessPath;
                // Only a process file named CommunicationSimulator, compared without its extension
                // and ignoring case, may relaunch itself, because the same executable path is
                // started again below.
                if (!string.Equals(Path.GetFileNameWithoutExtension(processPath), "CommunicationSimulator", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Use CommunicationSimulator.exe to restart elevated. A dotnet-hosted development process cannot restart this way.");
                }
                // The "N" format gives 32 hex digits with no hyphens, so each restart gets its own
                // set of event names.
                string token = Guid.NewGuid().ToString("N");
                // The Local\ prefix keeps the events within this session, and manual reset keeps a
                // signal set until the handles are closed.
                using (handshake.ready = new EventWaitHandle(false, EventResetMode.ManualReset, "Local\\WebSniffer.Ready." + token))
                using (handshake.proceed = new EventWaitHandle(false, EventResetMode.ManualReset, "Local\\WebSniffer.Go." + token))
                using (EventWaitHandle cancel = new EventWaitHandle(false, EventResetMode.ManualReset, "Local\\WebSniffer.Cancel." + token))
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo(processPath);
                    startInfo.UseShellExecute = true;
                    startInfo.Verb = "runas";
                    // The arguments are passed in this order: the flag, this process id, the user
                    // SID, then the token that the elevated copy needs to open the same events.
                    startInfo.Arguments = "--web-sniffer-restart " + Environment.ProcessId.ToString() + " " + WebSnifferState.UserSid + " " + token;
                    startInfo.WorkingDirectory = Path.GetDirectoryName(processPath);
                    using (Process process = Process.Start(startInfo))
                    {
                        // The wait runs on a pool thread so the UI thread keeps pumping messages,
                        // and false means the new process never acknowledged.
                        if (!await Task.Run<bool>(handshake.WaitForReady))
                        {
                            cancel.Set();
                            throw new InvalidOperationException("Elevated restart was not acknowledged. Check that UAC uses this same Windows account. The current program remains open.");
                        }
                        // The flag is cleared and the handler attached before Close, so a close
                        // that completes during the call is still recorded.
                        handshake.closed = false;
                        FormClosedEventHandler onClosed = handshake.OnFormClosed;
                        FormClosed += onClosed;
                        Close();
                        // The loop polls at most 600 times at 100 ms, which is about 60 s, and
                        // only while a sniffer or recording close is pending; otherwise it exits
                        // at once.
                        for (int attempt = 0; attempt < 600 && !handshake.closed && (snifferClosePending || waitingForRecordingClose); attempt++)
                        {
                            await Task.Delay(100);
                        }
                        // If the form is still open, the cancel event is set and the handler is
                        // removed so that a later close does not flip the flag.
                        if (!handshake.closed)
                        {
                            cancel.Set();
                            FormClosed -= onClosed;
                        }
                    }
                }
            }
            catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
            {
                // The UAC prompt was cancelled.
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "Web Sniffer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async Task toolStripMenuSettingsWebSniffer_Click()
        {
            try
            {
                // Settings are synced and the window is shown before starting, so the start uses
                // the current values.
                SyncWebSnifferSettings();
                ShowWebSniffer();
                await webSniffer.ExecuteDiagnosticActionAsync(webSniffer.StartAsync);
            }
            catch (Exception exception)
            {
                // The hint about administrator rights is appended to every start failure, not only
                // access errors.
                MessageBox.Show(this, exception.Message + "\r\nIf access is denied, restart the program as administrator.", "Web Sniffer");
            }
        }
    }
}
