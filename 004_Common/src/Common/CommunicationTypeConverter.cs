using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Common
{
    /// <summary>
    /// Lists each communication type once under its canonical name (no aliases); the EtherCAT master only when enabled.
    /// </summary>
    public class CommunicationTypeConverter : EnumConverter
    {
        public CommunicationTypeConverter() : base(typeof(CommunicationType)) { }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context) => new StandardValuesCollection(
            CommunicationTypeNames.CanonicalNames.Where(n => ApplicationFeatures.EtherCatMasterEnabled || n != "EtherCAT_Master")
                .Select(n => Enum.Parse(typeof(CommunicationType), n)).ToArray());

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) =>
            destinationType == typeof(string) && value is CommunicationType type ? CommunicationTypeNames.Format(type) : base.ConvertTo(context, culture, value, destinationType);
    }
}
