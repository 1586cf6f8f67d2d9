// Stand-in (CodeProject "Dynamic Type Description Framework for PropertyGrid"): how properties and categories are ordered.
namespace DynamicTypeDescriptor
{
    public enum CustomSortOrder
    {
        AscendingById,
        AscendingByName
    }
}
