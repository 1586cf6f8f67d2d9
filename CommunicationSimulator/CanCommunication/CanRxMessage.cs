using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace CanCommunication
{
	/// <summary>
	/// The latest frame of one CAN message ID on one channel, as the receive window shows it: bytes, timing, decoded signals
	/// and the age of each byte.
	/// </summary>
	[Serializable]
	public class CanRxMessage
	{
		private byte[] rawBytes = new byte[0];
		private DateTime timeStamp;
		[NonSerialized] private long[] byteChangedAt = new long[0];
		[NonSerialized] private long? frozenAt;
		[NonSerialized] private List<DbcSignalValue> signals = new List<DbcSignalValue>();

		public string ChannelNumber { get; set; }

		/// <summary>Decimal ID with "x" appended for an extended ID.</summary>
		public string MessageId { get; set; }

		public byte[] RawBytes
		{
			get { return rawBytes; }
			set
			{
				byte[] next = value ?? new byte[0];
				long now = Stopwatch.GetTimestamp();
				long[] changed = new long[next.Length];
				for (int i = 0; i < next.Length; i++)
					changed[i] = i < rawBytes.Length && i < byteChangedAt.Length && rawBytes[i] == next[i] ? byteChangedAt[i] : now;
				byteChangedAt = changed;
				rawBytes = next;
			}
		}

		/// <summary>Setting a later time updates <see cref="DeltaMS"/> (milliseconds, or Hertz when not <see cref="DeltaAsMS"/>).</summary>
		public DateTime TimeStamp
		{
			get { return timeStamp; }
			set
			{
				double ms = (value - timeStamp).TotalMilliseconds;
				if (timeStamp != default(DateTime) && ms > 0) DeltaMS = DeltaAsMS ? ms : 1000 / ms;
				timeStamp = value;
			}
		}

		public double HardwareTimeStamp { get; set; }
		public int ByteCount { get; set; }
		public string TxRx { get; set; }
		public bool IsRemote { get; set; }
		public string Notes { get; set; }
		public bool DeltaAsMS { get; set; } = true;
		public double DeltaMS { get; set; }
		public CanBusDataType MessageIDRenderType { get; set; }
		public CanBusDataType DataRenderType { get; set; }

		public int DLC => ByteCount;

		[XmlIgnore]
		public List<DbcSignalValue> Signals => signals;

		public string MessageIdAsString
		{
			get
			{
				string id = MessageId ?? "";
				bool extended = id.EndsWith("x", StringComparison.Ordinal);
				if (MessageIDRenderType != CanBusDataType.RawHex || !uint.TryParse(extended ? id.Substring(0, id.Length - 1) : id, NumberStyles.None, CultureInfo.InvariantCulture, out uint value))
					return id;
				return value.ToString(extended ? "X8" : "X3") + (extended ? "x" : "");
			}
		}

		/// <summary>The bytes in the receive window's layout: hex 01-02-03-04 - 05..., decimal 001 002 003 004   005...</summary>
		public string DataAsString
		{
			get
			{
				bool dec = DataRenderType == CanBusDataType.RawDec;
				return string.Concat(rawBytes.Select((b, i) => (i == 0 ? "" : dec ? (i % 4 == 0 ? "   " : " ") : (i % 4 == 0 ? " - " : "-"))
					+ (DataRenderType == CanBusDataType.RawBin ? Convert.ToString(b, 2).PadLeft(8, '0') : b.ToString(dec ? "D3" : "X2"))));
			}
		}

		/// <summary>0 while a byte changed in the last two seconds, then one level more each second up to 4.</summary>
		public int GetByteFadeLevel(int index)
		{
			if (index < 0 || index >= byteChangedAt.Length) return 0;
			double seconds = Math.Max(0, (double)((frozenAt ?? Stopwatch.GetTimestamp()) - byteChangedAt[index]) / Stopwatch.Frequency);
			return seconds < 2 ? 0 : (int)Math.Min(4, Math.Floor(seconds) - 1);
		}

		/// <summary>A copy that no longer changes or ages (for paused and recorded views).</summary>
		public CanRxMessage CreateSnapshot()
		{
			long now = Stopwatch.GetTimestamp();
			var copy = (CanRxMessage)MemberwiseClone();
			copy.rawBytes = (byte[])rawBytes.Clone();
			copy.byteChangedAt = (long[])byteChangedAt.Clone();
			copy.frozenAt = frozenAt ?? now;
			copy.signals = signals.Select(s => s.Snapshot(now)).ToList();
			return copy;
		}

		/// <summary>Decodes the signals of <paramref name="descriptor"/> from the current bytes; none without a descriptor.</summary>
		public void UpdateSignals(DbcMessageDescriptor? descriptor)
		{
			var next = new List<DbcSignalValue>();
			var cache = new Dictionary<DbcSignalDescriptor, string>();
			long now = Stopwatch.GetTimestamp();
			foreach (var signal in descriptor?.SignalDescriptors ?? new List<DbcSignalDescriptor>())
			{
				DbcDecoder.Decode(signal, this, cache, out string status, out string identity, out string display);
				var previous = signals.FirstOrDefault(s => s.SignalName == signal.SignalName);
				next.Add(new DbcSignalValue { SignalName = signal.SignalName, Value = display, Status = status, Identity = identity,
					ChangedAt = previous != null && previous.Identity == identity ? previous.ChangedAt : now });
			}
			signals = next;
		}
	}
}
