using System.ComponentModel;

namespace Common
{
    /// <summary>
    /// Standard serial baud rates in the drop-down; other rates can still be typed.
    /// </summary>
    public class SerialBaudDropDownConverter : Int32Converter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context) => true;
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) => false;
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context) =>
            new StandardValuesCollection(new[] { 300, 600, 1200, 2400, 4800, 9600, 14400, 19200, 38400, 57600, 115200, 230400, 460800, 921600 });
    }
}
