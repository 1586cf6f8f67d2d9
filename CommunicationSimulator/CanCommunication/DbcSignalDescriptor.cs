using System.Collections.Generic;

namespace CanCommunication
{
	/// <summary>One signal (SG_) of a DBC message with its scaling, value table and multiplexing.</summary>
	public class DbcSignalDescriptor
	{
		public DbcMessageDescriptor MessageDescriptor { get; set; }
		public string SignalName { get; set; }
		public int StartBit { get; set; }
		public int Length { get; set; }
		/// <summary>"LSB" (Intel) or "MSB" (Motorola).</summary>
		public string ByteOrder { get; set; }
		public bool Signed { get; set; }
		public double Factor { get; set; } = 1;
		public double Offset { get; set; }
		public double Min { get; set; }
		public double Max { get; set; }
		public string? FactorLiteral { get; set; }
		public string? OffsetLiteral { get; set; }
		public string Unit { get; set; }
		public string Comment { get; set; }
		public bool IsMultiplexer { get; set; }
		public ulong? MultiplexerValue { get; set; }
		public List<DbcMultiplexCondition> MultiplexConditions { get; set; } = new List<DbcMultiplexCondition>();
		/// <summary>0 integer, 1 IEEE float (32 bits), 2 IEEE double (64 bits).</summary>
		public int DataType { get; set; }
		public Dictionary<string, string> ValueDescriptions { get; set; } = new Dictionary<string, string>();

		public string MessageID => MessageDescriptor?.MessageID;

		/// <summary>The watch data type that shows this signal's raw value.</summary>
		public CanBusDataType RenderDataType => DataType == 1 ? CanBusDataType.Float32 : DataType == 2 ? CanBusDataType.Float64
			: Length <= 8 ? (Signed ? CanBusDataType.SInt8 : CanBusDataType.UInt8) : Length <= 16 ? (Signed ? CanBusDataType.SInt16 : CanBusDataType.UInt16)
			: Length <= 32 ? (Signed ? CanBusDataType.SInt32 : CanBusDataType.UInt32) : (Signed ? CanBusDataType.SInt64 : CanBusDataType.UInt64);

		public string RenderDataTypeStr => RenderDataType.ToString();
	}
}
