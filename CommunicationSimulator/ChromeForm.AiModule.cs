/*
 * Routes JSON module requests to job, configuration, read and action handlers, and runs long
 * module work as background jobs that callers poll. AiModuleCall is the entry point. Each
 * operation except the two job operations resolves its module in AiModuleCatalog, which supplies
 * the Configurable flag and the Actions list used as gates. StartModuleJob keeps jobs in
 * moduleJobs, capped at 32 and tagged with the mSimulatorSettings object in force when they
 * started. CaptureAiTraffic keeps a rolling record of captured packets for the same settings
 * object. The static helpers check JSON arguments for type, range and unknown fields, and copy
 * values between JSON and models through TypeDescriptor.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using CanCommunication;
using Common;
using Common_DataTypes;
using CommunicationsHandlerSystem;
using EtherCatCommunication;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebHttpClient;

namespace CommunicationSimulator
{
    public partial class ChromeForm
    {
        /// <summary>
        /// Holds one background job. Id is a 32-character hex GUID with no dashes. State starts as
        /// "running" and is changed only by the task in StartModuleJob. Session records which
        /// settings object the job belongs to.
        /// </summary>
        private sealed class ModuleJob
        {
            public string Id { get; } = Guid.NewGuid().ToString("N");
            public string Module { get; init; }
            public DateTime StartedUtc { get; } = DateTime.UtcNow;
            public DateTime? FinishedUtc { get; set; }
            public string State { get; set; } = "running";
            public string Error { get; set; }
            public JObject Result { get; set; }
            public Action Cancel { get; init; }
            public CommunicationSimulatorSettings Session { get; init; }
        }

        /// <summary>
        /// Only job_status and cancel_job need just a jobId. Every other operation first needs a
        /// module name, which is looked up in the catalog before dispatch. Any other operation text
        /// ends in the final ArgumentException.
        /// </summary>
        private Newtonsoft.Json.Linq.JObject AiModuleCall(string operation, Newtonsoft.Json.Linq.JObject args)
        {
            if (operation == "job_status" || operation == "cancel_job")
            {
                string id = TextArg(args, "jobId");
                // A job whose Session is not the current mSimulatorSettings is reported as not
                // found, so ids left over from an earlier settings object cannot be inspected or
                // cancelled.
                if (!moduleJobs.TryGetValue(id, out var job) || job.Session != mSimulatorSettings) throw new ArgumentException("Job not found in this simulator session.");
                // Cancelling a job that has already finished does nothing and just returns its
                // status.
                if (operation == "cancel_job" && job.State == "running")
                {
                    if (job.Cancel == null) throw new InvalidOperationException("This operation cannot be cancelled; inspect its status before retrying.");
                    // The status is read straight after Cancel returns, so the reply can still say
                    // "running" until the task notices the cancellation.
                    job.Cancel();
                }
                return new JObject { ["jobId"] = id, ["module"] = job.Module, ["state"] = job.State, ["error"] = job.Error, ["result"] = job.Result, ["startedUtc"] = job.StartedUtc, ["finishedUtc"] = job.FinishedUtc };
            }
            var moduleName = TextArg(args, "module");
            var module = AiModuleCatalog.Get(moduleName);
            if (operation == "configuration") return CaptureModuleConfiguration(moduleName);
            if (operation == "validate_configuration" || operation == "apply_configuration")
            {
                // Generic configuration is limited to catalog entries marked Configurable.
                if (!module.Configurable) throw new ArgumentException("Use the dedicated settings/script/response/command proposal for this module.");
                if (args["configuration"] is not JObject config) throw new ArgumentException("configuration must be an object.");
                // apply_configuration applies the validated object, not the raw input, and then
                // marks the settings dirty. validate_configuration only returns the validated
                // object.
                var validated = ValidateModuleConfiguration(moduleName, config); if (operation == "apply_configuration") { ApplyModuleConfiguration(moduleName, validated); SetDirtyFlag(); } return validated;
            }
            if (operation == "read_module") return ReadModule(moduleName, args);
            if (operation == "module_action")
            {
                string action = TextArg(args, "action");
                // The action must be one of those the catalog lists for this module.
                if (!module.Actions.Contains(action)) throw new ArgumentException("Action is not offered by this module. Read read_capabilities.");
                // "arguments" is optional. When it is absent, an empty object is passed on, so
                // ModuleAction always receives a JObject.
                if (args["arguments"] != null && args["arguments"] is not JObject) throw new ArgumentException("arguments must be an object.");
                return ModuleAction(moduleName, action, args["arguments"] as JObject ?? new JObject());
            }
            throw new ArgumentException("Unknown module operation.");
        }
        /// <summary>
        /// Adapts work that returns no value. The wrapper returns null, so such a job's Result
        /// stays null.
        /// </summary>
        private JObject StartModuleJob(string module, Func<Task> work, Action cancel = null) => StartModuleJob(module, async () => { await work(); return null; }, cancel);
        private JObject StartModuleJob(
            string module,
            Func<Task<JObject>> work,
            Action cancel = null)
        {
            // Removes finished jobs, oldest start first, until at most 31 entries remain, leaving
            // room for the new one. For example, 35 jobs with 30 finished removes 4 and leaves 31.
            // With only 2 finished, it removes 2 and leaves 33, and the cap check below throws.
            foreach (var old in moduleJobs.Values.Where(j => j.State != "running").OrderBy(j => j.StartedUtc).Take(Math.Max(0, moduleJobs.Count - 31)).ToArray()) moduleJobs.Remove(old.Id);
            // Running jobs are never pruned, so reaching this point means pruning could not get
            // under 32 entries.
            if (moduleJobs.Count >= 32) throw new InvalidOperationException("Too many active jobs.");
            // Only one job may run per module at a time.
            if (moduleJobs.Values.Any(j => j.Module == module && j.State == "running")) throw new InvalidOperationException("An operation is already running in this module. Inspect its job first.");
            var job = new ModuleJob { Module = module, Session = mSimulatorSettings, Cancel = cancel };
            moduleJobs.Add(job.Id, job);
            // The work runs on the thread pool and is not awaited. Callers get the job id at once
            // and poll for the outcome.
            _ = Task.Run(async () =>
            {
                // If work throws, the message is kept in Error. The state becomes "failed" unless
                // it was already set to "cancelled".
                try { job.Result = await work(); job.State = "succeeded"; }
                catch (Exception x) { job.State = job.State == "cancelled" ? "cancelled" : "failed"; job.Error = x.Message; }
                finally { job.FinishedUtc = DateTime.UtcNow; if (IsHandleCreated && !IsDisposed) BeginInvoke(() => mCommunicationsDockableWindow.AppendTextToLog("AI job " + job.Id + " " + job.State + Environment.NewLine)); }
            });
            // The reply is built before the task can finish, so it reports "running".
            return new JObject { ["jobId"] = job.Id, ["state"] = job.State, ["note"] = "Poll job_status and read_module. Completion is not a device acknowledgement." };
        }
        private void CaptureAiTraffic(MessagePacket packet, CommunicationsHandler.MessageSource source)
        {
            lock (aiTrafficGate)
            {
                // When the settings object is replaced, the buffer and the omitted count are
                // reset. aiTrafficSequence is not reset, so record ids keep rising across settings
                // objects.
                if (!ReferenceEquals(aiTrafficSession, mSimulatorSettings)) { aiTraffic.Clear(); aiTrafficOmitted = 0; aiTrafficSession = mSimulatorSettings; }
                var raw = packet.Data ?? Array.Empty<byte>();
                // The buffer holds 500 records. Each record beyond that drops the oldest one and
                // adds to aiTrafficOmitted.
                if (aiTraffic.Count >= 500) { aiTraffic.Dequeue(); aiTrafficOmitted++; }
                // Ids are pre-incremented, so the first record ever is "1". Only the first 4096
                // bytes are hex-encoded. A 5000-byte packet gives byteCount 5000, 8192 hex
                // characters and truncated true.
                aiTraffic.Enqueue(new JObject { ["recordId"] = (++aiTrafficSequence).ToString(CultureInfo.InvariantCulture), ["time"] = packet.TimeStamp, ["source"] = source.ToString(), ["nickname"] = packet.DataPacket?.DeviceNickname, ["filtered"] = packet.MarkAsFiltered, ["byteCount"] = raw.Length, ["rawHex"] = Convert.ToHexString(raw.AsSpan(0, Math.Min(4096, raw.Length))), ["truncated"] = raw.Length > 4096 });
            }
        }
        private static JObject Object(object value)
        {
            // A null value becomes an empty object instead of a JSON null.
            return value == null ? new JObject() : JObject.FromObject(value, ModuleSerializer);
        }
        private static string TextArg(JObject args, string key)
        {
            // A missing key or any non-string token, such as a number, is rejected. Nothing is
            // converted to text.
            if (args[key]?.Type != JTokenType.String) throw new ArgumentException(key + " must be a string.");
            return (string)args[key];
        }
        private static int IntArg(JObject args, string key, int fallback, int min, int max)
        {
            // An absent key returns the fallback without a range check, so the fallback may lie
            // outside min..max.
            if (args[key] == null) return fallback;
            // Only integer tokens are accepted. int.TryParse also rejects integers too large for
            // int. With min 1 and max 100, a value of 0 or 101 throws.
            if (args[key].Type != JTokenType.Integer || !int.TryParse(args[key].ToString(), out int value) || value < min || value > max) throw new ArgumentException(key + " is out of range.");
            return value;
        }
        private static void ModuleKeys(JObject args, params string[] keys)
        {
            // Rejects any field not in keys, but does not require that the listed keys be present.
            foreach (var property in args.Properties()) if (!keys.Contains(property.Name)) throw new ArgumentException("Unknown field: " + property.Name);
        }
        private static JArray Rows(IEnumerable rows, int offset, int limit, Func<object, JToken> convert = null)
        {
            // Pages by skipping offset items and taking limit items. Without convert, each item is
            // serialized with ModuleSerializer.
            return new JArray(rows.Cast<object>().Skip(offset).Take(limit).Select(v => convert == null ? JToken.FromObject(v, ModuleSerializer) : convert(v)));
        }
        private static JObject Scalars(object model, params string[] names)
        {
            var result = new JObject();
            foreach (string name in names)
            {
                // A name the model does not have throws ArgumentException instead of being
                // skipped.
                var value = (System.ComponentModel.TypeDescriptor.GetProperties(model)[name] ?? throw new ArgumentException("Unknown model field: " + name)).GetValue(model);
                // Enums are written as their names and nulls as JSON null. Other values use
                // JToken.FromObject without ModuleSerializer.
                result[name] = value == null ? JValue.CreateNull() : value is Enum ? new JValue(value.ToString()) : JToken.FromObject(value);
            }
            return result;
        }
        private static T ScalarModel<T>(JObject config, params string[] names) where T : new()
        {
            // Starts from a default T and overwrites only the fields supplied. ModuleKeys first
            // limits the fields to the allowed names.
            ModuleKeys(config, names); var model = new T();
            foreach (var property in config.Properties())
            {
                var descriptor = System.ComponentModel.TypeDescriptor.GetProperties(model)[property.Name];
                // Enum fields must be JSON strings and are matched case-sensitively. Other fields
                // are converted with ModuleSerializer.
                var value = descriptor.PropertyType.IsEnum ? Enum.Parse(descriptor.PropertyType, (string)property.Value, false) : property.Value.ToObject(descriptor.PropertyType, ModuleSerializer);
                // Enum.Parse also accepts numeric text such as "7", so numbers with no defined
                // member are rejected here.
                if (value is Enum && !Enum.IsDefined(descriptor.PropertyType, value)) throw new ArgumentException("Invalid enum: " + property.Name);
                // NaN and infinities are refused for double properties.
                if (value is double d && !double.IsFinite(d)) throw new ArgumentException("Non-finite number.");
                descriptor.SetValue(model, value);
            }
            return model;
        }
        /// <summary>
        /// Gives a 64-character uppercase SHA-256 hex key. Null bytes hash the same as an empty
        /// array.
        /// </summary>
        private static string TraceKey(byte[] bytes) { return Convert.ToHexString(SHA256.HashData(bytes ?? Array.Empty<byte>())); }
        /// <summary>
        /// Trace rows are identified by hashes of their command and response bytes instead of the
        /// raw bytes. Missing notes are returned as "".
        /// </summary>
        private JObject TraceConfiguration() { return new JObject { ["maxStoredResponses"] = mMessageTracerDockableWindow.CommandAndResponsesHandler.MaxStoredResponseCountDefault, ["rows"] = new JArray(mMessageTracerDockableWindow.CommandAndResponsesHandler.CommandsAndResponses.CommandsAndResponsesList.Select(row => new JObject { ["commandKey"] = TraceKey(row.command.data), ["locked"] = row.command.locked, ["notes"] = row.command.notes ?? "", ["responses"] = new JArray(row.responses.Select(r => new JObject { ["responseKey"] = TraceKey(r.data), ["locked"] = r.locked, ["notes"] = r.notes ?? "" })) })) }; }
        private static CanCommunication.RenderableCanMessage WatchModel(JObject row)
        {
            ModuleKeys(row, WatchFields);
            // DataType and ByteOrder must be exact enum names. A missing field gives null, which
            // fails the name check.
            if (!Enum.GetNames<CanCommunication.CanBusDataType>().Contains((string)row["DataType"]) || !Enum.GetNames<CanCommunication.CanBusByteOrder>().Contains((string)row["ByteOrder"])) throw new ArgumentException("Invalid CAN data type/byte order.");
            // ChannelNumber and MessageId must be strings, and the payload starts as eight zero
            // bytes.
            var model = new CanCommunication.RenderableCanMessage { CanMessage = new CanCommunication.CanRxMessage { ChannelNumber = TextArg(row, "ChannelNumber"), MessageId = TextArg(row, "MessageId"), RawBytes = new byte[8] } };
            CanCommunication.CanFrame.Parse(model.ChannelNumber, model.MessageId, Array.Empty<byte>());
            // Every supplied field, including the two already used above, is then set on the model
            // through TypeDescriptor.
            foreach (var property in row.Properties())
            {
                var descriptor = System.ComponentModel.TypeDescriptor.GetProperties(model)[property.Name];
                var value = property.Value.ToObject(descriptor.PropertyType, ModuleSerializer);
                // Non-finite doubles are refused, so scaling fields cannot be NaN or infinite.
                if (value is double d && !double.IsFinite(d)) throw new ArgumentException("Finite CAN scaling required.");
                descriptor.SetValue(model, value);
            }
            return model;
        }
    }
}
