// Stand-in (CodeProject "Dynamic Type Description Framework for PropertyGrid"): a property descriptor of one instance
// whose browsable, read-only and description state can be changed at run time.
using System;
using System.ComponentModel;

namespace DynamicTypeDescriptor
{
    public class CustomPropertyDescriptor : PropertyDescriptor
    {
        private readonly PropertyDescriptor mInner;
        private bool mIsBrowsable;
        private bool mIsReadOnly;
        private string mDescription;

        public CustomPropertyDescriptor(PropertyDescriptor inner) : base(inner)
        {
            mInner = inner;
            mIsBrowsable = inner.IsBrowsable;
            mIsReadOnly = inner.IsReadOnly;
            mDescription = inner.Description;
            IdAttribute id = (IdAttribute)inner.Attributes[typeof(IdAttribute)];
            PropertyOrder = id?.PropertyOrder ?? int.MaxValue;
            CategoryOrder = id?.CategoryOrder ?? int.MaxValue;
        }

        public int PropertyOrder { get; }
        public int CategoryOrder { get; }

        public void SetIsBrowsable(bool isBrowsable) => mIsBrowsable = isBrowsable;
        public void SetIsReadOnly(bool isReadOnly) => mIsReadOnly = isReadOnly;
        public void SetDescription(string description) => mDescription = description;

        public override AttributeCollection Attributes => AttributeCollection.FromExisting(mInner.Attributes,
            mIsBrowsable ? BrowsableAttribute.Yes : BrowsableAttribute.No,
            mIsReadOnly ? ReadOnlyAttribute.Yes : ReadOnlyAttribute.No,
            new DescriptionAttribute(mDescription));

        public override bool IsBrowsable => mIsBrowsable;
        public override bool IsReadOnly => mIsReadOnly;
        public override string Description => mDescription;
        public override Type ComponentType => mInner.ComponentType;
        public override Type PropertyType => mInner.PropertyType;
        public override TypeConverter Converter => mInner.Converter;
        public override object GetEditor(Type editorBaseType) => mInner.GetEditor(editorBaseType);
        public override bool CanResetValue(object component) => !mIsReadOnly && mInner.CanResetValue(component);
        public override object GetValue(object component) => mInner.GetValue(component);
        public override void ResetValue(object component) => mInner.ResetValue(component);
        public override void SetValue(object component, object value) => mInner.SetValue(component, value);
        public override bool ShouldSerializeValue(object component) => mInner.ShouldSerializeValue(component);
        public override void AddValueChanged(object component, EventHandler handler) => mInner.AddValueChanged(component, handler);
        public override void RemoveValueChanged(object component, EventHandler handler) => mInner.RemoveValueChanged(component, handler);
    }
}
