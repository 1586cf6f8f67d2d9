/*
 * Turns raw CAN payloads into displayed signal values using DBC-style descriptors. Fits and
 * Extract walk a signal's bits in LSB or MSB order. Availability checks multiplexor conditions
 * recursively through a per-frame cache. Decode then yields a status, a canonical identity string
 * and a display string with enumeration text and unit. DbcSignalValue holds such a result and
 * derives a fade level from how long the value has stayed unchanged.
 */
using System.Diagnostics;
using System.Globalization;

namespace CanCommunication;

/// <summary>Copyable immutable presentation value for one decoded statement.</summary>
public sealed class DbcSignalValue
{
    internal string Identity;
    /// <summary>
    /// Stopwatch timestamp from which FadeLevel measures the age.
    /// </summary>
    internal long ChangedAt;
    /// <summary>
    /// Set by Snapshot; once set, the age is measured to this timestamp instead of the current
    /// time.
    /// </summary>
    internal long? FrozenAt;

    /// <summary>DBC signal/calibration measurement name.</summary>
    public string SignalName { get; internal set; }
    /// <summary>Effective display value with the original scale and offset.</summary>
    public string Value { get; internal set; }
    /// <summary>"OK" when available; unavailability reason otherwise.</summary>
    public string Status { get; internal set; }

    /// <summary>Zero for two seconds, then rises one level per second up to four; frozen snapshots stop aging.</summary>
    public int FadeLevel
    {
        get
        {
            // Unavailable values never fade.
            if (Status != "OK") return 0;
            // Age in seconds from stopwatch ticks, clamped at zero.
            var seconds = Math.Max(0d, (double)((FrozenAt ?? Stopwatch.GetTimestamp()) - ChangedAt) / Stopwatch.Frequency);
            // At 2.5 s this gives floor 2 minus 1, which is level 1; at 6 s it gives 5, capped to
            // 4.
            return seconds < 2 ? 0 : (int)Math.Min(4, Math.Floor(seconds) - 1);
        }
    }

    /// <summary>
    /// Shallow copy frozen at now; a value already frozen keeps its earlier freeze time.
    /// </summary>
    internal DbcSignalValue Snapshot(long now)
    {
        var copy = (DbcSignalValue)MemberwiseClone();
        copy.FrozenAt = FrozenAt ?? now;
        return copy;
    }
}

internal static class DbcDecoder
{
    /// <summary>
    /// Walks every bit the signal covers. For MSB order, bit 0 of a byte jumps to bit 7 of the next
    /// byte (+15); from start bit 7 with length 16, the walk visits bits 7 down to 0, then 15 down
    /// to 8.
    /// </summary>
    internal static bool Fits(DbcSignalDescriptor signal, int bytes)
    {
        if (signal.Length < 1 || signal.Length > 64 || signal.StartBit < 0 || signal.StartBit >= bytes * 8) return false;
        int bit = signal.StartBit;
        for (var i = 0; i < signal.Length; i++)
        {
            if (bit < 0 || bit >= bytes * 8) return false;
            bit = signal.ByteOrder == "MSB" ? (bit % 8 == 0 ? bit + 15 : bit - 1) : bit + 1;
        }
        return true;
    }

    /// <summary>
    /// MSB order shifts each bit in below the previous ones; LSB order puts the i-th bit at
    /// position i. With bytes 0x12 0x34 and length 16, MSB start 7 gives 0x1234 and LSB start 0
    /// gives 0x3412.
    /// </summary>
    internal static bool Extract(DbcSignalDescriptor signal, byte[] bytes, out ulong raw)
    {
        raw = 0;
        if (bytes == null || !Fits(signal, bytes.Length)) return false;
        var bit = signal.StartBit;
        for (var i = 0; i < signal.Length; i++)
        {
            var b = (ulong)((bytes[bit / 8] >> (bit % 8)) & 1);
            if (signal.ByteOrder == "MSB") { raw = (raw << 1) | b; bit = bit % 8 == 0 ? bit + 15 : bit - 1; }
            else { raw |= b << i; bit++; }
        }
        return true;
    }

    /// <summary>
    /// Results are memoized per signal. The placeholder written before recursion makes a selector
    /// chain that loops back return "Invalid multiplexing".
    /// </summary>
    internal static string Availability(DbcSignalDescriptor signal, CanRxMessage frame, Dictionary<DbcSignalDescriptor, string> cache)
    {
        if (cache.TryGetValue(signal, out var cached)) return cached;
        if (frame.IsRemote) return cache[signal] = "Remote frame";
        cache[signal] = "Invalid multiplexing";
        foreach (var condition in signal.MultiplexConditions)
        {
            var status = Availability(condition.Selector, frame, cache);
            if (status != "OK") return cache[signal] = status == "Inactive" ? "Inactive" : status;
            if (!Extract(condition.Selector, frame.RawBytes!, out var selector)) return cache[signal] = "Not enough data";
            // The selector value must fall inside at least one of the condition's ranges.
            if (!condition.Ranges.Exists(r => selector >= r.Minimum && selector <= r.Maximum)) return cache[signal] = "Inactive";
        }
        return cache[signal] = Extract(signal, frame.RawBytes!, out _) ? "OK" : "Not enough data";
    }

    internal static void Decode(DbcSignalDescriptor signal, CanRxMessage frame, Dictionary<DbcSignalDescriptor, string> cache, out string status, out string identity, out string display)
    {
        status = Availability(signal, frame, cache);
        identity = status; display = status;
        if (status != "OK") return;
        Extract(signal, frame.RawBytes!, out var raw);
        string? rawText = null;
        double value;
        string display2;
        // Type 1 must be 32 bits and type 2 64 bits for a float reinterpretation; type 0 is
        // integer, and anything else reports an unsupported type.
        if (signal.DataType == 1 && signal.Length == 32) value = BitConverter.ToSingle(BitConverter.GetBytes((uint)raw), 0);
        else if (signal.DataType == 2 && signal.Length == 64) value = BitConverter.ToDouble(BitConverter.GetBytes(raw), 0);
        else if (signal.DataType == 0)
        {
            if (signal.Signed)
            {
                long signed;
                // Sign extension: a 12-bit raw value of 0xFFF has bit 11 set and becomes -1.
                if (signal.Length == 64 || ((long)raw & (1L << (signal.Length - 1))) == 0)
                    signed = (long)raw;
                else
                    signed = (long)raw | (-1L << signal.Length);
                rawText = signed.ToString(CultureInfo.InvariantCulture); value = signed;
            }
            else
            {
                rawText = raw.ToString(CultureInfo.InvariantCulture); value = raw;
            }
        }
        else { status = identity = display = "Unsupported signal type"; return; }
        // An unscaled integer uses its raw text directly as identity.
        if (rawText != null && signal.Factor == 1 && signal.Offset == 0)
            identity = rawText;
        else if (rawText != null)
        {
            // Exact decimal-literal arithmetic avoids false cluster breaks.
            // Values outside the decimal range fall back to the double approximation.
            try
            {
                var factor = signal.FactorLiteral == null ? (decimal)signal.Factor : decimal.Parse(signal.FactorLiteral, NumberStyles.Float, CultureInfo.InvariantCulture);
                var offset = signal.OffsetLiteral == null ? (decimal)signal.Offset : decimal.Parse(signal.OffsetLiteral, NumberStyles.Float, CultureInfo.InvariantCulture);
                // A literal parsing to zero while the double is nonzero is treated as out of
                // decimal range and sent to the double fallback.
                if ((factor == 0 && signal.Factor != 0) || (offset == 0 && signal.Offset != 0)) throw new OverflowException();
                var effective = decimal.Parse(rawText, CultureInfo.InvariantCulture) * factor + offset;
                if (effective == 0 && value * signal.Factor + signal.Offset != 0) throw new OverflowException();
                // G29 keeps the exact decimal result: raw 3 with factor "0.1" gives "0.3", not a
                // binary rounding artifact.
                identity = effective.ToString("G29", CultureInfo.InvariantCulture);
            }
            catch (OverflowException) { identity = (value * signal.Factor + signal.Offset).ToString("G17", CultureInfo.InvariantCulture); }
        }
        else
            identity = (value * signal.Factor + signal.Offset).ToString("G17", CultureInfo.InvariantCulture);

        display = identity; display2 = display;
        // Enumeration text is looked up by the raw integer text, so only integer signals get one.
        if (rawText != null && signal.ValueDescriptions.TryGetValue(rawText, out var enumeration)) display2 += " (" + enumeration + ")";
        if (!string.IsNullOrEmpty(signal.Unit)) display2 += " " + signal.Unit;
        display = display2;
    }
}
