using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml.Serialization;

namespace CanCommunication
{
	/// <summary>One row of the CAN transmit grid.</summary>
	[Serializable]
	public class CanTxMessage
	{
		public CanTxMessage() { }

		public CanTxMessage(CanTxMessage o)
		{
			ChannelNumber = o.ChannelNumber; MessageId = o.MessageId; DataType = o.DataType; ByteOrder = o.ByteOrder; Function = o.Function;
			Data = o.Data; Dlc = o.Dlc; StartBit = o.StartBit; RepeatMS = o.RepeatMS; RepeatEnabled = o.RepeatEnabled; Notes = o.Notes;
			Gain = o.Gain; Offset = o.Offset; Stopwatch = o.Stopwatch; CanMessageDictionaryRef = o.CanMessageDictionaryRef;
		}

		public string ChannelNumber { get; set; } = "1";
		public string MessageId { get; set; } = "0";
		public string DataType { get; set; } = nameof(CanBusDataType.RawHex);
		public string ByteOrder { get; set; } = nameof(CanBusByteOrder.LSB);
		public string Function { get; set; } = nameof(CanBusTransmitFunction.None);
		public string Data { get; set; } = "00 00 00 00 00 00 00 00";
		public int Dlc { get; set; } = 8;
		public int StartBit { get; set; }
		public double Gain { get; set; } = 1;
		public double Offset { get; set; }
		public string RepeatMS { get; set; } = nameof(CanBusRepeatMS.ms100);
		public bool RepeatEnabled { get; set; }
		public string Notes { get; set; } = "";

		/// <summary>The bus clock, for generated waveforms.</summary>
		[XmlIgnore] public Stopwatch Stopwatch { get; set; }

		/// <summary>The bus's latest received frames by "channel_ID", for cloning.</summary>
		[XmlIgnore] public Dictionary<string, CanRxMessage> CanMessageDictionaryRef { get; set; }
	}

	/// <summary>The rows of the CAN transmit grid.</summary>
	[Serializable]
	public class CanTxMessages : System.ComponentModel.BindingList<CanTxMessage> { }
}
