using System;
using System.Globalization;

namespace EtherCatCommunication;

/// <summary>
/// Conversion from a validated integer channel to an engineering value.
/// </summary>
public sealed record EtherCatEngineeringScale(double Factor, double Offset, string Unit) {
    /// <summary>
    /// Checks whether this conversion can be constructed safely.
    /// </summary>
    public void Validate() {
        // A zero factor would make Encode divide by zero. A null unit counts as length 0.
        if (!double.IsFinite(Factor) || Factor == 0 || !double.IsFinite(Offset) ||
            (Unit?.Length ?? 0) > 32) {
            throw new ArgumentException(
                "Use a finite, nonzero factor, finite offset and a unit label of at most 32 characters.");
        }
    }

    /// <summary>
    /// Converts a raw integer or normalized fraction scalar using this scale.
    /// </summary>
    /// <param name="raw">The scalar to read.</param>
    /// <returns>The scaled read value.</returns>
    /// <exception cref="ArgumentException">This conversion is not representable.</exception>
    public double Apply(double raw) { Validate(); return raw * Factor + Offset; }

    /// <summary>
    /// Encodes a write request whose final representation is engineering-unit scaled.
    /// Integer results are rounded to the nearest raw value (not to a step or deadband).
    /// </summary>
    /// <param name="channel">The channel being written.</param>
    /// <param name="value">The engineering value to encode.</param>
    /// <returns>The encoded raw value.</returns>
    /// <exception cref="ArgumentException">This value cannot be represented by this conversion.</exception>
    public ulong Encode(EtherCatMasterChannel channel, string value) {
        Validate();
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double wanted) ||
            !double.IsFinite(wanted)) {
            throw new ArgumentException("Use a finite scaled output value.");
        }
        // A double holds integers exactly only up to 2^53, so wider integer channels would lose
        // low bits.
        if (channel.BitLength > 32 && channel.DataType != 0x11) {
            throw new ArgumentException(
                "Use raw values for integer channels wider than 32 bits to retain exact precision.");
        }
        // Inverts Apply. For example, Factor 0.1, Offset -40 and value "25" give (25 + 40) / 0.1 =
        // 650.
        double encoded = (wanted - Offset) / Factor;
        if (channel.DataType != 0x08 && channel.DataType != 0x11) {
            // Only data types other than 0x08 and 0x11 are rounded. Midpoints go away from zero,
            // so 2.5 becomes 3 and -2.5 becomes -3.
            encoded = Math.Round(encoded, MidpointRounding.AwayFromZero);
        }
        // The "R" format preserves the exact double for the channel's own parsing.
        return channel.Encode(encoded.ToString("R", CultureInfo.InvariantCulture));
    }
}
