using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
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

		/// <summary>The generator's data now: the cloned frame (Data "channel_ID") or the waveform value (Data "Hz,Min,Max")
		/// at the bus clock, scaled by Gain and Offset and written as DataType in ByteOrder.</summary>
		[XmlIgnore] public byte[] DataFromGenerator
		{
			get
			{
				string data = Common.Utilities.ReplaceVariablesNameWithValues(Data);
				if (Function == nameof(CanBusTransmitFunction.CloneChannel))
					return CanMessageDictionaryRef != null && CanMessageDictionaryRef.TryGetValue(data.Trim(), out var frame) ? (byte[])frame.RawBytes.Clone() : new byte[0];
				var p = data.Split(',').Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
				double phase = (Stopwatch?.Elapsed.TotalSeconds ?? 0) * p[0] % 1;
				double shape = Function == nameof(CanBusTransmitFunction.SineWave) ? 0.5 + 0.5 * Math.Sin(2 * Math.PI * phase) : Function == nameof(CanBusTransmitFunction.SquareWave) ? (phase < 0.5 ? 1 : 0)
					: Function == nameof(CanBusTransmitFunction.SawtoothWave) ? phase : 1 - Math.Abs(2 * phase - 1);
				double raw = (p[1] + (p[2] - p[1]) * shape - Offset) / Gain, whole = Math.Round(raw);
				byte[] bytes = (CanBusDataType)Enum.Parse(typeof(CanBusDataType), DataType) switch
				{
					CanBusDataType.SByte => new[] { (byte)(sbyte)whole }, CanBusDataType.Byte => new[] { (byte)whole },
					CanBusDataType.Int16 => BitConverter.GetBytes((short)whole), CanBusDataType.UShort => BitConverter.GetBytes((ushort)whole),
					CanBusDataType.Int32 => BitConverter.GetBytes((int)whole), CanBusDataType.UInt => BitConverter.GetBytes((uint)whole),
					CanBusDataType.Int64 => BitConverter.GetBytes((long)whole), CanBusDataType.ULong => BitConverter.GetBytes((ulong)whole),
					CanBusDataType.Float => BitConverter.GetBytes((float)raw), _ => BitConverter.GetBytes(raw),
				};
				if (ByteOrder == "MSB") Array.Reverse(bytes);
				return bytes;
			}
		}
	}

	/// <summary>The rows of the CAN transmit grid.</summary>
	[Serializable]
	public class CanTxMessages : System.ComponentModel.BindingList<CanTxMessage>
	{
		/// <summary>Replaces the rows with copies of a loaded file's rows.</summary>
		public void Load(IEnumerable<CanTxMessage> rows)
		{
			var copies = rows?.Select(row => new CanTxMessage(row)).ToList() ?? new List<CanTxMessage>();
			Clear();
			foreach (var row in copies) Add(row);
		}
	}
}
