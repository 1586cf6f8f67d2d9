using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Common_DataTypes
{
    /// <summary>
    /// Capture adapters by name for the EtherCAT sniffer; the empty value, shown as (Ask on connect), opens the picker.
    /// </summary>
    public class EtherCatSnifferAdapterConverter : StringConverter
    {
        private const string Ask = "(Ask on connect)";

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context) => true;

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            string[] adapters;
            try { adapters = SharpPcap.CaptureDeviceList.Instance.Select(d => string.IsNullOrEmpty(d.Description) ? d.Name : d.Description).ToArray(); }
            catch (System.Exception) { adapters = new string[0]; }
            return new StandardValuesCollection(new[] { "" }.Concat(adapters).ToArray());
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, System.Type destinationType) =>
            destinationType == typeof(string) && string.IsNullOrEmpty(value as string) ? Ask : base.ConvertTo(context, culture, value, destinationType);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) =>
            value as string == Ask ? "" : base.ConvertFrom(context, culture, value);
    }
}
