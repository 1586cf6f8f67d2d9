/*
 * Holds a fixed set of CAN drivers, runs discovery across them and turns a saved identity string
 * back into a device. Discovery and lookups share one lock. Each scan stores its devices by
 * HardwareID so that GetKnown can resolve them later, and Create picks the driver from the
 * identity's prefix.
 */
using System.Collections.Generic;
using System.Linq;

namespace CanCommunication
{
	public static class CanDeviceRegistry
	{
		private static readonly CanDeviceProvider[] providers = new[] {
			new CanDeviceProvider("intrepid", "Intrepid", ICanDevice_Neo.Discover, id => new ICanDevice_Neo { HardwareID = id }),
			new CanDeviceProvider("kvaser", "Kvaser", KvaserCanDevice.Discover, id => new KvaserCanDevice { HardwareID = id }),
			new CanDeviceProvider("vector", "Vector", VectorCanDevice.Discover, id => new VectorCanDevice { HardwareID = id }),
			new CanDeviceProvider("peak", "PEAK", PeakCanDevice.Discover, id => new PeakCanDevice { HardwareID = id }),
			new CanDeviceProvider("ixxat", "IXXAT", ICanDevice_IXXAT_V3.Discover, id => new ICanDevice_IXXAT_V3 { HardwareID = id })
		};
		internal static readonly object DiscoveryLock = new object();
		/// <summary>
		/// Each scan adds or replaces entries but never removes them, so a device missing from a
		/// later scan can still be resolved.
		/// </summary>
		private static readonly Dictionary<string, CanDeviceDescriptor> known = new Dictionary<string, CanDeviceDescriptor>();
		/// <summary>
		/// Tries the identity as given, then with the "intrepid:" prefix, so a bare "ABC" also
		/// matches a device stored as "intrepid:ABC". A null identity gives null.
		/// </summary>
		public static CanDeviceDescriptor? GetKnown(string? identity) { lock (DiscoveryLock) return identity != null && (known.TryGetValue(identity, out var d) || known.TryGetValue("intrepid:" + identity, out d)) ? d : null; }
		public static CanDiscoveryResult Discover() => Discover((IEnumerable<CanDeviceProvider>)providers);
		public static CanDiscoveryResult Discover(IEnumerable<CanDeviceProvider> registeredProviders)
		{
			lock (DiscoveryLock)
			{
				var result = new CanDiscoveryResult();
				foreach (var provider in registeredProviders) DiscoverProvider(result, provider.Name, provider.Discover);
				foreach (var device in result.Devices) known[device.HardwareID] = device;
				return result;
			}
		}
		private static void DiscoverProvider(CanDiscoveryResult result, string name, System.Func<IList<CanDeviceDescriptor>> scan)
		{
			// A driver that throws is recorded as "Name: message", and the remaining drivers still
			// run.
			try { result.Devices.AddRange(scan()); }
			catch (System.Exception ex) { result.Errors.Add(name + ": " + ex.Message); }
		}
		public static ICanDevice Create(string identity)
		{
			if (string.IsNullOrEmpty(identity) || identity.Trim().Length == 0) throw new System.ArgumentException("Select a CAN device before connecting.");
			// The text before the first colon selects the driver, e.g. "peak:7" gives "peak", and
			// an identity with no colon falls back to "intrepid". The driver matches
			// case-insensitively, and its factory gets the whole identity with the prefix
			// included.
			string providerId = identity.IndexOf(':') < 0 ? "intrepid" : identity.Substring(0, identity.IndexOf(':'));
			var provider = providers.FirstOrDefault(p => System.StringComparer.OrdinalIgnoreCase.Equals(p.Id, providerId));
			if (provider == null) throw new System.ArgumentException("Unknown CAN provider in saved device identity.");
			return provider.Create(identity);
		}
	}
}
