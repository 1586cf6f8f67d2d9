/*
 * Holds one master-cycle snapshot and maps each PDO entry onto the byte process image carried in
 * that snapshot. A snapshot stores the image with its cycle counters and derives validity and a
 * status text from them. A channel reads its bits from the image, interprets them by data-type
 * code as a boolean, an integer or an IEEE float, and encodes text back into raw bits for output
 * writes. Channels whose type code and bit width disagree are kept, but they expose only raw hex.
 */
using System;
using System.Globalization;

namespace EtherCatCommunication;

public sealed record EtherCatMasterSnapshot(byte[] Image, bool Running, int Fault, ulong Cycles, int WorkingCounter,
    int ExpectedWorkingCounter, ulong BadWorkingCounters, ulong Overruns, ulong MaximumCycleMicroseconds,
    double Seconds, DateTime Utc)
{
    /// <summary>
    /// All four conditions must hold, so a running master with no fault is still not valid before
    /// its first cycle completes.
    /// </summary>
    public bool Valid => Running && Fault == 0 && Cycles > 0 && WorkingCounter == ExpectedWorkingCounter;
    /// <summary>
    /// Fault codes 1 to 3 get fixed texts. Any other value, including 0, falls back to describing
    /// the running state.
    /// </summary>
    public string Status => Fault switch
    {
        1 => "FAULT: three incomplete working counters",
        2 => "FAULT: cycle delayed over 50 ms",
        3 => "FAULT: slave left OP",
        _ => Running ? "OP — cyclic exchange active" : "Stopped — outputs cleared, SAFE-OP requested"
    };
}

public sealed record EtherCatMasterChannel(int Id, EtherCatMasterSlave Slave, bool IsOutput, int BitOffset, int BitLength,
    ushort Index, byte SubIndex, ushort DataType, int SyncManager, string Name, string MappingEvidence)
{
    /// <summary>
    /// Index and subindex are printed as hex, so index 0x6000 with subindex 1 ends in ":6000:01".
    /// </summary>
    public string SignalId => $"ethercat-master:{Slave.Position}:{(IsOutput ? "out" : "in")}:{BitOffset}:{Index:X4}:{SubIndex:X2}";
    public string DisplayName => $"Slave {Slave.Position} {Slave.Name} / {Name} [0x{Index:X4}:{SubIndex:X2}]";
    public string ShortName => EtherCatSignalNames.Short(Slave.Position, 0, Slave.Name, Name, IsOutput, Index, SubIndex, BitLength);

    /// <summary>True only when the bit width is real. Keeping a failed type lookup
    /// as data type 0 must not invent a legal one-bit channel.</summary>
    public bool HasKnownType => BitLength > 0 && DataType switch
    {
        1 => BitLength == 1, 2 or 5 => BitLength <= 8, 3 or 6 => BitLength <= 16,
        16 or 22 => BitLength <= 24, 4 or 7 => BitLength <= 32, 21 or 27 => BitLength <= 64,
        8 => BitLength == 32, 17 => BitLength == 64, >= 48 and <= 55 => BitLength == DataType - 48 + 1, _ => false
    };

    /// <summary>Why a channel must stay raw only.</summary>
    public string? OperationalIssue => HasKnownType ? null :
        $"{DisplayName}: unknown or unsupported PDO type 0x{DataType:X4} ({BitLength} bits). Raw bits only; numeric/scaled use and output writes are unavailable. Supply a matching exact-revision ESI declaration or a live dictionary type before using this channel.";

    /// <summary>
    /// Types 22 and 27 stay unsigned. Float types 8 and 17 are decoded separately, before this flag
    /// is consulted.
    /// </summary>
    public bool Signed => DataType is 2 or 3 or 4 or 16 or 21;

    /// <summary>
    /// Names are matched case-insensitively. Null or unknown names yield 0, which HasKnownType
    /// always rejects.
    /// </summary>
    public static ushort TypeFromEsi(string? type) => (type ?? "").ToUpperInvariant() switch
    {
        "BOOL" or "BIT" => 1, "SINT" => 2, "INT" => 3, "DINT" => 4, "BYTE" or "USINT" => 5,
        "UINT" or "WORD" => 6, "UDINT" or "DWORD" => 7, "REAL" => 8, "LREAL" => 17,
        "LINT" => 21, "ULINT" => 27, _ => 0
    };

    public ulong ReadBits(byte[] image)
    {
        // The end bit is computed in long arithmetic so that a large offset plus a large length
        // cannot overflow int.
        if (BitOffset < 0 || BitLength < 1 || BitLength > 64 || (long)BitOffset + BitLength > image.Length * 8L) throw new ArgumentException("Channel lies outside the mapped process image.");
        ulong value = 0;
        for (var logical = 0; logical < BitLength; logical++)
        {
            // Bits are taken least significant first within each byte: at offset 10, logical bit 0
            // comes from byte 1, bit 2.
            var absolute = BitOffset + logical; if ((image[absolute / 8] & (1 << absolute % 8)) != 0) value |= 1UL << logical;
        }
        return value;
    }

    public double Numeric(byte[] image)
    {
        var value = ReadBits(image);
        // ReadBits runs first, so an out-of-range channel throws even when its type is unknown.
        if (!HasKnownType) return double.NaN;
        if (DataType == 8 && BitLength == 32) return BitConverter.Int32BitsToSingle((int)value);
        if (DataType == 17 && BitLength == 64) return BitConverter.Int64BitsToDouble((long)value);
        return Signed ? SignedValue(value) : (double)value;
    }

    /// <summary>
    /// When the top bit is set, every bit above BitLength is filled with ones: eight bits 0xFF give
    /// -1. A 64-bit value is cast directly.
    /// </summary>
    private long SignedValue(ulong bits) => BitLength != 64 && (bits & (1UL << (BitLength - 1))) != 0
            ? (long)(bits | (ulong.MaxValue << BitLength))
            : (long)bits;

    public string Format(byte[] image)
    {
        var value = ReadBits(image);
        // The digit count rounds up, so a 12-bit channel prints three hex digits.
        if (!HasKnownType) return "0x" + value.ToString("X" + ((BitLength + 3) / 4), CultureInfo.InvariantCulture) + " (untyped)";
        if (BitLength == 1) return value == 0 ? "False" : "True";
        if (DataType is 8 or 17) return Numeric(image).ToString("R", CultureInfo.InvariantCulture);
        return Signed ? SignedValue(value).ToString(CultureInfo.InvariantCulture) : value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Encodes a raw engineering value for process-data output.</summary>
    public ulong Encode(string value)
    {
        if (!HasKnownType) throw new ArgumentException(OperationalIssue);
        // Any other text falls through. A type-1 channel is unsigned with limit 1, so "1" and "0"
        // are also accepted.
        if (BitLength == 1 && bool.TryParse(value, out var boolean)) return boolean ? 1UL : 0UL;
        if (DataType is 8 or 17)
        {
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number)) throw new ArgumentException("Use a finite numeric output.");
            // Narrowing to float can overflow, for example 1e39, and such a value is rejected.
            if (DataType == 8 && BitLength == 32 && float.IsFinite((float)number)) return (uint)BitConverter.SingleToInt32Bits((float)number);
            if (DataType == 17 && BitLength == 64) return (ulong)BitConverter.DoubleToInt64Bits(number);
            throw new ArgumentException("Value does not fit the mapped floating-point channel.");
        }
        if (Signed)
        {
            // For eight bits this gives -128 to 127. At 64 bits the long bounds are used directly,
            // because negating 1L << 63 would overflow.
            var min = BitLength == 64 ? long.MinValue : -(1L << (BitLength - 1)); var max = BitLength == 64 ? long.MaxValue : (1L << (BitLength - 1)) - 1;
            if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) || number < min || number > max) throw new ArgumentException($"Raw output must be between {min} and {max}.");
            // The result is masked to the channel width, so -1 at eight bits becomes 0xFF.
            return unchecked((ulong)number) & (BitLength == 64 ? ulong.MaxValue : (1UL << BitLength) - 1);
        }
        // Sixteen bits give 65535. At 64 bits, 1UL << 64 would shift by 0, so MaxValue is used
        // instead.
        var limit = BitLength == 64 ? ulong.MaxValue : (1UL << BitLength) - 1;
        if (!ulong.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var unsigned) || unsigned > limit) throw new ArgumentException($"Raw output must be between 0 and {limit}.");
        return unsigned;
    }
}
