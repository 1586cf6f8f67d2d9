using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CanCommunication
{
	/// <summary>
	/// The DBC descriptor file of one CAN channel: loads it, finds messages and signals by ID, and tells listeners when it changes.
	/// A2L (CCP/XCP) descriptions are not read yet: loading one reports an error and the calibration members do nothing.
	/// </summary>
	public class CanBusDescriptorFileDbc
	{
		private Dictionary<string, DbcMessageDescriptor> messagesById = new Dictionary<string, DbcMessageDescriptor>();

		public event EventHandler DescriptorsChanged;

		public string FilePath { get; private set; } = "";
		public string LastError { get; private set; } = "";
		public List<DbcMessageDescriptor> MessageDescriptors { get; private set; } = new List<DbcMessageDescriptor>();
		public bool IsA2l => false;
		public string CalibrationStatus => "";

		/// <summary>Loads a DBC file; an empty path clears the descriptors. Errors are kept in <see cref="LastError"/>.</summary>
		public void LoadFile(string path)
		{
			FilePath = path ?? "";
			LastError = "";
			MessageDescriptors = new List<DbcMessageDescriptor>();
			try
			{
				if (FilePath.EndsWith(".a2l", StringComparison.OrdinalIgnoreCase)) throw new NotSupportedException("A2L descriptor files are not supported in this build.");
				if (FilePath.Length > 0) MessageDescriptors = DbcParser.Parse(File.ReadAllText(FilePath));
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is FormatException || ex is NotSupportedException || ex is ArgumentException)
			{
				LastError = Path.GetFileName(FilePath) + ": " + ex.Message;
			}
			messagesById = MessageDescriptors.ToDictionary(m => m.MessageID, StringComparer.Ordinal);
			DescriptorsChanged?.Invoke(this, EventArgs.Empty);
		}

		public void ReloadLoadFile() => LoadFile(FilePath);

		public DbcMessageDescriptor GetMessage(string messageId) => messageId != null && messagesById.TryGetValue(messageId, out var message) ? message : null;

		public DbcSignalDescriptor GetSignalInfo(string messageId, string signalName) => GetMessage(messageId)?.SignalDescriptors.FirstOrDefault(s => s.SignalName == signalName);

		public void ObserveCalibrationFrame(CanRxMessage message) { }

		public void ResetCalibrationSession() { }
	}
}
