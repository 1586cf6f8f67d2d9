using System.ComponentModel;

namespace CanCommunication
{
	/// <summary>
	/// How CAN bytes or signals are shown or sent. Every member carries the text the transmit grid lists. Each line holds
	/// one type under the names the windows use for it (settings, receive and watch menus, transmit). The order within a
	/// line makes Enum.ToString() return the name in the comment above it, which the transmit window, the renderer and
	/// saved rows compare: .NET finds a name by binary search over the sorted values, so keep the order.
	/// </summary>
	public enum CanBusDataType
	{
		// Default
		[Description("Default")] Default = 0,
		// RawHex: Hex, HEX
		[Description("Raw Hex")] Hex = 1, [Description("Raw Hex")] RawHex = 1, [Description("Raw Hex")] HEX = 1,
		// RawDec: Decimal, DECIMAL
		[Description("Raw Dec")] Decimal = 2, [Description("Raw Dec")] RawDec = 2, [Description("Raw Dec")] DECIMAL = 2,
		// RawBin: Binary
		[Description("Raw Bin")] Binary = 3, [Description("Raw Bin")] RawBin = 3,
		// RawBit: Bit, RAWDATA_BIT, Binary_Editable
		[Description("Raw Bit")] Bit = 4, [Description("Raw Bit")] RAWDATA_BIT = 4, [Description("Raw Bit")] RawBit = 4, [Description("Raw Bit")] Binary_Editable = 4,
		// SInt8: SByte, SIGNED_INTEGER_8
		[Description("SInt8")] SByte = 5, [Description("SInt8")] SInt8 = 5, [Description("SInt8")] SIGNED_INTEGER_8 = 5,
		// SInt16: Int16, Short, SIGNED_INTEGER_16
		[Description("SInt16")] Int16 = 6, [Description("SInt16")] SInt16 = 6, [Description("SInt16")] Short = 6, [Description("SInt16")] SIGNED_INTEGER_16 = 6,
		// SInt32: Int32, Int, SIGNED_INTEGER_32
		[Description("SInt32")] SInt32 = 7, [Description("SInt32")] Int32 = 7, [Description("SInt32")] Int = 7, [Description("SInt32")] SIGNED_INTEGER_32 = 7,
		// SInt64: Int64, Long, SIGNED_INTEGER_64
		[Description("SInt64")] SInt64 = 8, [Description("SInt64")] Int64 = 8, [Description("SInt64")] Long = 8, [Description("SInt64")] SIGNED_INTEGER_64 = 8,
		// UInt8: Byte, UByte, UNSIGNED_INTEGER_8
		[Description("UInt8")] Byte = 9, [Description("UInt8")] UByte = 9, [Description("UInt8")] UInt8 = 9, [Description("UInt8")] UNSIGNED_INTEGER_8 = 9,
		// UInt16: UShort, UNSIGNED_INTEGER_16
		[Description("UInt16")] UShort = 10, [Description("UInt16")] UInt16 = 10, [Description("UInt16")] UNSIGNED_INTEGER_16 = 10,
		// UInt32: UInt, UNSIGNED_INTEGER_32
		[Description("UInt32")] UInt = 11, [Description("UInt32")] UNSIGNED_INTEGER_32 = 11, [Description("UInt32")] UInt32 = 11,
		// UInt64: ULong, UNSIGNED_INTEGER_64
		[Description("UInt64")] ULong = 12, [Description("UInt64")] UNSIGNED_INTEGER_64 = 12, [Description("UInt64")] UInt64 = 12,
		// Float32: Float, SIGNED_FLOAT32
		[Description("Float32")] Float = 13, [Description("Float32")] SIGNED_FLOAT32 = 13, [Description("Float32")] Float32 = 13,
		// Float64: Double, SIGNED_FLOAT
		[Description("Float64")] Double = 14, [Description("Float64")] SIGNED_FLOAT = 14, [Description("Float64")] Float64 = 14,
		// Ascii: ASCII, STRING
		[Description("ASCII")] ASCII = 15, [Description("ASCII")] Ascii = 15, [Description("ASCII")] STRING = 15,
	}

	/// <summary>Byte order of a CAN signal, as DBC files write it (MSB Motorola, LSB Intel); same ordering rule as above.</summary>
	public enum CanBusByteOrder
	{
		[Description("MSB (Motorola)")] Big = 0, [Description("MSB (Motorola)")] MotorolaMSB = 0, [Description("MSB (Motorola)")] MSB = 0,
		[Description("LSB (Intel)")] IntelLSB = 1, [Description("LSB (Intel)")] LSB = 1, [Description("LSB (Intel)")] Little = 1,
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
