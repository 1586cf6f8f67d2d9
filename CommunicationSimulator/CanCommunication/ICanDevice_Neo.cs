using System;
using System.Collections.Generic;

namespace CanCommunication
{
	/// <summary>
	/// Intrepid neoVI/ValueCAN provider. Its vendor driver (icsneo40) is not part of this build, so discovery reports it
	/// as unavailable and a saved Intrepid device cannot be opened.
	/// </summary>
	public sealed class ICanDevice_Neo : CanSession
	{
		private const string Missing = "the Intrepid neoVI driver (icsneo40) is not available in this build.";
		public override string ProviderId => "intrepid";
		public static IList<CanDeviceDescriptor> Discover() => throw new NotSupportedException(Missing);
		protected override void OpenNative(string hardwareID) => throw new NotSupportedException("Cannot open " + hardwareID + ": " + Missing);
		protected override void CloseNative() { }
		protected override void ConfigureNative(IList<CanChannelConfiguration> channels) => throw new NotSupportedException(Missing);
		protected override void SetBaudNative(int channel, int baud) => throw new NotSupportedException(Missing);
		protected override void PollNative() { }
		protected override void TransmitNative(CanFrame frame) => throw new NotSupportedException(Missing);
	}
}
