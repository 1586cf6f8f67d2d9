/*
 * Describes CAN hardware found during discovery and the drivers that find it. A
 * CanDeviceDescriptor holds a device's identity and channels and opens a session through its
 * stored factory. CanDiscoveryResult collects the devices and per-driver error text from one scan.
 * CanDeviceProvider pairs a driver's scan delegate with a delegate that builds a device from a
 * saved identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CanCommunication
{
	/// <summary>A discovered CAN device with channel capabilities; no hardware session is active.</summary>
	public sealed class CanDeviceDescriptor
	{
		private readonly Func<ICanDevice> factory;
		public string ProviderId { get; private set; }
		public string HardwareID { get; private set; }
		public string DeviceDescription { get; private set; }
		public IList<CanChannelDescriptor> Channels { get; private set; }
		/// <summary>
		/// Built on every read, e.g. description "Box", identity "kvaser:42" and two channels give
		/// "Box — kvaser:42 (2 channel(s))".
		/// </summary>
		public string DeviceFriendlyName { get { return DeviceDescription + " — " + HardwareID + " (" + Channels.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " channel(s))"; } }
		/// <summary>
		/// The channel list is copied into a read-only list, so later changes to the caller's list
		/// do not show here.
		/// </summary>
		public CanDeviceDescriptor(string provider, string identity, string name, IList<CanChannelDescriptor> channels, Func<ICanDevice> factory)
		{ ProviderId = provider; HardwareID = identity; DeviceDescription = name; Channels = channels.ToList().AsReadOnly(); this.factory = factory; }
		public ICanDevice CreateSession() => factory();
	}
	public sealed class CanDiscoveryResult { public List<CanDeviceDescriptor> Devices { get; } = new List<CanDeviceDescriptor>(); public List<string> Errors { get; } = new List<string>(); }
	/// <summary>One CAN interface driver and its discovery/factory contract.</summary>
	public sealed class CanDeviceProvider
	{
		public string Id { get; private set; }
		public string Name { get; private set; }
		public Func<IList<CanDeviceDescriptor>> Discover { get; private set; }
		public Func<string, ICanDevice> Create { get; private set; }
		public CanDeviceProvider(string id, string name, Func<IList<CanDeviceDescriptor>> discover, Func<string, ICanDevice> create) { Id = id; Name = name; Discover = discover; Create = create; }
	}
}
