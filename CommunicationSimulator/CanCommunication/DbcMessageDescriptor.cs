using System.Collections.Generic;

namespace CanCommunication
{
	/// <summary>One message (BO_) of a DBC file; <see cref="MessageID"/> is decimal with "x" appended for an extended ID.</summary>
	public class DbcMessageDescriptor
	{
		public string MessageID { get; set; }
		public string MessageName { get; set; }
		public string Node { get; set; }
		public string Comment { get; set; }
		public int Dlc { get; set; }
		public List<DbcSignalDescriptor> SignalDescriptors { get; set; } = new List<DbcSignalDescriptor>();
	}
}
