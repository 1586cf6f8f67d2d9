using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using EtherCatCommunication;

namespace Common_DataTypes
{
    /// <summary>
    /// EtherCAT master adapters: saves the adapter identifier, shows its friendly name.
    /// </summary>
    public class EtherCatAdapterConverter : StringConverter
    {
        private static IReadOnlyList<EtherCatMasterAdapter> Adapters()
        {
            try { return EtherCatMaster.GetAdapters(); }
            catch (System.Exception) { return new EtherCatMasterAdapter[0]; }
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context) => true;
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context) => new StandardValuesCollection(Adapters().Select(a => a.Identifier).ToArray());

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, System.Type destinationType) =>
            destinationType == typeof(string) && value is string id && id.Length > 0 ? Adapters().FirstOrDefault(a => a.Identifier == id)?.DisplayName ?? id
                : base.ConvertTo(context, culture, value, destinationType);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) =>
            Adapters().FirstOrDefault(a => a.DisplayName == value as string)?.Identifier ?? base.ConvertFrom(context, culture, value);
    }
}
