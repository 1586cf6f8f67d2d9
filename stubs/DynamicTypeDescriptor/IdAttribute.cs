// Stand-in (CodeProject "Dynamic Type Description Framework for PropertyGrid"): the order of a property and of its category.
using System;

namespace DynamicTypeDescriptor
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IdAttribute : Attribute
    {
        public IdAttribute(int propertyOrder, int categoryOrder)
        {
            PropertyOrder = propertyOrder;
            CategoryOrder = categoryOrder;
        }

        public int PropertyOrder { get; }
        public int CategoryOrder { get; }
    }
}
