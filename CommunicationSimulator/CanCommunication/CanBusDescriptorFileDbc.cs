using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CanCommunication
{
	/// <summary>
	/// The descriptor file of one CAN channel: loads it, finds messages and signals by ID, and tells listeners when it changes.
	/// A DBC file describes the messages itself; an A2L file feeds a passive CCP/XCP listener whose observed DAQ setup
	/// yields the messages.
	/// </summary>
	public class CanBusDescriptorFileDbc
	{
		private Dictionary<string, DbcMessageDescriptor> messagesById = new Dictionary<string, DbcMessageDescriptor>();
		private PassiveCalibrationSession calibration;

		public event EventHandler DescriptorsChanged;

		public string FilePath { get; private set; } = "";
		public string LastError { get; private set; } = "";
		public List<DbcMessageDescriptor> MessageDescriptors { get; private set; } = new List<DbcMessageDescriptor>();
		public bool IsA2l => calibration != null;
		public string CalibrationStatus => calibration?.Status ?? "";

		/// <summary>Loads a DBC file; an empty path clears the descriptors. Errors are kept in <see cref="LastError"/>.</summary>
		public void LoadFile(string path)
		{
			FilePath = path ?? "";
			LastError = "";
			MessageDescriptors = new List<DbcMessageDescriptor>();
			calibration = null;
			try
			{
				if (FilePath.EndsWith(".a2l", StringComparison.OrdinalIgnoreCase)) calibration = new PassiveCalibrationSession(A2lDescriptor.Load(FilePath));
				else if (FilePath.Length > 0) MessageDescriptors = DbcParser.Parse(File.ReadAllText(FilePath));
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is FormatException || ex is NotSupportedException || ex is ArgumentException || ex is OverflowException || ex is InvalidOperationException)
			{
				LastError = Path.GetFileName(FilePath) + ": " + ex.Message;
			}
			Publish();
		}

		private void Publish()
		{
			if (calibration != null) MessageDescriptors = calibration.Messages;
			messagesById = MessageDescriptors.ToDictionary(m => m.MessageID, StringComparer.Ordinal);
			DescriptorsChanged?.Invoke(this, EventArgs.Empty);
		}

		public void ReloadLoadFile() => LoadFile(FilePath);

		public DbcMessageDescriptor GetMessage(string messageId) => messageId != null && messagesById.TryGetValue(messageId, out var message) ? message : null;

		public DbcSignalDescriptor GetSignalInfo(string messageId, string signalName) => GetMessage(messageId)?.SignalDescriptors.FirstOrDefault(s => s.SignalName == signalName);

		/// <summary>Feeds a frame to the CCP/XCP listener; the messages change when it changes the DAQ mapping.</summary>
		public void ObserveCalibrationFrame(CanRxMessage message) { if (calibration != null && calibration.Observe(message)) Publish(); }

		public void ResetCalibrationSession() { if (calibration == null) return; calibration.Reset(); Publish(); }
	}
}
