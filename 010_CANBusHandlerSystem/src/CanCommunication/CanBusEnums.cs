using System.ComponentModel;

namespace CanCommunication
{
	/// <summary>How CAN bytes or signals are shown or sent. Every member carries the text the transmit grid lists.</summary>
	public enum CanBusDataType
	{
		[Description("Default")] Default,
		[Description("Raw Hex")] RawHex,
		[Description("Raw Dec")] RawDec,
		[Description("Raw Bin")] RawBin,
		[Description("Raw Bit")] RawBit,
		[Description("SInt8")] SInt8,
		[Description("SInt16")] SInt16,
		[Description("SInt32")] SInt32,
		[Description("SInt64")] SInt64,
		[Description("UInt8")] UInt8,
		[Description("UInt16")] UInt16,
		[Description("UInt32")] UInt32,
		[Description("UInt64")] UInt64,
		[Description("Float32")] Float32,
		[Description("Float64")] Float64,
		[Description("ASCII")] Ascii,
		[Description("Raw Hex")] Hex = RawHex,
		[Description("Raw Dec")] Decimal = RawDec,
	}

	/// <summary>Byte order of a CAN signal, as DBC files write it.</summary>
	public enum CanBusByteOrder
	{
		[Description("MSB (Motorola)")] MSB,
		[Description("LSB (Intel)")] LSB,
	}

	/// <summary>Generator of a transmit row's data.</summary>
	public enum CanBusTransmitFunction
	{
		[Description("None")] None,
		[Description("Sine")] SineWave,
		[Description("Square")] SquareWave,
		[Description("Sawtooth")] SawtoothWave,
		[Description("Triangle")] TriangleWave,
		[Description("Clone ID")] CloneChannel,
	}

	/// <summary>Repeat periods of a transmit row; the number in the name is milliseconds.</summary>
	public enum CanBusRepeatMS
	{
		[Description("1 ms")] ms1,
		[Description("5 ms")] ms5,
		[Description("10 ms")] ms10,
		[Description("20 ms")] ms20,
		[Description("50 ms")] ms50,
		[Description("100 ms")] ms100,
		[Description("200 ms")] ms200,
		[Description("500 ms")] ms500,
		[Description("1000 ms")] ms1000,
		[Description("2000 ms")] ms2000,
		[Description("5000 ms")] ms5000,
	}

	/// <summary>Number base shared by the CAN windows.</summary>
	public enum CanNumberFormat { Hex, Decimal }

	/// <summary>Whether CAN windows show the time between frames or the update rate.</summary>
	public enum CanTimeDeltaFormat { Milliseconds, Hertz }
}
