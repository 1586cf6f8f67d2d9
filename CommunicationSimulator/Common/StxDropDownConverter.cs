using System.ComponentModel;

namespace Common
{
    /// <summary>
    /// Common start-of-message byte sequences for a text setting, written in <see cref="BracketDataType.Alphabetical"/> codes.
    /// </summary>
    public class StxDropDownConverter : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context) => true;
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) => false;
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context) =>
            new StandardValuesCollection(new[] { "", "<STX>", "<STX><SP>", "<STX>_" });
    }
}
