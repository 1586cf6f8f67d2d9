/*
 * Warns when the Windows adapter picked for capture still has common Microsoft protocols or
 * clients bound. ReadWarning turns the NPF capture name into an interface GUID, reads that
 * adapter's binding settings over WMI, and hands the component-to-enabled map to BindingWarning.
 * BindingWarning names the enabled components it knows, or returns null when none are enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace CommunicationSimulator
{
    internal static class EtherCatNicPreflight
    {
        internal static string BindingWarning(IReadOnlyDictionary<string, bool> bindings)
        {
            // An empty map means no binding rows were read, so the state is reported as
            // unverifiable rather than returning null.
            if (bindings.Count == 0)
            {
                return "Could not verify network bindings for the selected adapter.";
            }

            var components = new Dictionary<string, string>
            {
                ["ms_tcpip"] = "IPv4",
                ["ms_tcpip6"] = "IPv6",
                ["ms_server"] = "File and Printer Sharing for Microsoft Networks",
                ["ms_msclient"] = "Client for Microsoft Networks",
            };

            var enabled = components
                .Where(pair => bindings.TryGetValue(pair.Key, out var bound) && bound)
                .Select(pair => pair.Value)
                .ToArray();

            return enabled.Length == 0 ? null : "Enabled on this adapter: " + string.Join(", ", enabled) + ".";
        }

        internal static string ReadWarning(string captureIdentifier)
        {
            const string prefix = "\\Device\\NPF_";
            // A name without the NPF prefix or with a non-GUID remainder throws instead of
            // producing a warning.
            if (!captureIdentifier.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !Guid.TryParse(captureIdentifier.Substring(prefix.Length), out var guid))
                throw new ArgumentException("The selected adapter has no valid Windows interface identity.");

            var scope = new ManagementScope(@"\\.\root\StandardCimv2") { Options = { Timeout = TimeSpan.FromSeconds(5) } };
            var options = new EnumerationOptions { Timeout = TimeSpan.FromSeconds(5), ReturnImmediately = true };
            // Format "B" wraps the GUID in braces, so the LIKE pattern selects InstanceIDs
            // beginning with that GUID followed by "::".
            var query = new ObjectQuery("SELECT ComponentID, Enabled FROM MSFT_NetAdapterBindingSettingData WHERE InstanceID LIKE '" + guid.ToString("B") + "::%'");
            using var searcher = new ManagementObjectSearcher(scope, query, options);
            using var objects = searcher.Get();
            var bindings = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (ManagementObject binding in objects)
            using (binding)
            if (binding["ComponentID"] is string id && binding["Enabled"] is bool enabled) bindings[id] = enabled;
            return BindingWarning(bindings);
        }
    }
}
