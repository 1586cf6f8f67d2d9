/*
 * Runs workspace actions (new, open, open_layout, save, save_layout, export) for the form, and can
 * return the rows of a data grid as JSON. WorkspaceAction first refuses to run while
 * communications, capture, HTTP requests or jobs are active. For new, open and open_layout it then
 * requires unsaved settings and editor drafts to be dealt with. Open reads the file once to check
 * it before LoadSimulatorFile loads it, and save copies state from the dockable editors into the
 * settings object and writes it through a temporary file.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Common;
using Common_DataTypes;
using FilterHandlerSystem;
using MessageHandlerSystem;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Opc.Ua;
using SequenceHandlerSystem;
using System.Xml;
using System.Xml.Serialization;
using WebHttpClient;
using WeifenLuo.WinFormsUI.Docking;
using System.Linq;
using static System.Net.Mime.MediaTypeNames;
using CommunicationsHandlerSystem;

namespace CommunicationSimulator
{
    public partial class ChromeForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Uses the first DataGridView found under parent and pages its rows after removing the
        /// uncommitted new row, so offset 10 with limit 5 returns data rows 11 to 15; with no grid
        /// the result is an empty array.
        /// </summary>
        private static JArray GridSnapshot(Control parent, int offset, int limit)
        {
            var grid = DescendantControls(parent).OfType<DataGridView>().FirstOrDefault();
            if (grid is null) return new JArray();
            return new JArray(grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Skip(offset).Take(limit).Select(row =>
            {
                var o = new JObject();
                // Each key joins the header text with the column index, so two columns both headed
                // "Value" at indexes 2 and 5 become "Value#2" and "Value#5" and neither overwrites
                // the other.
                foreach (DataGridViewCell c in row.Cells) o[grid.Columns[c.ColumnIndex].HeaderText + "#" + c.ColumnIndex] = Convert.ToString(c.FormattedValue);
                return o;
            }));
        }

        private JObject WorkspaceAction(string action, JObject args)
        {
            ModuleKeys(args, "path", "overwrite", "discardUnsaved", "module");
            // This check runs before any action, save and export included; a disabled connect
            // button also counts as busy.
            if (OpcUaActive || FdxActive || ModbusActive || mCommunicationsHandler1.PortsAlreadyOpen || mCommunicationsHandler2.PortsAlreadyOpen || !toolStripButtonOpenConnect.Enabled || webSniffer.ProxyRunning || mWebHttpClientDockableWindow.RequestRunning || moduleJobs.Values.Any(j => j.State == "running")) throw new InvalidOperationException("Stop communications, capture and jobs before workspace operations.");
            // Save always writes to the current simulator path and ignores args["path"]; the other
            // actions make the given path absolute, or get null when none is passed.
            var path = action == "save" ? mCurrentFullPathForSimulator : args["path"] is null ? null : Path.GetFullPath(TextArg(args, "path"));
            // When discardUnsaved is missing or null it counts as false, so dirty settings block
            // these actions unless the caller passes true.
            if ((action == "new" || action == "open" || action == "open_layout") && mSettingsDirty && !((bool?)args["discardUnsaved"] ?? false)) throw new InvalidOperationException("Save changes first or explicitly pass discardUnsaved:true.");
            if ((action == "new" || action == "open" || action == "open_layout") && (mSequenceBuilderDockableWindow.HasUnappliedChanges || mEditFiltersDockableWindow.HasUnappliedChanges || mMessageHandler.are.HasUnappliedChanges)) throw new InvalidOperationException("Apply or discard editor drafts first.");

            if (action == "new")
            {
                var aiFlags = TypeDescriptor.GetProperties(mSimulatorSettings).Cast<PropertyDescriptor>().Where(p => p.Name.StartsWith("AI_") && p.PropertyType == typeof(bool) && !(bool)p.GetValue(mSimulatorSettings)!).Select(p => p.Name).ToArray();
                mSettingsDirty = false;
                toolStripButton_NewFile_Click(this, EventArgs.Empty);
                foreach (var name in aiFlags) TypeDescriptor.GetProperties(mSimulatorSettings)[name]!.SetValue(mSimulatorSettings, false);
                mSimulatorSettingsPropertyGrid.Refresh();
                return Object(new { path = mCurrentFullPathForSimulator, dirty = true });
            }

            // Every remaining action needs a path; save fails here when no simulator file is
            // current.
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("An explicit file path is required.");
            if (action == "open")
            {
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var reader = XmlReader.Create(f, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, CloseInput = false }))
                {
                    // The file is read here only to check it, with DTD processing prohibited and
                    // no resolver; LoadSimulatorFile below loads it again from the path.
                    var opened = (CommunicationSimulatorSettings)new XmlSerializer(typeof(CommunicationSimulatorSettings)).Deserialize(reader)!;
                    if (opened.Communication_Type == CommunicationType.EtherCAT_Master && !ApplicationFeatures.EtherCatMasterEnabled) throw new InvalidOperationException("The requested communication feature is disabled in application settings.");
                    // Rejects the file if any AI_ flag that is false now is true in it; for
                    // example AI_X false now and true in the file throws, while flags already true
                    // pass.
                    if (TypeDescriptor.GetProperties(opened).Cast<PropertyDescriptor>().Any(p => p.Name.StartsWith("AI_") && p.PropertyType == typeof(bool) && (bool)p.GetValue(opened)! && !(bool)p.GetValue(mSimulatorSettings)!)) throw new InvalidOperationException("Opening this file would enable AI permissions/preferences. Open it manually to review them.");
                    if (opened.VariableMulticast || opened.Auto_Respond || opened.Heartbeat_Enabled) throw new InvalidOperationException("Open this file manually to review its enabled runtime features.");
                    if (!LoadSimulatorFile(path)) throw new InvalidOperationException("Simulator file did not load. Read the Message Window.");
                }
            }
            else if (action == "open_layout")
            {
                // Panels are rebuilt through GetContentFromPersistString; this action has no
                // overwrite check.
                using (var f = File.OpenRead(path!)) dockPanel1.LoadFromXml(f, GetContentFromPersistString);
            }
            else
            {
                // The overwrite guard covers save_layout and export; save always replaces its own
                // current file.
                if (File.Exists(path) && action != "save" && !((bool?)args["overwrite"] ?? false)) throw new InvalidOperationException("File exists. Explicit overwrite:true is required.");
                // Export writes the module's contents as indented JSON, read with at most 50000
                // characters and 200 entries.
                if (action == "save_layout") dockPanel1.SaveAsXml(path!);
                else if (action == "export") File.WriteAllText(path!, ReadModule(TextArg(args, "module"), new JObject { ["maxCharacters"] = 50000, ["limit"] = 200 }).ToString(Newtonsoft.Json.Formatting.Indented));
                else
                {
                    // If the sequence editor can't produce its sequences, nothing is written and
                    // the settings stay unchanged.
                    if (!mSequenceBuilderDockableWindow.TryCaptureSequences(out var captured)) throw new InvalidOperationException("Sequence draft cannot be saved.");
                    mSimulatorSettings.Sequences = captured;
                    mSimulatorSettings.SelectedSeqIndex = mSequenceBuilderDockableWindow.SelectedSeqIndex;
                    mSimulatorSettings.ScriptingCode.ScriptCode = mScriptingSystemEditorDockableWindow.ScriptCode;
                    mSimulatorSettings.CommandsAndResponses = mMessageTracerDockableWindow.CommandAndResponsesHandler.CommandsAndResponses;
                    mSimulatorSettings.CanBus = mCanBus;
                    mSimulatorSettings.SimulatorVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    // Serializes to a uniquely named sibling file and then moves it over the
                    // target, so a failed write leaves the old file intact; finally deletes the
                    // temp file if the move didn't happen.
                    var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        using (var writer = File.CreateText(temp)) new XmlSerializer(mSimulatorSettings.GetType()).Serialize(writer, mSimulatorSettings);
                        File.Move(temp, path, true);
                    }
                    finally { if (File.Exists(temp)) File.Delete(temp); }
                    // The current path, dirty flag and program state change only after the move
                    // succeeds.
                    mCurrentFullPathForSimulator = path;
                    ClearDirtyFlag();
                    SaveProgramState();
                }
            }
            return Object(new { path = path, ok = true });
        }
    }
}
