// Stand-in (CodeProject "Dynamic Type Description Framework for PropertyGrid"): registers a type description provider
// for one instance, so TypeDescriptor (and the PropertyGrid) sees that instance's DynamicCustomTypeDescriptor.
using System;
using System.ComponentModel;

namespace DynamicTypeDescriptor
{
    public static class ProviderInstaller
    {
        public static DynamicCustomTypeDescriptor Install(object instance)
        {
            TypeDescriptionProvider parent = TypeDescriptor.GetProvider(instance);
            DynamicCustomTypeDescriptor descriptor = new DynamicCustomTypeDescriptor(parent.GetTypeDescriptor(instance));
            TypeDescriptor.AddProvider(new Provider(parent, descriptor), instance);
            return descriptor;
        }

        private sealed class Provider : TypeDescriptionProvider
        {
            private readonly DynamicCustomTypeDescriptor mDescriptor;

            public Provider(TypeDescriptionProvider parent, DynamicCustomTypeDescriptor descriptor) : base(parent) => mDescriptor = descriptor;

            public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance) =>
                instance == null ? base.GetTypeDescriptor(objectType, instance) : mDescriptor;
        }
    }
}
