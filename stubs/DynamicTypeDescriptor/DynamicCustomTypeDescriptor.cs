// Stand-in (CodeProject "Dynamic Type Description Framework for PropertyGrid"): the type descriptor of one instance;
// holds its CustomPropertyDescriptors and returns the browsable ones in the chosen order.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace DynamicTypeDescriptor
{
    public class DynamicCustomTypeDescriptor : CustomTypeDescriptor
    {
        private readonly List<CustomPropertyDescriptor> mProperties;

        public DynamicCustomTypeDescriptor(ICustomTypeDescriptor parent) : base(parent)
        {
            mProperties = parent.GetProperties().Cast<PropertyDescriptor>().Select(pd => new CustomPropertyDescriptor(pd)).ToList();
        }

        public CustomSortOrder PropertySortOrder { get; set; } = CustomSortOrder.AscendingById;
        public CustomSortOrder CategorySortOrder { get; set; } = CustomSortOrder.AscendingById;

        public CustomPropertyDescriptor GetProperty(string propertyName) => mProperties.FirstOrDefault(p => p.Name == propertyName);

        public override PropertyDescriptorCollection GetProperties() => GetProperties(null);

        public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            IOrderedEnumerable<CustomPropertyDescriptor> list = mProperties.Where(p => attributes == null || attributes.All(a => Matches(p, a)))
                .OrderBy(p => CategorySortOrder == CustomSortOrder.AscendingById ? p.CategoryOrder : 0).ThenBy(p => p.Category, StringComparer.Ordinal);
            list = PropertySortOrder == CustomSortOrder.AscendingById ? list.ThenBy(p => p.PropertyOrder) : list.ThenBy(p => p.DisplayName, StringComparer.Ordinal);
            return new PropertyDescriptorCollection(list.ToArray<PropertyDescriptor>(), true);
        }

        private static bool Matches(PropertyDescriptor pd, Attribute filter)
        {
            Attribute own = pd.Attributes[filter.GetType()];
            return own == null ? filter.IsDefaultAttribute() : own.Match(filter);
        }
    }
}
