/*
 * Runs one module action named by `module` and `action` against the simulator's windows, settings
 * and devices, and returns a JSON result. ModuleAction first looks up the argument contract for
 * the pair in `AiModuleCatalog` and hands its property names to `ModuleKeys`; some branches then
 * call `ModuleKeys` again with an explicit name list. Quick actions change state directly and
 * return a shared default response. Longer work, such as a ping, a file load, a web request or a
 * proxy start, goes to `StartModuleJob` as a delegate, sometimes with a cancel callback. A module
 * or action that no branch returns for falls through to the final `InvalidOperationException`.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml.Serialization;
using System.Security.Cryptography;
using Common;
using Common_DataTypes;
using CommunicationsHandlerSystem;
using System.Xml.Linq;
using FilterHandlerSystem;
using MessageHandlerSystem;
using ScriptingHandlerSystem;
using System.Reflection.Emit;
using NetStatHelperSystem;
using System.Runtime.InteropServices;
using Common_UI;
using CANBusHandlerSystem;
using static CommunicationsHandlerSystem.CommunicationsHandler;
using UglyToad.PdfPig;
using WebHttpClient;
using SequenceHandlerSystem;
using SafeTrace = System.Diagnostics.Tracing;
using System.Net.Http;
using Multimedia;
using System.Net.NetworkInformation;
using System.Text.Json;
using WeifenLuo.WinFormsUI.Docking;

namespace CommunicationSimulator
{
    public partial class ChromeForm : Form
    {
        private JObject ModuleAction(string module, string action, JObject args)
        {
            // The null-conditional chain yields null when the catalog has no entry for the module
            // or action, and the next line then passes an empty name array.
            JToken? contract = AiModuleCatalog.Read()["actionArguments"]?[module]?[action];
            // A contract that exists but is not a JSON object also produces an empty name array
            // here.
            ModuleKeys(args, (contract as JObject)?.Properties().Select(static p => p.Name).ToArray() ?? Array.Empty<string>());
            // Default result for fire-and-forget actions: the request is marked as submitted,
            // `deviceAcknowledged` is false, and the UTC time is taken before the action runs.
            JObject response = new JObject { ["submitted"] = true, ["deviceAcknowledged"] = false, ["capturedUtc"] = DateTime.UtcNow };
            switch (module)
            {
                case "connection":
                    // These three actions are delegated to `AiDeviceCall`; `send` is forwarded
                    // under the name `send_text`.
                    if (action == "connect" || action == "disconnect") return AiDeviceCall(action, args);
                    if (action == "send") return AiDeviceCall("send_text", args);
                    if (action == "test_converter")
                    {
                        string direction = TextArg(args, "direction");
                        if (direction == "receive")
                        {
                            // `Convert.FromHexString` throws `FormatException` for an odd number
                            // of digits or for non-hex characters, so bad input fails before the
                            // size check.
                            byte[] input = Convert.FromHexString(TextArg(args, "hex"));
                            if (input.Length > 10000)
                                throw new ArgumentException("Maximum 10000 input bytes.");
                            // The bytes are wrapped in a bare `MessagePacket` with only `Data` set
                            // and decoded by the same converter that the output window uses.
                            string? decodedText = OutputWindowBytesToStringConverter(new Common_DataTypes.MessagePacket { Data = input });
                            // The text is cut to 50000 characters, while `textLength` keeps the
                            // full length: for example, a 60000-character result returns 50000
                            // characters with `textLength` 60000. A null result gives null for
                            // both fields.
                            return Object(new { text = decodedText?[..Math.Min(50000, decodedText.Length)], textLength = decodedText?.Length, treatedInvalid = false });
                        }
                        // The direction is checked only after the receive branch, so any value
                        // other than send or receive is rejected here.
                        if (direction != "send")
                            throw new ArgumentException("direction must be send or receive.");
                        string sample = TextArg(args, "text");
                        if (sample.Length > 10000)
                            throw new ArgumentException("Maximum 10000 input characters.");
                        // Tokens are expanded before encoding, so the expanded text can be longer
                        // than the sample; the 10000-character limit applies only to the raw
                        // sample.
                        string expanded = mMessageHandler.ReplaceAllTokensInString(sample, mSimulatorSettings.Bracket_DataType);
                        // The encoder follows the current send-box converter setting, and every
                        // value other than the two named ones uses the standard string encoder.
                        byte[]? encoded = mSimulatorSettings.Send_Box_Converter switch
                        {
                            SendBoxConverter.HexStringToByteArray => Common.Utilities.HexStringToByteArray(expanded),
                            SendBoxConverter.ViaScript => mMessageHandler.SendBoxConverterViaScript(expanded),
                            _ => mStandardStringEncoder.GetBytes(expanded)
                        };
                        // Only the first 10000 bytes are shown as hex, while `byteCount` and
                        // `truncated` describe the full output. For example, 12000 bytes give
                        // 20000 hex characters, `byteCount` 12000 and `truncated` true. A null
                        // result gives null hex and count, and `truncated` is false because the
                        // lifted comparison with null is false.
                        return Object(new { hex = encoded == null ? null : Convert.ToHexString(encoded.AsSpan(0, Math.Min(10000, encoded.Length))), byteCount = encoded?.Length, truncated = encoded?.Length > 10000, treatedInvalid = false });
                    }
                    if (action == "ping")
                    {
                        ModuleKeys(args, "host", "timeoutMilliseconds");
                        string host = TextArg(args, "host");
                        // `CheckHostName` returns `Unknown` for an empty or malformed name and
                        // accepts DNS names and IPv4 or IPv6 literals.
                        if (Uri.CheckHostName(host) == UriHostNameType.Unknown)
                            throw new ArgumentException("A DNS name or IP is required.");
                        int timeout = IntArg(args, "timeoutMilliseconds", 250, 1, 5000);
                        // The ping runs as a module job, and the job result reports the reply
                        // status as text together with the measured round-trip time.
                        return StartModuleJob(module, async () =>
                        {
                            Ping ping = new Ping();
                            PingReply reply = await ping.SendPingAsync(host, timeout);
                            return Object(new { host, status = reply.Status.ToString(), responseTimeMilliseconds = reply.RoundtripTime });
                        });
                    }
                    if (action == "send_can")
                    {
                        ModuleKeys(args, "channel", "id", "hex", "extended");
                        byte[] outgoingCanData = Convert.FromHexString(TextArg(args, "hex"));
                        // An empty hex string decodes to zero bytes, which passes this check, so a
                        // CAN frame with no data is allowed.
                        if (outgoingCanData.Length > 8)
                            throw new ArgumentException("Classic CAN maximum is 8 bytes.");
                        uint canId = args["id"]!.ToObject<uint>();
                        bool extended = (bool?)args["extended"] ?? false;
                        // The ID limit is 0x7FF for 11-bit standard frames and 0x1FFFFFFF for
                        // 29-bit extended frames. For example, ID 0x800 is accepted only when
                        // `extended` is true.
                        if (canId > (extended ? 0x1FFFFFFF : 0x7FF))
                            throw new ArgumentException("CAN ID out of range.");
                        ScriptSendCanMessage(IntArg(args, "channel", 1, 1, 256), canId, outgoingCanData, extended);
                        return response;
                    }
                    if (action == "send_bytes" || action == "send_device")
                    {
                        ModuleKeys(args, "hex", "includeTerminators", "device");
                        byte[] outgoing = Convert.FromHexString(TextArg(args, "hex"));
                        // Unlike the CAN path, an empty payload is refused here.
                        if (outgoing.Length == 0 || outgoing.Length > 10000)
                            throw new ArgumentException("Provide 1-10000 bytes.");
                        // Terminators are appended unless the caller explicitly sends false.
                        bool includeTerminators = (bool?)args["includeTerminators"] ?? true;
                        // The device-targeted path does not check the send button before sending;
                        // the plain send path below does.
                        if (action == "send_device")
                        {
                            RemoteModuleSendMessageToDevice(IntArg(args, "device", 1, 1, 2), outgoing, includeTerminators);
                            return response;
                        }
                        // The enabled state of the send button serves as the readiness check for
                        // the main connection.
                        if (!mCommunicationsDockableWindow.SendButton.Enabled)
                            throw new InvalidOperationException("Connection not ready.");
                        RemoteModuleSendMessage(outgoing, includeTerminators);
                        return response;
                    }
                    break;
                // Each recognised action falls through to the shared `return response`, and an
                // unknown action reaches `else break` and then the final exception.
                case "message_window":
                    if (action == "pause" || action == "resume")
                    {
                        mCommunicationsDockableWindow.PauseOutputWindowToolBarButton.Checked = action == "pause";
                    }
                    else if (action == "clear") { ScriptClearMessageWindow(); }
                    else if (action == "record_start" || action == "record_stop") { ScriptMessageWindowRecording(action == "record_start"); }
                    else if (action == "dump_buffer")
                    {
                        ModuleKeys(args, "device");
                        // Device 2 selects the second buffer button and any other value selects
                        // the first; the chosen button is passed to the click handler as its
                        // sender.
                        toolStripButton_DataInBuffer_Click(IntArg(args, "device", 1, 1, 2) == 2 ? toolStripButton_DataInBuffer2 : toolStripButton_DataInBuffer, EventArgs.Empty);
                    }
                    else if (action == "repeat_start" || action == "repeat_stop")
                    {
                        // The repeat button handler toggles the repeat state, so it is called only
                        // when the current state differs from the requested one. A second
                        // `repeat_start` therefore returns without doing anything.
                        if (mCurrentlyRepeating != (action == "repeat_start"))
                        {
                            if (!mCommunicationsDockableWindow.RepeatButton.Enabled)
                                throw new InvalidOperationException("Connection not ready.");
                            // The delay is parsed from the text box using the current culture;
                            // text that does not parse, a non-finite value, or a value over 32.767
                            // seconds is rejected before repeating starts.
                            if (action == "repeat_start" && (!double.TryParse(mCommunicationsDockableWindow.RepeatDelayTextbox.Text, out double seconds) || !double.IsFinite(seconds) || seconds > 32.767))
                                throw new ArgumentException("Current repeat timer supports at most 32.767 seconds.");
                            CommunicationsFormRepeatButton_Click(mCommunicationsDockableWindow.RepeatButton, EventArgs.Empty);
                        }
                    }
                    else break;
                    return response;
                case "scripts":
                    // Only `activate` uses the editor's script code. Every other action is sent as
                    // START when it is "start" and as STOP otherwise.
                    if (action == "activate") AiActivateScript(mScriptingSystemEditorDockableWindow.ScriptCode);
                    else mMessageHandler.UserPressedStartStopToolbarButtonViaScript(action == "start" ? Common.StartStopNotification.START : Common.StartStopNotification.STOP);
                    return response;
                case "commands":
                {
                    ModuleKeys(args, "index");
                    // With an empty command list, the upper value passed is -1, which is below the
                    // lower value of 0.
                    int commandIndex = IntArg(args, "index", 0, 0, mSimulatorSettings.Device_Commands.Count - 1);
                    string command = mSimulatorSettings.Device_Commands[commandIndex].SendText;
                    // A true return means the text was handled as a script command, and a non-null
                    // failure message then becomes an exception. A false return sends the text to
                    // the device as an ordinary command instead.
                    if (ScriptCommand.TryInvoke(command, mCompiledScript, out string? failure))
                    {
                        if (failure != null)
                            throw new InvalidOperationException(failure);
                        mCommunicationsDockableWindow.AppendTextToLog("SCRIPT COMMAND: Completed " + command + Environment.NewLine);
                    }
                    else
                    {
                        if (!mCommunicationsDockableWindow.SendButton.Enabled)
                            throw new InvalidOperationException("Connection is not ready.");
                        // `CommunicationsFormSend` returns false when the converter rejects the
                        // text, and that case is reported as an error.
                        if (!CommunicationsFormSend(command))
                            throw new InvalidOperationException("Command rejected by converter.");
                    }
                    return response;
                }
                case "auto_responses":
                    // "enable" checks the toolbar button and any other action clears it.
                    toolStripButton_AutoRespond.Checked = action == "enable";
                    return response;
                case "filters":
                    // "enable" turns output filtering on and any other action turns it off.
                    mCommunicationsDockableWindow.FilterOutputWindowToolBarButton.Checked = action == "enable";
                    return response;
                case "variables":
                    ModuleKeys(args, "name", "value");
                    string variableName = TextArg(args, "name");
                    // The value argument is read only for "set". Every other action removes the
                    // first global variable whose name matches exactly, and a missing name does
                    // nothing.
                    if (action == "set") mMessageHandler.SetVariableValue(variableName, TextArg(args, "value"));
                    else if (mGlobalVariables.FirstOrDefault(v => v.Name == variableName) is { } variable) mGlobalVariables.Remove(variable);
                    return response;
                case "sequences":
                    if (action == "start")
                    {
                        // Starting is refused while the sequence builder holds unapplied edits or
                        // the connection is not ready. The sequence index defaults to the
                        // handler's selected sequence.
                        if (mSequenceBuilderDockableWindow.HasUnappliedChanges)
                            throw new InvalidOperationException("Apply sequence drafts first.");
                        if (!mCommunicationsDockableWindow.SendButton.Enabled)
                            throw new InvalidOperationException("Connect before starting a sequence.");
                        mSequenceHandler.StartSequence(IntArg(args, "index", mSequenceHandler.SelectedSeqIndex, 0, mSequenceHandler.Sequences.Count - 1));
                    }
                    else mSequenceHandler.StopSequence();
                    return response;
                case "tracer":
                    // "clear" empties the trace, "start" enables capture, and any other action
                    // disables it.
                    if (action == "clear") mMessageTracerDockableWindow.ClearTrace();
                    else mMessageTracerDockableWindow.SetCapture(action == "start");
                    return response;
                case "graph":
                    // "clear" empties the recorder with false as its argument; otherwise capture
                    // is turned on only for "start".
                    if (action == "clear") mVariableGraphWindow.Recorder.Clear(false);
                    else mVariableGraphWindow.SetCapture(action == "start");
                    return response;
                case "ethercat_recording":
                    // "clear" returns before the path argument is read, so it needs no path.
                    if (action == "clear") { mVariableGraphWindow.ResetForFile(); return response; }
                    // `GetFullPath` resolves a relative path against the process's current
                    // directory and throws for an empty or invalid path.
                    string ecfPath = Path.GetFullPath(TextArg(args, "path"));
                    // The recording loads as a cancellable job, and its result echoes the resolved
                    // path.
                    return StartModuleJob(module, async () =>
                    {
                        await mVariableGraphWindow.LoadEtherCatRecordingAsync(ecfPath);
                        return Object(new { path = ecfPath, loaded = true });
                    }, mVariableGraphWindow.CancelRecordingLoad);
                case "can_receive":
                    // Clearing also unpauses the display, so new messages show after a clear.
                    if (action == "clear") { mCanBus.ClearCanLiveMessages(); mCanReceiveDockableWindow.SetDisplayPaused(false); }
                    else mCanReceiveDockableWindow.SetDisplayPaused(action == "pause");
                    return response;
                case "can_watch":
                    if (action == "clear") mCanBus.ClearCanWatchRecordings();
                    else if (action.StartsWith("record_")) mCanWatchDockableWindow.SetRecording(action == "record_start");
                    else mCanWatchDockableWindow.SetDisplayPaused(action == "pause");
                    return response;
                case "can_statistics":
                    // Any action name for this module resets the statistics.
                    mCanBus.CanBusStatistics.ResetStatistics();
                    return response;
                case "can_descriptors":
                    if (action == "reload")
                    {
                        // Both channels' descriptor files are reloaded before the simulator
                        // variables are refreshed from them.
                        mCanBus.Channel1CanBusDescriptorFile.ReloadLoadFile();
                        mCanBus.Channel2CanBusDescriptorFile.ReloadLoadFile();
                        mCanBus.UpdateSimulatorVariables();
                        return response;
                    }
                    // The delegate runs `GenerateDescriptors` synchronously and wraps the
                    // `changed` flag in a completed task.
                    return StartModuleJob(module, () =>
                    {
                        bool changed = CanCommunication.CanStatisticsDockableWindow.GenerateDescriptors();
                        return Task.FromResult<JObject?>(Object(new { changed }));
                    });
                case "can_transmit":
                    if (action == "send")
                        TransmitRowData(mCanBus.CanTxMessages[IntArg(args, "index", 0, 0, mCanBus.CanTxMessages.Count - 1)]);
                    else if (action == "repeat_stop") mCANTransmit_RepeatTimer.Stop();
                    else
                    {
                        // The property pattern also fails when `CanDevice` is null, so starting
                        // the repeat timer needs an open device.
                        if (mCommunicationsHandler1.CanDevice is not { IsOpen: true })
                            throw new InvalidOperationException("Connect CAN first.");
                        mCANTransmit_RepeatTimer.Start();
                    }
                    return response;
                case "web_client":
                    if (action == "send")
                    {
                        // Only one web request may run at a time; the job can be cancelled through
                        // `CancelRequest`.
                        if (mWebHttpClientDockableWindow.RequestRunning)
                            throw new InvalidOperationException("A request is already running.");
                        return StartModuleJob(module, async () =>
                        {
                            await mWebHttpClientDockableWindow.ExecuteSimulatorRequestAsync();
                            // The job result carries no response data; the notification text
                            // points to the completion event for the outcome.
                            return Object(new { notification = "completion event is authoritative" });
                        }, mWebHttpClientDockableWindow.CancelRequest);
                    }
                    if (action == "cancel") mWebHttpClientDockableWindow.CancelRequest();
                    else mWebHttpClientDockableWindow.ClearCookies();
                    return response;
                case "web_sniffer":
                    if (action == "start" || action == "start_proxy")
                    {
                        // Settings are copied to the sniffer before the proxy starts, and the job
                        // returns a snapshot of the proxy and capture state after the start
                        // completes.
                        SyncWebSnifferSettings();
                        return StartModuleJob(module, async () => { await webSniffer.StartProxyAsync(); return Object(new { proxyRunning = webSniffer.ProxyRunning, captureRecording = webSniffer.CaptureRecording, requestCount = webSniffer.CapturedRequestCount, proxyOccupied = webSniffer.ProxyOccupied, environmentChanged = webSniffer.ProxyEnvironmentChangeRequired }); });
                    }
                    if (action == "start_capture") { webSniffer.StartCapture(); return response; }
                    if (action == "stop_capture") { webSniffer.StopCapture(); return response; }
                    if (action == "stop" || action == "stop_proxy") return StartModuleJob(module, async () => { await webSniffer.StopProxyAsync(); return Object(new { proxyRunning = webSniffer.ProxyRunning }); });
                    if (action == "finish") return StartModuleJob(module, async () => { await webSniffer.ReturnConnectionsToNormalAsync(); return Object(new { completed = true }); });
                    if (action == "acknowledge_proxy_conflict") return StartModuleJob(module, async () => { await webSniffer.AcknowledgeProxyConflictAsync(); return Object(new { proxyRunning = webSniffer.ProxyRunning }); });
                    // Any action not matched above installs debug trust.
                    if (action == "clear") webSniffer.ClearCapture();
                    else if (action == "create_certificate") webSniffer.CreateDebugCertificate();
                    else webSniffer.InstallDebugTrust();
                    return response;
                case "network":
                    // Every action name for this module refreshes the connection list.
                    mNetStatDockableWindow.RefreshConnections();
                    return response;
                case "windows":
                    if (action == "show" || action == "hide")
                    {
                        ModuleKeys(args, "window");
                        string name = TextArg(args, "window");
                        // WebSniffer is handled before enum parsing, which keeps it outside the
                        // `SimulatorWindow` lookup.
                        if (name == "WebSniffer")
                        {
                            if (action == "show") ShowWebSniffer();
                            else webSniffer.Hide();
                        }
                        else if (!Enum.TryParse(name, out SimulatorWindow w) || !ScriptWindows().ContainsKey(w))
                        {
                            throw new ArgumentException("Unknown window.");
                        }
                        else
                        {
                            ScriptWindowVisibilityRequested(w, action == "show");
                        }
                    }
                    else if (action == "reset_layout") toolStripMenuItem_ResetWindowLayout_Click(this, EventArgs.Empty);
                    else if (action == "reset_can_layout") resetCanWindowLayoutsToolStripMenuItem_Click(this, EventArgs.Empty);
                    else
                    {
                        // Any remaining action moves the window to a screen. A temporary menu item
                        // carries the screen index in `Tag` for the click handler and is disposed
                        // when the branch ends.
                        ModuleKeys(args, "screen");
                        using ToolStripMenuItem item = new ToolStripMenuItem { Tag = IntArg(args, "screen", 0, 0, Screen.AllScreens.Length - 1) };
                        TempScreenMenuItem_Click(item, EventArgs.Empty);
                    }
                    return response;
                case "diagnostics":
                    // `heartbeat_start` checks the heartbeat button, and any other "heartbeat_"
                    // action clears it.
                    if (action.StartsWith("heartbeat_")) toolStripButton_Heartbeat.Checked = action == "heartbeat_start";
                    else if (action == "log_start") DiagnosticLog.Start(null);
                    else if (action == "log_stop") return StartModuleJob(module, () => DiagnosticLog.StopAsync());
                    else
                    {
                        // Any remaining action turns multicast on only for `multicast_start`. The
                        // synchroniser is opened or closed to match, and the settings are then
                        // marked as changed.
                        mSimulatorSettings.VariableMulticast = action == "multicast_start";
                        if (mSimulatorSettings.VariableMulticast) mCommunicationsHandlerVariablesynchroniser.OpenCommunications();
                        else mCommunicationsHandlerVariablesynchroniser.CloseCommunications();
                        SetDirtyFlag();
                    }
                    return response;
                case "workspace":
                    return WorkspaceAction(action, args);
                case "calculator":
                    ModuleKeys(args, "inputMin", "inputMax", "outputMin", "outputMax", "value");
                    double inputMin = (double)args["inputMin"]!, inputMax = (double)args["inputMax"]!, outputMin = (double)args["outputMin"]!, outputMax = (double)args["outputMax"]!;
                    // Summing the four values catches NaN or infinity in any of them, but finite
                    // values whose sum overflows are also rejected. Equal input bounds would
                    // divide by zero.
                    if (!double.IsFinite(inputMin + inputMax + outputMin + outputMax) || inputMin == inputMax)
                        throw new ArgumentException("Finite nonzero input range required.");
                    // This is a linear map. For example, input 0 to 10 mapped to 4 to 20 gives
                    // scale 1.6 and offset 4, so a value of 5 maps to 12.
                    double scale = (outputMax - outputMin) / (inputMax - inputMin), offset = outputMin - scale * inputMin;
                    // `value` is optional, and `mapped` is null when it is absent.
                    return Object(new { scale, offset, mapped = args["value"] == null ? (double?)null : (double)args["value"]! * scale + offset });
                case "regex":
                    ModuleKeys(args, "pattern", "text", "ignoreCase", "timeoutMilliseconds");
                    string text = TextArg(args, "text"), pattern = TextArg(args, "pattern");
                    // The text and pattern sizes are checked before the `Regex` is built, so an
                    // oversized pattern is never compiled.
                    if (text.Length > 50000 || pattern.Length > 10000)
                        throw new ArgumentException("Pattern/sample too large.");
                    // The timeout limits each match attempt, and exceeding it throws
                    // `RegexMatchTimeoutException`.
                    Regex regex = new Regex(pattern, (bool?)args["ignoreCase"] == true ? RegexOptions.IgnoreCase : RegexOptions.None, TimeSpan.FromMilliseconds(IntArg(args, "timeoutMilliseconds", 100, 1, 500)));
                    return new JObject
                    {
                        ["matches"] = new JArray(regex.Matches(text).Cast<Match>().Take(200).Select(m => new JObject
                        {
                            ["index"] = m.Index,
                            ["length"] = m.Length,
                            ["value"] = m.Value,
                            ["groups"] = new JArray(m.Groups.Cast<Group>().Skip(0).Select(static g => new JObject { ["success"] = g.Success, ["index"] = g.Index, ["length"] = g.Length, ["value"] = g.Value }))
                        }))
                    };
            }
            // Reached by modules with no case and by actions that leave a case through `break`.
            throw new InvalidOperationException("This action has not yet been implemented in the host.");
        }
    }
}
