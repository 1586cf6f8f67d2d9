/*
 * Lets module settings (filters, sequences, initial variables, tracer, CAN transmit/watch/receive,
 * graph, web client and web sniffer) be read and replaced as JSON objects keyed by a module name.
 * CaptureModuleConfiguration builds the current JSON for a module, and ValidateModuleConfiguration
 * uses that snapshot as the required key set before running module-specific checks.
 * ApplyModuleConfiguration then writes a validated object into the settings, live handlers and
 * dockable windows, but only while every connection is closed and no running module job belongs to
 * the current settings. Web client drafts leave with credentials masked and a revision key;
 * RestoreWebSecrets puts the real values back from a bounded snapshot cache.
 */
using CanCommunication;
using CommunicationsHandlerSystem;
using Common;
using Common_DataTypes;
using Common_UI;
using FilterHandlerSystem;
using MessageHandlerSystem;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NetStatHelperSystem;
using SequenceHandlerSystem;
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;
using WeifenLuo.WinFormsUI.Docking.ThemeVS2015;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace CommunicationSimulator
{
    public partial class ChromeForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Maps each module name to its current state as JSON; an unknown name yields an empty
        /// object, which ValidateModuleConfiguration then treats as having no required keys. Table
        /// modules pass 0 and int.MaxValue to Rows, and the web client goes through SafeWebDraft so
        /// unmasked secrets are not returned.
        /// </summary>
        Newtonsoft.Json.Linq.JObject CaptureModuleConfiguration(string module) => module switch {
            "filters" => new JObject { ["mode"]=mSimulatorSettings.FilteringMode.ToString(),["enabled"]=mSimulatorSettings.FilterSystemEnabled,["rows"]=Rows(mSimulatorSettings.FilterRules,0,int.MaxValue,v=>Scalars(v,"Mode","MatchPattern","ApplyToLocalOrDevice1","ApplyToRemoteOrDevice2","Disable"))},
            "sequences" => new JObject { ["selectedIndex"]=mSimulatorSettings.SelectedSeqIndex,["rows"]=new JArray(mSimulatorSettings.Sequences.Select(s=>new JObject { ["Name"]=s.Name,["SequenceLines"]=Rows(s.SequenceLines,0,int.MaxValue,line=>Scalars(line,"Mode","Command","Arguments","IfPassGoto","IfFailGoto","Timeout"))})) },
            "variables" => new JObject { ["initialValues"]=new JArray(mSimulatorSettings.InitVariableValues.Select(v=>new JObject { ["Name"]=v.Name,["Value"]=v.Value})) },
            "tracer" => TraceConfiguration(),
            "can_transmit" => new JObject { ["rows"]=Rows(mCanBus.CanTxMessages,0,int.MaxValue,v=>Scalars(v,TxFields))},
            "can_watch" => new JObject { ["rows"]=Rows(mCanBus.CanMessagesWatchList,0,int.MaxValue,v=>Scalars(v,WatchFields))},
            "can_receive" => Scalars(mCanBus,"DataRenderType","MessageIDRenderType","DeltaAsMs"),
            "graph" => Object(mVariableGraphWindow.CaptureConfiguration()),
            "web_client" => SafeWebDraft(),
            "web_sniffer" => Object(new WebHttpClient.WebSnifferWindow.Configuration(mSimulatorSettings.WebSniffer_Port,mSimulatorSettings.WebSniffer_Hosts,mSimulatorSettings.WebSniffer_CaptureBodies,mSimulatorSettings.WebSniffer_WindowsProxy)),
            _ => new JObject()
        };

        /// <summary>
        /// Captures the web request draft, stores an unmasked copy under a revision key, and
        /// returns a copy with URLs, credentials and sensitive-looking table values masked.
        /// </summary>
        JObject SafeWebDraft() {
            var config=Object(mWebHttpClientDockableWindow.CaptureDraft());
            // The revision is the hex HMAC-SHA256 of the compact, still unmasked JSON under
            // webRevisionKey, so identical drafts get the same key and reuse one snapshot.
            var revision=Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(webRevisionKey,Encoding.UTF8.GetBytes(config.ToString(Newtonsoft.Json.Formatting.None))));
            if(!webDraftSnapshots.ContainsKey(revision)){
                // The cache is held at 128 entries by removing whichever key Keys enumerates first
                // before adding a new one.
                if(webDraftSnapshots.Count>=128)webDraftSnapshots.Remove(webDraftSnapshots.Keys.First());
                webDraftSnapshots[revision]=config.ToObject<WebHttpClient.WebRequestDraft>(ModuleSerializer);
            }
            // Added after the snapshot is taken, so the stored draft never contains the revision
            // field.
            config["_revision"]=revision;
            // For absolute Url and Proxy values, user name and password are dropped and any query
            // is replaced by a marker; scheme, host and path stay readable. Values that do not
            // parse as absolute URIs are returned unchanged.
            foreach(var property in new[]{"Url","Proxy"}){ if(Uri.TryCreate((string)config[property],UriKind.Absolute,out var uri)){ var builder=new UriBuilder(uri){UserName="",Password="",Query=uri.Query.Length>0?"[query masked]":""}; config[property]=builder.Uri.AbsoluteUri; } }
            // Empty or missing secrets come back as "", so "[masked]" appears only when a real
            // value exists to restore later.
            config["AuthValue"]=string.IsNullOrEmpty((string)config["AuthValue"])?"":"[masked]";
            config["CertificatePassword"] = string.IsNullOrEmpty((string)config["CertificatePassword"]) ? "" : "[masked]";
            // Rows in these four tables whose Name matches the pattern case-insensitively (e.g.
            // "X-Api-Key", "Set-Cookie") get their Value masked; a null Name is tested as "".
            foreach (var table in new[] { "Headers", "Parameters", "Fields", "Variables" }) foreach (var row in (JArray)config[table]) if (System.Text.RegularExpressions.Regex.IsMatch((string)row["Name"] ?? "", "authorization|cookie|password|secret|token|api.?key", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) row["Value"] = "[masked]";
            return config;
        }

        /// <summary>
        /// Reverses SafeWebDraft: looks up the unmasked draft by revision and copies real secrets
        /// back wherever the incoming config still carries a mask.
        /// </summary>
        WebHttpClient.WebRequestDraft RestoreWebSecrets(JObject config) {
            // A missing or evicted revision fails here, so a web client config must come from a
            // recent capture.
            if(!webDraftSnapshots.TryGetValue((string)config["_revision"] ?? "",out var original))throw new InvalidOperationException("Request snapshot expired. Read configuration and propose again.");
            // Rebuilds the masked form of the stored URL; if the incoming value equals it, the
            // stored original is kept. A different value that still holds the query marker (plain
            // or %20-escaped) is rejected, and any other value is taken as a deliberate
            // replacement.
            string restoreUri(string value,string original){if(Uri.TryCreate(original,UriKind.Absolute,out var current)){var masked=new UriBuilder(current){UserName="",Password="",Query=current.Query.Length>0?"[query masked]":""};if(value==masked.Uri.AbsoluteUri)return original;}if(value.Contains("query%20masked",StringComparison.OrdinalIgnoreCase)||value.Contains("query masked",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Replace the masked URL completely or preserve its original value.");return value;}
            // The input is cloned so that removing "_revision" does not alter the caller's object.
            var clean=(JObject)config.DeepClone();clean.Remove("_revision");var restored=clean.ToObject<WebHttpClient.WebRequestDraft>(ModuleSerializer);
            // AuthValue and CertificatePassword are restored only when they are exactly
            // "[masked]"; any other text replaces the stored secret.
            restored.Url=restoreUri(restored.Url,original.Url);restored.Proxy=restoreUri(restored.Proxy,original.Proxy);if(restored.AuthValue=="[masked]")restored.AuthValue=original.AuthValue;if(restored.CertificatePassword=="[masked]")restored.CertificatePassword=original.CertificatePassword;
            // Each masked row takes the value of the first original row with the same Name in the
            // matching table; if none exists the masked value cannot be resolved, so the whole
            // restore fails.
            foreach(var two in new[]{(restored.Headers,original.Headers),(restored.Parameters,original.Parameters),(restored.Fields,original.Fields),(restored.Variables,original.Variables)})foreach(var row in two.Item1.Where(r=>r.Value=="[masked]")){var previous=two.Item2.FirstOrDefault(r=>r.Name==row.Name)?.Value;if(previous==null)throw new ArgumentException("Masked value has no existing counterpart.");row.Value=previous;}
            return restored;
        }
        /// <summary>
        /// Checks a proposed module config and returns a deep copy of it; failures are raised as
        /// exceptions with a message for the caller.
        /// </summary>
        JObject ValidateModuleConfiguration(string module,JObject config) {
            // Size is measured on the compact serialization, so indentation in the input does not
            // count toward the 200000 limit.
            if(config.ToString(Newtonsoft.Json.Formatting.None).Length>200000)throw new ArgumentException("Configuration exceeds 200000 characters.");
            // The freshly captured config fixes the key set: ModuleKeys gets those names, every
            // expected key must be present and non-null, and any array at any depth is limited to
            // 500 items.
            var expected=CaptureModuleConfiguration(module);ModuleKeys(config,expected.Properties().Select(p=>p.Name).ToArray());foreach(var p in expected.Properties())if(config[p.Name]==null)throw new ArgumentException("Complete configuration required: "+p.Name);foreach(var a in config.Descendants().OfType<JArray>())if(a.Count>500)throw new ArgumentException("Maximum 500 rows per table.");
            switch(module){
                // Enum.TryParse also accepts numeric strings, so IsDefined rejects numbers outside
                // the enum. REGEX patterns are compiled with a 500 ms timeout purely to surface
                // syntax errors.
                case "filters":if(!Enum.TryParse<Common.FilterSystemMode>((string)config["mode"],out var fm)||!Enum.IsDefined(fm))throw new ArgumentException("Invalid filter mode.");if(config["enabled"].Type!=JTokenType.Boolean)throw new ArgumentException("enabled must be boolean.");foreach(var row in config["rows"].ToObject<Common.FilterRuleLines>(ModuleSerializer)){if(!Enum.IsDefined(row.Mode))throw new ArgumentException("Unknown filter mode.");if(row.Mode==PatternMatchMode.REGEX)new Regex(row.MatchPattern,RegexOptions.None,TimeSpan.FromMilliseconds(500));}break;
                // selectedIndex is passed to IntArg with 0 and the last row index as its bounds;
                // with no rows Math.Max keeps the upper bound at 0.
                case "sequences":foreach(var seq in config["rows"].ToObject<Common.Sequences>(ModuleSerializer)){if(seq.SequenceLines==null||seq.SequenceLines.Count>500)throw new ArgumentException("Sequence rows required, maximum 500.");foreach(var line in seq.SequenceLines){if(!Enum.IsDefined(line.Mode))throw new ArgumentException("Unknown sequence mode.");if(line.Mode==SequenceLineMode.RxMsgCompare)new Regex(line.Command,RegexOptions.None,TimeSpan.FromMilliseconds(500));}}IntArg(config,"selectedIndex",0,0,Math.Max(0,((JArray)config["rows"]).Count-1));break;
                case "variables":foreach(JObject row in (JArray)config["initialValues"]){ModuleKeys(row,"Name","Value");if(string.IsNullOrWhiteSpace(TextArg(row,"Name")))throw new ArgumentException("Variable name required.");TextArg(row,"Value");}AiAgentTools.ValidateInitialDefaults((JArray)config["initialValues"]);break;
                // Only locks, notes and maxStoredResponses may change. Rows and responses are
                // matched by position, so counts and keys must equal the current trace exactly;
                // for example, reordering two commands fails the commandKey comparison.
                case "tracer":IntArg(config,"maxStoredResponses",10,1,1000);var old=(JArray)TraceConfiguration()["rows"];var rows=(JArray)config["rows"];if(old.Count!=rows.Count)throw new ArgumentException("Preserve the complete existing trace rows; use clear as an explicit action.");for(int i=0;i<rows.Count;i++){var row=(JObject)rows[i];ModuleKeys(row,"commandKey","locked","notes","responses");if(!JToken.DeepEquals(row["commandKey"],old[i]["commandKey"])||row["locked"]?.Type!=JTokenType.Boolean||TextArg(row,"notes").Length>10000||!(row["responses"] is JArray responses)||responses.Count!=((JArray)old[i]["responses"]).Count)throw new ArgumentException("Trace identities/notes/locks invalid.");for(int j=0;j<responses.Count;j++){var r=(JObject)responses[j];ModuleKeys(r,"responseKey","locked","notes");if(!JToken.DeepEquals(r["responseKey"],old[i]["responses"][j]["responseKey"])||r["locked"]?.Type!=JTokenType.Boolean||TextArg(r,"notes").Length>10000)throw new ArgumentException("Response identities/notes/locks invalid.");}}break;
                // CanFrame.Parse is run on channel and ID with an empty payload and its result
                // discarded, so any exception it raises rejects the row. DLC must be 0..8 and
                // StartBit 0..63.
                case "can_transmit":foreach(JObject row in (JArray)config["rows"]){var message=ScalarModel<CanTxMessage>(row,TxFields);CanFrame.Parse(message.ChannelNumber,message.MessageId,Array.Empty<byte>());if(message.Dlc<0||message.Dlc>8||message.StartBit<0||message.StartBit>63)throw new ArgumentException("Classic CAN DLC/bit range invalid.");}break;
                case "can_receive":if(!new[]{"RawHex","RawDec","RawBin"}.Contains((string)config["DataRenderType"])||!new[]{"RawHex","RawDec","RawBin"}.Contains((string)config["MessageIDRenderType"])||config["DeltaAsMs"].Type!=JTokenType.Boolean)throw new ArgumentException("Invalid CAN display configuration.");break;
                // The field must fit in 64 bits: StartBit 56 with Length 8 ends at 64 and passes,
                // while StartBit 60 with Length 8 reaches 68 and fails.
                case "can_watch":foreach(JObject row in (JArray)config["rows"]){var item=WatchModel(row);if((int)row["StartBit"]<0||(int)row["Length"]<1||(int)row["StartBit"]+(int)row["Length"]>64)throw new ArgumentException("CAN watch bit range invalid.");}break;
                // Each axis needs a name, finite bounds where set, and Minimum below Maximum when
                // both are given; timeSpanIndex is passed to IntArg with bounds 0 and 3.
                case "graph":foreach(var v in (JArray)config["selectedVariables"])if(v.Type!=JTokenType.String||string.IsNullOrWhiteSpace((string)v))throw new ArgumentException("Variable names required.");IntArg(config,"timeSpanIndex",0,0,3);foreach(var axis in config["axes"].ToObject<VariableGraphWindow.AxisConfiguration[]>(ModuleSerializer)){if(string.IsNullOrWhiteSpace(axis.Name)||(axis.Minimum is { } min&&!double.IsFinite(min))||(axis.Maximum is { } max&&!double.IsFinite(max)||axis.Minimum is { } a&&axis.Maximum is { } b&&a>=b))throw new ArgumentException("Invalid chart axis.");}break;
                // Validation restores secrets first, then builds and immediately disposes a
                // request so that BuildRequest's own exceptions reject the draft.
                case "web_client":var draft=RestoreWebSecrets(config);if(draft.TimeoutSeconds<1||draft.TimeoutSeconds>600||draft.Headers==null||draft.Fields==null||draft.Parameters==null||draft.Variables==null)throw new ArgumentException("Valid timeout and complete request tables required.");using(WebHttpClient.WebServiceClient.BuildRequest(draft)){}break;
                case "web_sniffer":var sniffer=((JToken)config).ToObject<WebHttpClient.WebSnifferWindow.Configuration>(ModuleSerializer);if(sniffer.Port<1024||sniffer.Port>65535||string.IsNullOrWhiteSpace(sniffer.Hosts))throw new ArgumentException("Port/hosts invalid.");break;
            }
            // A clone is returned so later changes to the caller's object do not reach what gets
            // applied.
            return (JObject)config.DeepClone();
        }

        /// <summary>
        /// Writes a config into the live session. It reads values through direct casts and
        /// Enum.Parse, relying on the shapes ValidateModuleConfiguration enforces.
        /// </summary>
        void ApplyModuleConfiguration(string module,JObject config) {
            // Refuses while any protocol or port is active, the connect button is disabled, or a
            // running module job belongs to the current settings.
            if(OpcUaActive||FdxActive||ModbusActive||mCommunicationsHandler1.PortsAlreadyOpen||mCommunicationsHandler2.PortsAlreadyOpen||!toolStripButtonOpenConnect.Enabled)throw new InvalidOperationException("Disconnect before configuration changes.");if(moduleJobs.Values.Any(j=>j.State=="running"&&j.Session==mSimulatorSettings)){throw new InvalidOperationException("Wait for module jobs before changing configuration.");}
            switch(module){
                // Goes through the editor's ChangesApplied handler, then copies the resulting
                // settings back into the editor so it does not hold stale rules. "enabled" only
                // sets the output window's filter toggle.
                case "filters":if(mEditFiltersDockableWindow.HasUnappliedChanges)throw new InvalidOperationException("Apply or discard Filter Editor drafts first.");mEditFiltersWindow_ChangesApplied(this,Enum.Parse<Common.FilterSystemMode>((string)config["mode"]),config["rows"].ToObject<Common.FilterRuleLines>(ModuleSerializer));mEditFiltersDockableWindow.FilterRuleLines=mSimulatorSettings.FilterRules;mEditFiltersDockableWindow.FilterSystemMode=mSimulatorSettings.FilteringMode;mCommunicationsDockableWindow.FilterOutputWindowToolBarButton.Checked=(bool)config["enabled"];break;
                // Settings and the sequence handler are given the same Sequences object and the
                // same selected index.
                case "sequences":if(mSequenceBuilderDockableWindow.HasUnappliedChanges)throw new InvalidOperationException("Apply or discard Sequence Editor drafts first.");mSimulatorSettings.Sequences=config["rows"].ToObject<Common.Sequences>(ModuleSerializer);mSequenceHandler.Sequences=mSimulatorSettings.Sequences;mSimulatorSettings.SelectedSeqIndex=(int)config["selectedIndex"];mSequenceHandler.SelectedSeqIndex=mSimulatorSettings.SelectedSeqIndex;break;
                // The list is cleared and refilled in place, then handed to the variables window
                // again.
                case "variables":mSimulatorSettings.InitVariableValues.Clear();foreach(JObject row in (JArray)config["initialValues"])mSimulatorSettings.InitVariableValues.Add(new Common.AutoResponseStaticVariable{Name=(string)row["Name"],Value=(string)row["Value"]});mInitVariablesDockableWindow.InitVariables=mSimulatorSettings.InitVariableValues;break;
                // Indexes the live trace by position, which depends on the count and key checks in
                // validation; only limits, locks and notes are written before a forced re-render.
                case "tracer":var handler=mMessageTracerDockableWindow.CommandAndResponsesHandler;handler.MaxStoredResponseCountDefault=(int)config["maxStoredResponses"];var rows=(JArray)config["rows"];for(int i=0;i<rows.Count;i++){var c=handler.CommandsAndResponses.CommandsAndResponsesList[i];c.command.locked=(bool)rows[i]["locked"];c.command.notes=(string)rows[i]["notes"];var responses=(JArray)rows[i]["responses"];for(int j=0;j<responses.Count;j++){c.responses[j].locked=(bool)responses[j]["locked"];c.responses[j].notes=(string)responses[j]["notes"];}}mMessageTracerDockableWindow.Render(true);break;
                // Rows are loaded into the existing bound list; when settings hold a different
                // CanBus object, it also gets the new list, and the grid is rebound.
                case "can_transmit":if(mCanTransmitDockableWindow.DataGridView.IsCurrentCellDirty)throw new InvalidOperationException("Finish CAN Transmit cell edits first.");CanTxMessages txRows=new();foreach(JObject row in (JArray)config["rows"])txRows.Add(ScalarModel<CanTxMessage>(row,TxFields));mCanBus.CanTxMessages.Load(txRows);if(!ReferenceEquals(mSimulatorSettings.CanBus,mCanBus))mSimulatorSettings.CanBus.CanTxMessages=txRows;mCanTransmitDockableWindow.DataGridView.DataSource=mCanBus.CanTxMessages;break;
                // Distinct keeps the same object from being written twice when the settings and
                // live bus are one instance.
                case "can_receive":foreach(var bus in new[]{mSimulatorSettings.CanBus,mCanBus}.Distinct()){bus.DataRenderType=Enum.Parse<CanBusDataType>((string)config["DataRenderType"]);bus.MessageIDRenderType=Enum.Parse<CanBusDataType>((string)config["MessageIDRenderType"]);bus.DeltaAsMs=(bool)config["DeltaAsMs"];}break;
                // The watch list is cleared before loading, and orphaned items are relinked only
                // after all rows are in.
                case "can_watch":if(mCanWatchDockableWindow.DataGridView.IsCurrentCellDirty)throw new InvalidOperationException("Finish CAN Watch cell edits first.");var watchRows=new RenderableCanMessages();foreach(JObject row in (JArray)config["rows"])watchRows.Add(WatchModel(row));mCanBus.ClearCanWatchMessages();mCanBus.LoadRenderableCanMessages(watchRows);mCanBus.CanMessagesWatchList.RelinkOrphanedWatchItems();if(!ReferenceEquals(mSimulatorSettings.CanBus,mCanBus))mSimulatorSettings.CanBus.CanMessagesWatchList=watchRows;mCanWatchDockableWindow.DataGridView.DataSource=mCanBus.CanMessagesWatchList;break;
                case "graph":mVariableGraphWindow.ApplyConfiguration(config["selectedVariables"].Values<string>().ToArray(),config["axes"].ToObject<VariableGraphWindow.AxisConfiguration[]>(ModuleSerializer),(int)config["timeSpanIndex"]);break;
                case "web_client":if(mWebHttpClientDockableWindow.RequestRunning)throw new InvalidOperationException("Cancel the HTTP request first.");mWebHttpClientDockableWindow.ApplyDraft(RestoreWebSecrets(config));break;
                // The sniffer gets the new configuration first, then the four settings fields are
                // mirrored and the property grid refreshed to show them.
                case "web_sniffer":var sniffer=((JToken)config).ToObject<WebHttpClient.WebSnifferWindow.Configuration>(ModuleSerializer);webSniffer.ApplyConfiguration(sniffer);mSimulatorSettings.WebSniffer_Port=sniffer.Port;mSimulatorSettings.WebSniffer_Hosts=sniffer.Hosts;mSimulatorSettings.WebSniffer_CaptureBodies=sniffer.CaptureBodies;mSimulatorSettings.WebSniffer_WindowsProxy=sniffer.WindowsProxy;mSimulatorSettingsPropertyGrid.Refresh();break;
            }
        }
    }
}
