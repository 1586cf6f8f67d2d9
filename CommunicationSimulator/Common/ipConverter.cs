using System;
using System.ComponentModel;
using System.Globalization;
using System.Net;

namespace Common
{
    /// <summary>
    /// Accepts only a valid IP address for a text setting.
    /// </summary>
    public class ipConverter : StringConverter
    {
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = ((value as string) ?? "").Trim();
            if (!IPAddress.TryParse(text, out _)) throw new ArgumentException("'" + text + "' is not a valid IP address.");
            return text;
        }
    }
}
