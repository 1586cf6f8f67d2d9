using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Common
{
    /// <summary>
    /// Shows an enum that has alias names (<c>TCP_Connect = TCP_Client</c>) with each value once, under its first
    /// declared name; aliases are still accepted when typed.
    /// </summary>
    public class CanonicalEnumConverter : EnumConverter
    {
        public CanonicalEnumConverter(Type type) : base(type) { }

        private FieldInfo[] Canonical() => EnumType.GetFields(BindingFlags.Public | BindingFlags.Static).OrderBy(f => f.MetadataToken)
            .GroupBy(f => f.GetValue(null)).Select(g => g.First()).ToArray();

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context) =>
            new StandardValuesCollection(Canonical().Select(f => f.GetValue(null)).ToArray());

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) =>
            destinationType == typeof(string) && value != null && value.GetType() == EnumType && Canonical().FirstOrDefault(f => f.GetValue(null).Equals(value)) is FieldInfo field
                ? field.Name : base.ConvertTo(context, culture, value, destinationType);
    }
}
