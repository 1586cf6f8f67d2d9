using System.ComponentModel;

namespace Common
{
    /// <summary>Common CAN bit rates (bit/s) for a text setting; other rates can still be typed.</summary>
    public class CanBaudDropDownConverter : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context) => true;
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) => false;
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context) =>
            new StandardValuesCollection(new[] { "1000000", "800000", "500000", "250000", "125000", "100000", "83333", "62500", "50000", "33333", "20000", "10000" });
    }
}
