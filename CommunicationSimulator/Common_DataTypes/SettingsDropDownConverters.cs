/*
 * Builds property-grid drop-down lists for simulator settings. The STX and ETX converters take the
 * inherited choices, treat them as written in Alphabetical bracket notation, and re-express each
 * one in the notation chosen by the settings object being edited. The CAN baud converter picks its
 * rate list from the prefix of the selected CAN device ID and falls back to the inherited list for
 * other devices.
 */
using System;
using System.Linq;

namespace Common_DataTypes
{
    using Common;
    using System.ComponentModel;

    public class SimulatorStxDropDownConverter : StxDropDownConverter
    {
        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // Any other edited object, or no context, gives null here, which leads to the
            // Alphabetical fallback below.
            var settings = context == null
                ? null
                : context.Instance as CommunicationSimulatorSettings;
            var targetMode = settings == null
                ? BracketDataType.Alphabetical
                : settings.Bracket_DataType;
            // Every inherited choice is read as Alphabetical notation and converted to the target
            // mode, so the list matches what the user sees in the other bracket fields.
            var converted = base.GetStandardValues(context)
                .Cast<string>()
                .Select(value => Utilities.ConvertBracketCodeBase(
                    value,
                    BracketDataType.Alphabetical,
                    targetMode))
                .ToArray();
            return new TypeConverter.StandardValuesCollection(converted);
        }
    }

    public class SimulatorEtxDropDownConverter : EtxDropDownConverter
    {
        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            var settings = context == null
                ? null
                : context.Instance as CommunicationSimulatorSettings;
            var targetMode = settings == null
                ? BracketDataType.Alphabetical
                : settings.Bracket_DataType;
            // Uses the same conversion as the STX list, so both terminator lists share one
            // notation.
            var converted = base.GetStandardValues(context)
                .Cast<string>()
                .Select(value => Utilities.ConvertBracketCodeBase(
                    value,
                    BracketDataType.Alphabetical,
                    targetMode))
                .ToArray();
            return new TypeConverter.StandardValuesCollection(converted);
        }
    }

    /// <summary>
    /// Baud dropdown that matches the selected CAN device plugin's supportedBaudRates.
    /// </summary>
    public sealed class CanDeviceBaudDropDownConverter : CanBaudDropDownConverter
    {
        private static bool IsKvaser(ITypeDescriptorContext context)
        {
            var s = context == null ? null : context.Instance as CommunicationSimulatorSettings;
            // A null device ID counts as empty and matches no prefix; the comparison ignores case,
            // so "KVASER:" also matches.
            return s != null && (s.CAN_Device_ID ?? "").StartsWith("kvaser:", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPeak(ITypeDescriptorContext context)
        {
            var s = context == null ? null : context.Instance as CommunicationSimulatorSettings;
            return s != null && (s.CAN_Device_ID ?? "").StartsWith("peak:", StringComparison.OrdinalIgnoreCase);
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            // Only known vendors restrict input to their listed rates; for any other device a
            // typed value not in the list is still accepted.
            return IsKvaser(context) || IsPeak(context);
        }

        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            if (IsPeak(context))
            {
                // Invariant culture keeps the rate text independent of the user's locale.
                var peakRates = CanCommunication.PeakCanDevice.SupportedBaudRates
                    .Select(n => n.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .ToArray();
                return new TypeConverter.StandardValuesCollection(peakRates);
            }
            // A device matching neither prefix gets the inherited list.
            if (!IsKvaser(context))
            {
                return base.GetStandardValues(context);
            }
            var kvaserRates = CanCommunication.KvaserCanDevice.SupportedBaudRates
                .Select(n => n.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .ToArray();
            return new TypeConverter.StandardValuesCollection(kvaserRates);
        }
    }
}
