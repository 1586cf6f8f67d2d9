namespace CanCommunication.CommonForms
{
	/// <summary>A name and value pair for combo box data sources (DisplayMember "Name", ValueMember "Value").</summary>
	public class NameValuePair<TName, TValue>
	{
		public NameValuePair(TName name, TValue value) { Name = name; Value = value; }
		public TName Name { get; set; }
		public TValue Value { get; set; }
	}
}
