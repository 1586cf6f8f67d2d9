using System.Collections.Generic;

namespace CanCommunication
{
	/// <summary>A CAN interface session: open a device, configure its channels, send and drain received frames into a <see cref="CanBus"/>.</summary>
	public interface ICanDevice
	{
		string HardwareID { get; set; }
		string DeviceDescription { get; set; }
		string DeviceFriendlyName { get; set; }
		IList<CanChannelDescriptor> Channels { get; }
		bool IsOpen { get; }
		CanBus CanBus { get; set; }
		int Channel1BaudRate { get; set; }
		int Channel2BaudRate { get; set; }
		bool Open(string hardwareID);
		void Configure(IList<CanChannelConfiguration> channels);
		void SetChannelBaudRate(int channelNumber, int baud);
		void TransmitMessage(string channel, string messageID, byte[] message);
		int ReadMessages();
		bool Close();
	}

	/// <summary>One channel of a CAN device: its number in the simulator and its number in the driver.</summary>
	public sealed class CanChannelDescriptor
	{
		public CanChannelDescriptor(int number, int nativeNumber, string name) { Number = number; NativeNumber = nativeNumber; Name = name; }
		public int Number { get; private set; }
		public int NativeNumber { get; private set; }
		public string Name { get; private set; }
	}

	/// <summary>The wanted state of one channel when connecting.</summary>
	public sealed class CanChannelConfiguration
	{
		public int Number { get; set; }
		public int BaudRate { get; set; }
		public bool Enabled { get; set; }
	}
}
