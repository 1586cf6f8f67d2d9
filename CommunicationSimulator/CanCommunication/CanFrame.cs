using System;
using System.Globalization;

namespace CanCommunication
{
	/// <summary>One classic CAN frame as a device sends or receives it.</summary>
	public sealed class CanFrame
	{
		public int Channel { get; set; }
		public uint Id { get; set; }
		public bool Extended { get; set; }
		public bool Remote { get; set; }
		public bool Transmitted { get; set; }
		public byte[] Data { get; set; } = new byte[0];
		public int Dlc { get; set; }
		public double HardwareMilliseconds { get; set; }
		public DateTime Timestamp { get; set; }

		/// <summary>Reads a channel number and a message ID written in decimal, with "x" appended for an extended ID.</summary>
		public static CanFrame Parse(string channel, string messageId, byte[] data)
		{
			if (!int.TryParse(channel, NumberStyles.None, CultureInfo.InvariantCulture, out int number) || number < 1)
				throw new ArgumentException("Invalid CAN channel: " + channel + ".");
			string id = (messageId ?? "").Trim();
			bool extended = id.EndsWith("x", StringComparison.OrdinalIgnoreCase);
			if (!uint.TryParse(extended ? id.Substring(0, id.Length - 1) : id, NumberStyles.None, CultureInfo.InvariantCulture, out uint value) || value > (extended ? 0x1FFFFFFFu : 0x7FFu))
				throw new ArgumentException("Invalid CAN message ID: " + messageId + ". Standard IDs are 0-2047, extended IDs 0-536870911 followed by x.");
			if (data == null || data.Length > 8) throw new ArgumentException("A classic CAN frame carries 0 to 8 data bytes.");
			return new CanFrame { Channel = number, Id = value, Extended = extended, Data = (byte[])data.Clone(), Dlc = data.Length, Timestamp = DateTime.Now };
		}

		public CanRxMessage ToMessage() => new CanRxMessage
		{
			ChannelNumber = Channel.ToString(CultureInfo.InvariantCulture),
			MessageId = Id.ToString(CultureInfo.InvariantCulture) + (Extended ? "x" : ""),
			RawBytes = (byte[])Data.Clone(),
			TimeStamp = Timestamp,
			HardwareTimeStamp = HardwareMilliseconds,
			ByteCount = Dlc,
			TxRx = Transmitted ? "Tx" : "Rx",
			IsRemote = Remote,
		};
	}
}
