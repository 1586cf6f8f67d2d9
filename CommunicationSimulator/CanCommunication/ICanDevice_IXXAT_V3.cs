using System;
using System.Collections.Generic;
using System.Linq;

namespace CanCommunication
{
	/// <summary>
	/// IXXAT provider: discovery lists the devices of the VCI4 driver (<see cref="ICanDevices_IXXAT_V3"/>); no IXXAT CAN
	/// session exists in this build, so a listed device cannot be opened.
	/// </summary>
	public sealed class ICanDevice_IXXAT_V3 : CanSession
	{
		private const string Missing = "no IXXAT CAN session is available in this build.";
		public override string ProviderId => "ixxat";
		public static IList<CanDeviceDescriptor> Discover() => new ICanDevices_IXXAT_V3().ScanForDevices()
			.Select(d => new CanDeviceDescriptor("ixxat", "ixxat:" + d.HardwareID, d.DeviceDescription, d.Channels, () => new ICanDevice_IXXAT_V3 { HardwareID = "ixxat:" + d.HardwareID })).ToList();
		protected override void OpenNative(string hardwareID) => throw new NotSupportedException("Cannot open " + hardwareID + ": " + Missing);
		protected override void CloseNative() { }
		protected override void ConfigureNative(IList<CanChannelConfiguration> channels) => throw new NotSupportedException(Missing);
		protected override void SetBaudNative(int channel, int baud) => throw new NotSupportedException(Missing);
		protected override void PollNative() { }
		protected override void TransmitNative(CanFrame frame) => throw new NotSupportedException(Missing);
	}
}
