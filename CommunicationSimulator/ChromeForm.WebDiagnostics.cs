/*
 * Runs endpoint diagnostics for ChromeForm. It sends an HTTP request through the dockable client
 * window and turns a missing response into a cancellation or a failure exception. Each Web Sniffer
 * step goes through the sniffer's ExecuteDiagnosticActionAsync wrapper, and faulted cleanup tasks
 * are reported on the UI thread. CAN device discovery runs off the UI thread and stores its
 * snapshot in lastCanDiscovery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CanCommunication;
using Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebHttpClient;

namespace CommunicationSimulator
{
    public partial class ChromeForm : Form
    {
        /// <summary>
        /// Walks depth-first: each child is yielded before its own descendants, and the root
        /// control itself is never yielded.
        /// </summary>
        internal static IEnumerable<Control> EnumerateControls(Control c) { foreach (Control child in c.Controls.Cast<Control>()) { yield return child; foreach (Control descendant in EnumerateControls(child)) yield return descendant; } }

        #region Endpoint diagnostics, console, and verification
        private async Task SendHttpFromCurrentWindowAsync() {
            await mWebHttpClientDockableWindow.SendRequestAsync();
            // The window signals failure only by leaving LastResponse null and setting a status
            // text. A status containing "cancelled", in any letter case, becomes
            // OperationCanceledException so callers can tell it apart from an error. Any other
            // status text becomes the InvalidOperationException message.
            if (mWebHttpClientDockableWindow.LastResponse == null) {
                if (mWebHttpClientDockableWindow.RequestStatus.Contains("cancelled", StringComparison.OrdinalIgnoreCase))
                    throw new OperationCanceledException();
                throw new InvalidOperationException(mWebHttpClientDockableWindow.RequestStatus);
            }
        }
        private Task StartWebSnifferDiagnosticAsync() => webSniffer.ExecuteDiagnosticActionAsync(webSniffer.StartAsync);
        private Task StopWebSnifferDiagnosticAsync() => webSniffer.ExecuteDiagnosticActionAsync(webSniffer.StopAsync);
        private Task FinishWebSnifferDiagnosticAsync() => webSniffer.ExecuteDiagnosticActionAsync(webSniffer.FinishAsync);
        private Task FixSystemSettingsDiagnosticAsync() => webSniffer.ExecuteDiagnosticActionAsync(webSniffer.AcknowledgeProxyConflictAsync);
        /// <summary>
        /// The retry reuses FinishAsync, and the restore below runs StartAsync again.
        /// </summary>
        private Task RetryStopProxyDiagnosticAsync() => webSniffer.ExecuteDiagnosticActionAsync(webSniffer.FinishAsync);
        private Task RestoreFinishWebSnifferDiagnosticAsync() => webSniffer.ExecuteDiagnosticActionAsync(webSniffer.StartAsync);
        private void ShowWebSnifferCleanupError(Task t)
        {
            // Only faulted tasks show anything. GetBaseException takes the innermost cause out of
            // the AggregateException, and BeginInvoke posts the message box to the form's UI
            // thread.
            if (t.IsFaulted)
                BeginInvoke(new Action(() => MessageBox.Show(this, t.Exception!.GetBaseException().Message + "\r\nRetry Stop Proxy; restart as administrator if access is denied.", "Web Sniffer cleanup")));
        }
        #endregion

        #region Session jobs and closing
        private static readonly object obj = new object();
        static object locker = new object();
        public class VariableBrodcast
        {
            public string LocalId;
            public SyncList<AutoResponseStaticVariable> VaribleList;
        }
        private sealed class CanByteSelection
        {
            public CanRxMessage Message;
            public int Offset;
            public int Length;
        }
        /// <summary>
        /// MissingMemberHandling.Error makes deserialization throw when the JSON holds a property
        /// the target type lacks.
        /// </summary>
        static readonly JsonSerializer ModuleSerializer = JsonSerializer.Create(new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MissingMemberHandling = MissingMemberHandling.Error });
        static readonly string[] TxFields = ["ChannelNumber", "MessageId", "DataType", "ByteOrder", "Function", "Data", "Dlc", "StartBit", "RepeatMS", "RepeatEnabled", "Notes", "Gain", "Offset"];
        static readonly string[] WatchFields = ["ChannelNumber", "MessageId", "DataType", "ByteOrder", "StartBit", "Length", "VariableName", "Notes", "Gain", "Offset", "Record"];
        #endregion
        /// <summary>
        /// Task.Run keeps the blocking Discover call off the UI thread. The await then resumes on
        /// the form's context before the snapshot is assigned.
        /// </summary>
        private async Task DiscoverCanDevicesAsync() { var r = await Task.Run(CanDeviceRegistry.Discover); lastCanDiscovery = Object(new { at = DateTime.UtcNow, devices = r.Devices.Select(d => new { d.ProviderId, d.HardwareID, d.DeviceDescription, d.Channels, d.DeviceFriendlyName }), errors = r.Errors, database = false }); }
    }
}
