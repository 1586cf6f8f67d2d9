using System;
using System.ComponentModel;
using System.Linq;

namespace Common
{
    /// <summary>
    /// Lists each communication type once under its canonical name; the EtherCAT master only when enabled.
    /// </summary>
    public class CommunicationTypeConverter : CanonicalEnumConverter
    {
        public CommunicationTypeConverter() : base(typeof(CommunicationType)) { }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context) => new StandardValuesCollection(
            CommunicationTypeNames.CanonicalNames.Where(n => ApplicationFeatures.EtherCatMasterEnabled || n != "EtherCAT_Master")
                .Select(n => Enum.Parse(typeof(CommunicationType), n)).ToArray());
    }
}
