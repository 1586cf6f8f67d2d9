/*
 * Collects received CAN frames per channel and message id, renders chosen bit ranges of them as
 * watch values, and can record snapshots of those values. Incoming frames enter through
 * AddOrUpdateCanMessage, which stores them under the key channel + "_" + id. The first frame of a
 * key is stored as-is, and later frames copy their fields into that stored instance. The watch
 * items for that key then re-render, and recordings are appended. Each channel's descriptor file
 * supplies signal layouts and notes. Replacing a descriptor file or raising its change event
 * refreshes notes, signals and watch items. Display settings such as data format, id format and
 * delta unit are pushed onto every distinct message the bus holds.
 */
using Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Serialization;

namespace CanCommunication
{
	/// <summary>
	/// Owns the live frame list and its key index, the watch list and its key index, the recording
	/// log, the transmit list, and the per-channel descriptor files.
	/// </summary>
	[Serializable]
	public class CanBus
	{
		private TimeSpan deviceTimeOffset;
		/// <summary>
		/// Live frames, one per channel/id key; these are the same instances held in
		/// canMessageDictionary.
		/// </summary>
		private CanRxMessages canMessages = null;
		/// <summary>
		/// Keys are channel + "_" + id, e.g. channel "1" and id "100" give "1_100". Each transmit
		/// message added to canTxMessages receives this same dictionary.
		/// </summary>
		private Dictionary<string, CanRxMessage> canMessageDictionary;

		/// <summary>
		/// Included in DisplayMessages and in descriptor refreshes, so render settings and notes
		/// apply to its entries too.
		/// </summary>
		private CanRxMessages canMessagesLog = null;

		/// <summary>
		/// While true, AddOrUpdateCanMessage drops frames before any state changes.
		/// </summary>
		private bool pause = false;
		/// <summary>
		/// Its CanMessagesRef points at canMessages, so RelinkOrphanedWatchItems searches the live
		/// list.
		/// </summary>
		private RenderableCanMessages canMessagesWatchList;
		/// <summary>
		/// One key can map to several watch items, each covering a different bit range of the same
		/// frame.
		/// </summary>
		private Dictionary<string, List<RenderableCanMessage>> canMessagesWatchListDictionary;

		/// <summary>
		/// Snapshots appended by AddOrUpdateCanMessage while recording; each has a frozen
		/// descriptor signal.
		/// </summary>
		private RenderableCanMessages canMessagesWatchListLog;

		private CanBusStatistics canBusStatistics;

		private CanTxMessages canTxMessages;

		public event EventHandler MessageIDRenderTypeChanged;
		public event EventHandler DataRenderTypeChanged;
		public event EventHandler DeltaTypeChanged;

		private CanBusDataType dataRenderType;
		/// <summary>
		/// DeltaMS values are flipped between interval and rate with 1000 / x when this changes.
		/// </summary>
		private bool deltaAsMs = true;

		[XmlIgnore]
		public int[] AvailableChannels { get; set; } = { 1, 2 };

		private CanBusDescriptorFileDbc channel1CanBusDescriptorFile;
		private CanBusDescriptorFileDbc channel2CanBusDescriptorFile;
		private bool channel1Enabled = true;
		private bool channel2Enabled = true;

		public string busStatus;
		private CanBusDataType messageIDRenderType;

		/// <summary>
		/// Holds the hardware system time when the hardware CAN interface was
		/// started
		/// </summary>
		public DateTime BusStartTime;

		private bool enableRecording;

		/// <summary>
		/// Holds the current application start time using the general preformance timer
		/// </summary>
		private Stopwatch stopwatch;

		/// <summary>
		/// The lists must exist before the descriptor files are assigned. Each descriptor setter
		/// calls DescriptorFileChanged, which iterates the watch list and both message lists and
		/// would throw on null.
		/// </summary>
		public CanBus()
		{
			canMessages = new CanRxMessages();
			canMessagesLog = new CanRxMessages();
			canMessagesWatchList = new RenderableCanMessages();
			canMessagesWatchList.CanMessagesRef = canMessages;
			canMessageDictionary = new Dictionary<string, CanRxMessage>();
			canMessagesWatchListLog = new RenderableCanMessages();
			canMessagesWatchListDictionary = new Dictionary<string, List<RenderableCanMessage>>();

			canTxMessages = new CanTxMessages();
			canTxMessages.ListChanged += CanTxMessages_ListChanged;

			stopwatch = new Stopwatch();
			stopwatch.Start();

			Channel1CanBusDescriptorFile = new CanBusDescriptorFileDbc();
			Channel2CanBusDescriptorFile = new CanBusDescriptorFileDbc();

			canBusStatistics = new CanBusStatistics();
		}

		/// <summary>
		/// Only ItemAdded is handled. A newly added transmit message gets the bus stopwatch and the
		/// received-frame dictionary.
		/// </summary>
		private void CanTxMessages_ListChanged(object sender, System.ComponentModel.ListChangedEventArgs e)
		{
			if (e.ListChangedType == System.ComponentModel.ListChangedType.ItemAdded)
			{
				canTxMessages[e.NewIndex].Stopwatch = stopwatch;
				canTxMessages[e.NewIndex].CanMessageDictionaryRef = canMessageDictionary;
			}
		}

		/// <summary>
		/// Lazily yields each distinct message once from the live list, the log, the watch list and
		/// the recording log. This stops setters such as DeltaAsMs from converting a shared message
		/// twice. Watch entries without a message are skipped.
		/// </summary>
		private IEnumerable<CanRxMessage> DisplayMessages()
		{
			HashSet<CanRxMessage> seen = new HashSet<CanRxMessage>();
			foreach (CanRxMessage message in canMessages)
			{
				if (seen.Add(message))
				{
					yield return message;
				}
			}
			foreach (CanRxMessage message in canMessagesLog)
			{
				if (seen.Add(message))
				{
					yield return message;
				}
			}
			foreach (RenderableCanMessage renderableMessage in canMessagesWatchList)
			{
				if (renderableMessage.CanMessage != null && seen.Add(renderableMessage.CanMessage))
				{
					yield return renderableMessage.CanMessage;
				}
			}
			foreach (RenderableCanMessage renderableMessage in canMessagesWatchListLog)
			{
				if (renderableMessage.CanMessage != null && seen.Add(renderableMessage.CanMessage))
				{
					yield return renderableMessage.CanMessage;
				}
			}
		}

		public event EventHandler DescriptorNotesChanged;

		/// <summary>
		/// Returns the descriptor file's LastError when one is set. Otherwise returns "name unit"
		/// for each signal of the message, joined with ", ", e.g. "Speed km/h, Rpm rpm". For an A2L
		/// file the calibration status is prefixed, with a space only if signals follow. A channel
		/// other than 1 or 2 gives "".
		/// </summary>
		public string GetMessageSignalNotes(CanRxMessage message)
		{
			CanBusDescriptorFileDbc descriptorFile = GetDescriptorFile(message);
			if (descriptorFile != null && !string.IsNullOrEmpty(descriptorFile.LastError))
			{
				return descriptorFile.LastError;
			}

			List<string> notes = new List<string>();
			DbcMessageDescriptor messageDescriptor = descriptorFile?.GetMessage(message.MessageId);
			if (messageDescriptor != null)
			{
				foreach (DbcSignalDescriptor signalDescriptor in messageDescriptor.SignalDescriptors)
				{
					notes.Add(signalDescriptor.SignalName + " " + signalDescriptor.Unit);
				}
			}

			string prefix = descriptorFile?.IsA2l == true ? descriptorFile.CalibrationStatus + (notes.Count > 0 ? " " : "") : "";
			return prefix + string.Join(", ", notes);
		}


		/// <summary>
		/// Channel numbers are compared as strings; any value other than "1" or "2" has no
		/// descriptor file and yields null.
		/// </summary>
		public CanBusDescriptorFileDbc GetDescriptorFile(CanRxMessage message)
		{
			if (message.ChannelNumber == "1")
			{
				return channel1CanBusDescriptorFile;
			}
			else if (message.ChannelNumber == "2")
			{
				return channel2CanBusDescriptorFile;
			}
			return null;
		}


		/// <summary>
		/// Passes null to UpdateSignals when the channel has no file or the file has no entry for
		/// this id.
		/// </summary>
		public void RefreshMessageSignals(CanRxMessage message)
		{
			message.UpdateSignals(GetDescriptorFile(message)?.GetMessage(message.MessageId));
		}


		/// <summary>
		/// Reassigning each watch item's DescriptorFile lets its setter re-match a signal and adopt
		/// the descriptor's layout. Assigning CanMessage to itself clears the item's render cache.
		/// The recording log is not touched, because its items render from frozen descriptor
		/// signals.
		/// </summary>
		private void DescriptorFileChanged(object sender, EventArgs e)
		{
			foreach (RenderableCanMessage canMessage in canMessagesWatchList)
			{
				canMessage.DescriptorFile = GetDescriptorFile(canMessage.CanMessage);
				canMessage.CanMessage = canMessage.CanMessage;
			}

			RefreshDescriptorNotes(canMessages);
			RefreshDescriptorNotes(canMessagesLog);

			DescriptorNotesChanged?.Invoke(this, EventArgs.Empty);
		}


		/// <summary>
		/// ResetItem raises a change notification for each row, so bound views redraw the new notes
		/// and signals.
		/// </summary>
		private void RefreshDescriptorNotes(CanRxMessages messages)
		{
			for (int index = 0; index < messages.Count; index++)
			{
				messages[index].Notes = GetMessageSignalNotes(messages[index]);
				RefreshMessageSignals(messages[index]);
				messages.ResetItem(index);
			}
		}


		public void UpdateSimulatorVariables()
		{
			foreach (RenderableCanMessage canMessage in canMessagesWatchList)
			{
				canMessage.UpdateSimulatorVariables();
			}
		}

		/// <summary>
		/// Copies go through the copy constructor, so each new item shares the source's frame and
		/// starts Orphaned. It is rebound to a live frame only by RelinkOrphanedWatchItems.
		/// </summary>
		public void LoadRenderableCanMessages(RenderableCanMessages rcms)
		{
			foreach (var r in rcms)
			{
				var rr = new RenderableCanMessage(r);
				AddMessageToWatchList(rr);
			}
		}

		#region properties

		/// <summary>
		/// Gets the can messages log.
		/// </summary>
		public CanRxMessages CanMessagesLog
		{
			get { return canMessagesLog; }
			set { canMessagesLog = value; }
		}

		public CanRxMessages CanMessages
		{
			get { return canMessages; }
			set { canMessages = value; }
		}

		public RenderableCanMessages CanMessagesWatchList
		{
			get { return canMessagesWatchList; }
			set { canMessagesWatchList = value; }
		}

		public CanTxMessages CanTxMessages
		{
			get { return canTxMessages; }
			set { canTxMessages = value; }
		}


		/// <summary>
		/// After storing the type, every distinct message gets it. Reassigning each watch item's
		/// CanMessage clears its cache, because Default and RawDec items follow the message's
		/// DataRenderType when rendering. The event sender is the new value, not the bus.
		/// </summary>
		public CanBusDataType DataRenderType
		{
			get
			{
				return dataRenderType;
			}
			set
			{
				dataRenderType = value;
				foreach (CanRxMessage message in DisplayMessages())
				{
					message.DataRenderType = dataRenderType;
				}

				foreach (RenderableCanMessage message in canMessagesWatchList)
				{
					message.CanMessage = message.CanMessage;
				}

				foreach (RenderableCanMessage message in canMessagesWatchListLog)
				{
					message.CanMessage = message.CanMessage;
				}

				if (DataRenderTypeChanged != null)
					DataRenderTypeChanged(dataRenderType, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Assignments are ignored; the value is always derived from DataRenderType.
		/// </summary>
		public string DataRenderTypeAsString
		{
			get
			{
				return dataRenderType.ToString();
			}
			set
			{
			}
		}

		/// <summary>
		/// Gets the can messages log.
		/// </summary>
		/// <remarks>
		/// This value is set by the <see cref="AddOrUpdateCanMessage"/>
		/// </remarks>
		public RenderableCanMessages CanMessagesLogWatchList
		{
			get { return canMessagesWatchListLog; }
			set { canMessagesWatchListLog = value; }
		}

		/// <summary>
		/// Unsubscribes from the old file before replacing it, so the old file's change events stop
		/// refreshing this bus. A null value leaves channel 1 messages without a descriptor. Every
		/// assignment refreshes all notes and watch items.
		/// </summary>
		[XmlIgnore]
		public CanBusDescriptorFileDbc Channel1CanBusDescriptorFile
		{
			get { return channel1CanBusDescriptorFile; }
			set
			{
				if (channel1CanBusDescriptorFile != null)
				{
					channel1CanBusDescriptorFile.DescriptorsChanged -= DescriptorFileChanged;
				}

				channel1CanBusDescriptorFile = value;

				if (channel1CanBusDescriptorFile != null)
				{
					channel1CanBusDescriptorFile.DescriptorsChanged += DescriptorFileChanged;
				}
				DescriptorFileChanged(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Same replacement and refresh sequence as channel 1, for channel 2 messages.
		/// </summary>
		[XmlIgnore]
		public CanBusDescriptorFileDbc Channel2CanBusDescriptorFile
		{
			get { return channel2CanBusDescriptorFile; }
			set
			{
				if (channel2CanBusDescriptorFile != null)
				{
					channel2CanBusDescriptorFile.DescriptorsChanged -= DescriptorFileChanged;
				}

				channel2CanBusDescriptorFile = value;

				if (channel2CanBusDescriptorFile != null)
				{
					channel2CanBusDescriptorFile.DescriptorsChanged += DescriptorFileChanged;
				}
				DescriptorFileChanged(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Only messages whose flag differs are converted, and DisplayMessages yields each once, so
		/// no value is inverted twice. Example: 20 ms becomes 1000 / 20 = 50, and switching back
		/// gives 1000 / 50 = 20. A zero delta is left at zero.
		/// </summary>
		public bool DeltaAsMs
		{
			get
			{
				return deltaAsMs;
			}
			set
			{
				foreach (CanRxMessage message in DisplayMessages())
				{
					if (message.DeltaAsMS != value && message.DeltaMS != 0)
						message.DeltaMS = 1000 / message.DeltaMS;

					message.DeltaAsMS = value;
				}
				deltaAsMs = value;
				if (DeltaTypeChanged != null)
					DeltaTypeChanged(deltaAsMs, EventArgs.Empty);
			}
		}

		public CanBusStatistics CanBusStatistics
		{
			get { return canBusStatistics; }
			set { canBusStatistics = value; }
		}

		/// <summary>
		/// Recording happens only when this is set and the matching watch item's Record is also
		/// true.
		/// </summary>
		public bool EnableRecording
		{
			get
			{
				return enableRecording;
			}
			set
			{
				enableRecording = value;
			}
		}

		public bool Pause
		{
			get { return pause; }
			set { pause = value; }
		}

		public CanBusDataType MessageIDRenderType
		{
			get
			{
				return messageIDRenderType;
			}
			set
			{
				messageIDRenderType = value;
				foreach (CanRxMessage message in DisplayMessages())
				{
					message.MessageIDRenderType = messageIDRenderType;
				}

				if (MessageIDRenderTypeChanged != null)
					MessageIDRenderTypeChanged(messageIDRenderType, EventArgs.Empty);
			}
		}

		public string MessageIDRenderTypeAsString
		{
			get
			{
				return messageIDRenderType.ToString();
			}
		}

		/// <summary>
		/// When false, AddOrUpdateCanMessage discards frames whose ChannelNumber is "1".
		/// </summary>
		public bool Channel1Enabled
		{
			get
			{
				return channel1Enabled;
			}
			set
			{
				channel1Enabled = value;
			}
		}

		public bool Channel2Enabled
		{
			get
			{
				return channel2Enabled;
			}
			set
			{
				channel2Enabled = value;
			}
		}
		#endregion

		#region methods
		/// <summary>
		/// Drops the item from the list and from its key's list. An emptied key is removed, so
		/// later frames for it skip the watch lookup.
		/// </summary>
		public void RemoveRenderableCanMessage(RenderableCanMessage renderableCanMessage)
		{
			canMessagesWatchList.Remove(renderableCanMessage);
			// remove from dictionary
			if (canMessagesWatchListDictionary.ContainsKey(renderableCanMessage.ChannelNumber + "_" + renderableCanMessage.MessageId))
			{
				List<RenderableCanMessage> renderableCanMessageList = canMessagesWatchListDictionary[renderableCanMessage.ChannelNumber + "_" + renderableCanMessage.MessageId];
				if (renderableCanMessageList.Contains(renderableCanMessage))
				{
					renderableCanMessageList.Remove(renderableCanMessage);
				}
				if (renderableCanMessageList.Count == 0)
				{
					canMessagesWatchListDictionary.Remove(renderableCanMessage.ChannelNumber + "_" + renderableCanMessage.MessageId);
				}
			}
		}

		/// <summary>
		/// Adds a new CAN message to the system
		/// </summary>
		/// <param name="canMessage">can message to add</param>
		public void AddOrUpdateCanMessage(CanRxMessage canMessage)
		{
			CanRxMessage messageToUpdate = canMessage;
			if (pause)
				return;
			if ((!channel1Enabled) & (canMessage.ChannelNumber == "1"))
			{
				return;
			}
			if ((!channel2Enabled) & (canMessage.ChannelNumber == "2"))
			{
				return;
			}

			GetDescriptorFile(canMessage)?.ObserveCalibrationFrame(canMessage);

			// The stored instance keeps its Notes, render settings and DeltaMS; only frame content
			// and timing fields are copied over.
			if (canMessageDictionary.ContainsKey(canMessage.ChannelNumber + "_" + canMessage.MessageId))
			{
				messageToUpdate = canMessageDictionary[canMessage.ChannelNumber + "_" + canMessage.MessageId];

				//	dat,			8 byte Data field 
				messageToUpdate.RawBytes = canMessage.RawBytes;
				//	dtm,			timestamp this packet came off the can bus
				messageToUpdate.TimeStamp = canMessage.TimeStamp;
				//	hwTimeStamp,	value of the hw system clock at the time of the interrupt
				messageToUpdate.HardwareTimeStamp = canMessage.HardwareTimeStamp;
				//	cnt,			Message's data length code 
				messageToUpdate.ByteCount = canMessage.ByteCount;
				//	txrx,			Message's direction (TX | RX) 
				messageToUpdate.TxRx = canMessage.TxRx;
				//	rtr,			Message's Remote Frame (Yes | No) 
				messageToUpdate.IsRemote = canMessage.IsRemote;
			}
			else
			{
				// A first frame is stamped with the bus's current delta unit and render types
				// before it appears in the live list.
				canMessageDictionary.Add(canMessage.ChannelNumber + "_" + canMessage.MessageId, canMessage);
				canMessage.Notes = GetMessageSignalNotes(canMessage);

				canMessage.DeltaAsMS = deltaAsMs;
				canMessage.MessageIDRenderType = messageIDRenderType;
				canMessage.DataRenderType = dataRenderType;

				canMessages.Add(canMessage);
			}

			// Signals and notes are recomputed on the stored instance for both new and repeated
			// frames.
			RefreshMessageSignals(messageToUpdate);
			messageToUpdate.Notes = GetMessageSignalNotes(messageToUpdate);

			// Only watch items for this key re-render; they hold the stored instance, so they see
			// the copied bytes.
			if (canMessagesWatchListDictionary.TryGetValue(canMessage.ChannelNumber + "_" + canMessage.MessageId, out List<RenderableCanMessage> renderableCanMessageList))
			{
				foreach (RenderableCanMessage renderableCanMessage in renderableCanMessageList)
				{
					renderableCanMessage.UpdateRenderedValue();
				}
			}

			// Each recording item pairs a snapshot of the incoming frame with the watch item's
			// current layout, gain, offset and descriptor.
			if (EnableRecording && canMessagesWatchListDictionary.ContainsKey(canMessage.ChannelNumber + "_" + canMessage.MessageId))
			{
				foreach (RenderableCanMessage watchItem in canMessagesWatchListDictionary[canMessage.ChannelNumber + "_" + canMessage.MessageId])
				{
					if (watchItem.Record)
					{
						// The constructor's second argument is the start bit; Offset is the
						// additive value set below.
						RenderableCanMessage rendItem = new RenderableCanMessage(canMessage.CreateSnapshot(),
							watchItem.StartBit,
							watchItem.Length,
							watchItem.TransmitOrRenderDataType,
							watchItem.ByteOrder,
							watchItem.Notes);

						// Delta is taken from the stored instance, which carries the bus's delta
						// state.
						rendItem.CanMessage.DeltaMS = messageToUpdate.DeltaMS;
						rendItem.Offset = watchItem.Offset;
						rendItem.Gain = watchItem.Gain;
						rendItem.VariableName = watchItem.VariableName;
						rendItem.DescriptorSignalName = watchItem.DescriptorSignalName;
						rendItem.DescriptorFile = watchItem.DescriptorFile;
						// Freezing makes later descriptor file changes leave this recorded
						// rendering unchanged.
						rendItem.FreezeDescriptorSignal();
						canMessagesWatchListLog.Add(rendItem);
					}
				}
			}
		}

		public void AddMessageToWatchList(RenderableCanMessage canMessage)
		{
			InsertMessageToWatchList(canMessagesWatchList.Count, canMessage);
		}


		/// <summary>
		/// Before insertion, the item's frame is aligned with the bus's id format, data format and
		/// delta unit. The delta conversion follows the DeltaAsMs rule. The item is also indexed
		/// under its channel/id key, so AddOrUpdateCanMessage re-renders it.
		/// </summary>
		public void InsertMessageToWatchList(int index, RenderableCanMessage canMessage)
		{
			canMessage.DescriptorFile = GetDescriptorFile(canMessage.CanMessage);
			canMessage.CanMessage.MessageIDRenderType = MessageIDRenderType;
			canMessage.CanMessage.DataRenderType = DataRenderType;
			if (canMessage.CanMessage.DeltaAsMS != DeltaAsMs && canMessage.CanMessage.DeltaMS != 0)
				canMessage.CanMessage.DeltaMS = 1000 / canMessage.CanMessage.DeltaMS;
			canMessage.CanMessage.DeltaAsMS = DeltaAsMs;

			canMessagesWatchList.Insert(index, canMessage);
			if (canMessagesWatchListDictionary.ContainsKey(canMessage.ChannelNumber + "_" + canMessage.MessageId))
			{
				canMessagesWatchListDictionary[canMessage.ChannelNumber + "_" + canMessage.MessageId].Add(canMessage);
			}
			else
			{
				List<RenderableCanMessage> l = new List<RenderableCanMessage>();
				l.Add(canMessage);
				canMessagesWatchListDictionary.Add(canMessage.ChannelNumber + "_" + canMessage.MessageId, l);
			}
		}

		/// <summary>
		/// Sets the hardware device time offset as the duration between today and the given date. The date is set
		/// to the default TimeSpan value if this function is not called
		/// </summary>
		/// <param name="days"></param>
		/// <param name="hours"></param>
		/// <param name="mins"></param>
		/// <param name="secs"></param>
		public void SetHardwareDeviceTimeOffset(int days, int hours, int mins, int secs)
		{
			deviceTimeOffset = new TimeSpan(days, hours, mins, secs);
		}

		/// <summary>
		/// Clears the view of the CAN messages received on the interface
		///  
		/// </summary>
		public void ClearCanLiveMessages()
		{
			canMessages.Clear();
			canMessageDictionary.Clear();
			foreach (RenderableCanMessage message in CanMessagesWatchList)
			{
				message.Orphaned = true;
			}
		}


		/// <summary>
		/// Either channel may have no descriptor file; a null file is skipped.
		/// </summary>
		public void ResetCalibrationSessions()
		{
			channel1CanBusDescriptorFile?.ResetCalibrationSession();
			channel2CanBusDescriptorFile?.ResetCalibrationSession();
		}

		/// <summary>
		/// List and index are cleared together so no key refers to a removed item.
		/// </summary>
		public void ClearCanWatchMessages()
		{
			CanMessagesWatchList.Clear();
			canMessagesWatchListDictionary.Clear();
		}

		public void ClearCanWatchRecordings()
		{
			canMessagesWatchListLog.Clear();
		}

		#endregion

	}

	/// <summary>
	/// Sortable binding list of received frames, used for the live list and the log.
	/// </summary>
	[Serializable]
	public class CanRxMessages : SortableBindingList<CanRxMessage> { }

	/// <summary>
	/// Watch or recording list; CanMessagesRef is set only by CanBus and is needed by
	/// RelinkOrphanedWatchItems.
	/// </summary>
	[Serializable]
	public class RenderableCanMessages : SortableBindingList<RenderableCanMessage>
	{
		public CanRxMessages CanMessagesRef;

		public RenderableCanMessages()
		{
		}

		/// <summary>
		/// Each entry is copied through the copy constructor, so the copies share their source
		/// frames and start Orphaned; CanMessagesRef is not copied.
		/// </summary>
		public RenderableCanMessages(RenderableCanMessages o)
		{
			foreach (RenderableCanMessage item in o)
			{

				this.Add(new RenderableCanMessage(item));

			}
		}

		/// <summary>
		/// Each orphaned item is matched to a live frame by string equality of id and channel, then
		/// un-orphaned and rebound. Assigning CanMessage clears its render cache. If several frames
		/// match, the last one wins.
		/// </summary>
		public void RelinkOrphanedWatchItems()
		{
			foreach (RenderableCanMessage message in this)
			{
				if (message.Orphaned)
				{
					foreach (CanRxMessage canMessage in CanMessagesRef)
					{
						if ((message.CanMessage.MessageId == canMessage.MessageId) &&
							(message.CanMessage.ChannelNumber == canMessage.ChannelNumber))
						{
							message.Orphaned = false;
							message.CanMessage = canMessage;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Interprets a bit range of one frame, or a named descriptor signal, as a display value. The
	/// rendered string is cached against a copy of the raw bytes and the remote flag. Every setter
	/// that changes the interpretation sets lastRenderedData to null, forcing a re-render. The time
	/// of the last value change drives ValueFadeLevel.
	/// </summary>
	[Serializable]
	public class RenderableCanMessage
	{

		private CanRxMessage canMessage;
		private int startBit;
		private int length;
		private string byteOrder;
		private string variableName;
		private string notes;
		private double offset;
		private string descriptorSignalName;
		[NonSerialized]
		private CanBusDescriptorFileDbc descriptorFile;
		[NonSerialized]
		private bool descriptorFrozen;
		[NonSerialized]
		private DbcSignalDescriptor frozenDescriptorSignal;

		private double gain = 1;
		private bool orphaned;
		private bool record;
		/// <summary>
		/// Null marks the cache stale; UpdateRenderedValue then renders again.
		/// </summary>
		private byte[] lastRenderedData;
		[NonSerialized]
		private bool lastRenderedRemote;
		private string lastRenderedDataAsString = "";

		[NonSerialized]
		private string lastRenderedDisplayAsString;

		/// <summary>
		/// Stopwatch tick count when the rendered string last differed from previousValue.
		/// </summary>
		[NonSerialized]
		private long valueChangedAt;

		/// <summary>
		/// Set only on display snapshots, so their age stops advancing; null means the age grows
		/// with the current time.
		/// </summary>
		[NonSerialized]
		private long? valueAgeFrozenAt;

		[NonSerialized]
		private string previousValue;

		// Holds the data type that this can message will be rendered as. By default it is an
		// eight byte Uint.
		private CanBusDataType dataType = CanBusDataType.UInt64;

		/// <summary>
		/// Changing the signal name invalidates the cache, because a named signal renders through
		/// the descriptor path.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public string DescriptorSignalName
		{
			get { return descriptorSignalName; }
			set
			{
				descriptorSignalName = value;
				lastRenderedData = null;
			}
		}
		/// <summary>
		/// XmlSerializer consults this, so an empty signal name is left out of the XML.
		/// </summary>
		public bool ShouldSerializeDescriptorSignalName()
		{
			return !string.IsNullOrEmpty(DescriptorSignalName);
		}

		/// <summary>
		/// The first step runs only without a signal name and for a non-A2L file. It looks up a
		/// signal named by the notes text and adopts its name if start bit, length, byte order,
		/// factor and offset all equal this item's. Example: notes "Speed" with start 8, length 16,
		/// gain 0.1 matches a Speed signal with the same layout. The second step looks up the
		/// signal by name and, when found, overwrites the layout and data type.
		/// </summary>
		[XmlIgnore]
		[System.ComponentModel.Browsable(false)]
		public CanBusDescriptorFileDbc DescriptorFile
		{
			get { return descriptorFile; }
			set
			{
				descriptorFile = value;
				if (string.IsNullOrEmpty(DescriptorSignalName)
					&& canMessage != null
					&& value != null
					&& !value.IsA2l)
				{
					DbcSignalDescriptor signalInfo = value.GetSignalInfo(canMessage.MessageId, notes ?? "");
					if (signalInfo != null
						&& signalInfo.StartBit == startBit
						&& signalInfo.Length == length
						&& signalInfo.ByteOrder == byteOrder
						&& signalInfo.Factor == gain
						&& signalInfo.Offset == offset)
					{
						DescriptorSignalName = signalInfo.SignalName;
					}
				}

				DbcSignalDescriptor info = canMessage == null || value == null ? null : value.GetSignalInfo(canMessage.MessageId, DescriptorSignalName ?? "");
				if (info != null)
				{
					startBit = info.StartBit;
					length = info.Length;
					gain = info.Factor;
					offset = info.Offset;
					byteOrder = info.ByteOrder;
					dataType = info.RenderDataType;
				}
				lastRenderedData = null;
			}
		}

		/// <summary>
		/// Captures the descriptor signal once; later calls do nothing. RenderDataAsString then
		/// uses the captured signal instead of asking the file, and a null capture renders as
		/// "Descriptor signal unavailable".
		/// </summary>
		internal void FreezeDescriptorSignal()
		{
			if (descriptorFrozen)
				return;

			descriptorFrozen = true;
			frozenDescriptorSignal = DescriptorFile?.GetSignalInfo(canMessage.MessageId, DescriptorSignalName ?? "");
		}

		/// <summary>
		/// The parameter named offset is stored as the start bit; gain stays 1 and Offset stays 0.
		/// </summary>
		public RenderableCanMessage(CanRxMessage canMessage,
			int offset,
			int length,
			CanBusDataType renderAsDataType,
			string byteOrder,
			string notes)
		{
			this.canMessage = canMessage;
			this.startBit = offset;
			this.length = length;
			this.dataType = renderAsDataType;
			ByteOrder = byteOrder;

			this.notes = notes;
		}

		public RenderableCanMessage()
		{
		}

		/// <summary>
		/// The frame is shared, not copied, and the copy always starts Orphaned. DescriptorFile is
		/// written to the field, so its setter's matching and layout overwrite do not run and the
		/// copied layout stays. Frozen descriptor state is carried over, while the render caches
		/// and change time start fresh.
		/// </summary>
		public RenderableCanMessage(RenderableCanMessage o)
		{
			this.canMessage = o.CanMessage;
			StartBit = o.StartBit;
			Length = o.Length;
			DataType = o.DataType;
			ByteOrder = o.ByteOrder;
			VariableName = o.VariableName;
			Notes = o.Notes;
			Record = o.Record;
			Gain = o.Gain;
			Offset = o.Offset;
			Orphaned = true;
			DescriptorSignalName = o.DescriptorSignalName;
			this.descriptorFile = o.DescriptorFile;
			this.descriptorFrozen = o.descriptorFrozen;
			this.frozenDescriptorSignal = o.frozenDescriptorSignal;
			lastRenderedData = null;
			lastRenderedDataAsString = "";
		}

		#region properties

		/// <summary>
		/// Gets and sets the canMessage  to render
		/// 
		/// This is the job of the parent class <see cref="CanBus"/>
		/// </summary>
		public CanRxMessage CanMessage
		{
			get { return canMessage; }
			set
			{
				canMessage = value;
				lastRenderedData = null;
			}
		}

		/// <summary>
		/// Gets the timestamp when the message was received
		/// </summary>
		public DateTime TimeStamp
		{
			get
			{
				return canMessage.TimeStamp;
			}
			set
			{

			}
		}

		public double DeltaMS
		{
			get
			{
				return canMessage.DeltaMS;
			}
			set
			{

			}
		}

		/// <summary>
		/// Gets the received or transmitted setting of the packet
		/// </summary>
		public string TxRx
		{
			get
			{
				return canMessage.TxRx;
			}
			set { }
		}

		/// <summary>
		/// Gets the channel number the message was received.
		/// </summary>
		public string ChannelNumber
		{
			get
			{
				return canMessage.ChannelNumber;
			}
			set { }
		}

		/// <summary>
		/// Gets the message id.
		/// </summary>
		public string MessageId
		{
			get
			{
				return canMessage.MessageId;
			}
			set { }
		}

		/// <summary>
		/// Gets the message id as a string.
		/// </summary>
		public string MessageIdAsString
		{
			get
			{
				return canMessage.MessageIdAsString;
			}
			set { }
		}

		/// <summary>
		/// Renders the value again when the frame data has changed since the last rendering.
		/// </summary>
		internal void UpdateRenderedValue()
		{
			if (canMessage == null)
			{
				return;
			}

			if (lastRenderedData != null && lastRenderedRemote == canMessage.IsRemote && Utilities.ByteArrayCompare(canMessage.RawBytes, lastRenderedData))
			{
				return;
			}

			lastRenderedDisplayAsString = null;
			string renderedValue = RenderDataAsString();
			lastRenderedData = (byte[])canMessage.RawBytes.Clone();
			lastRenderedRemote = canMessage.IsRemote;
			lastRenderedDataAsString = renderedValue;

			if (previousValue == null || !string.Equals(previousValue, renderedValue, StringComparison.Ordinal))
			{
				previousValue = renderedValue;
				valueChangedAt = Stopwatch.GetTimestamp();
			}
		}

		/// <summary>
		/// The copy constructor output gets a snapshot of the frame and is un-orphaned, then frozen
		/// and rendered. It inherits the change time, and its age is frozen now. A snapshot of a
		/// snapshot keeps the earlier freeze time.
		/// </summary>
		public RenderableCanMessage CreateDisplaySnapshot()
		{
			UpdateRenderedValue();

			RenderableCanMessage snapshot = new RenderableCanMessage(this)
			{
				CanMessage = canMessage.CreateSnapshot(),
				Orphaned = false
			};
			snapshot.FreezeDescriptorSignal();
			snapshot.UpdateRenderedValue();
			snapshot.valueChangedAt = valueChangedAt;
			snapshot.valueAgeFrozenAt = valueAgeFrozenAt ?? Stopwatch.GetTimestamp();
			return snapshot;
		}

		/// <summary>
		/// Age in seconds is (freeze time or now minus change time) / Stopwatch.Frequency, clamped
		/// at 0. Below 2 s the level is 0; otherwise it is floor(age) - 1, capped at 4. Examples:
		/// 1.5 s gives 0, 2.3 s gives 1, 3.9 s gives 2, and 7 s gives min(4, 6) = 4.
		/// </summary>
		[XmlIgnore]
		[System.ComponentModel.Browsable(false)]
		public int ValueFadeLevel
		{
			get
			{
				UpdateRenderedValue();
				double ageSeconds = Math.Max(0, (double)((valueAgeFrozenAt ?? Stopwatch.GetTimestamp()) - valueChangedAt) / Stopwatch.Frequency);
				return ageSeconds < 2 ? 0 : (int)Math.Min(4, Math.Floor(ageSeconds) - 1);
			}
		}

		/// <summary>
		/// Only items with a variable name are pushed. When a descriptor signal is named, an empty
		/// value from a failed or unavailable decode is not written, so the variable is not
		/// overwritten with "".
		/// </summary>
		public void UpdateSimulatorVariables()
		{
			UpdateRenderedValue();
			if (!string.IsNullOrEmpty(variableName))
			{
				if (string.IsNullOrEmpty(DescriptorSignalName) || !string.IsNullOrEmpty(lastRenderedDataAsString))
				{
					Common.Utilities.SetSimulatorVariableValue(variableName, lastRenderedDataAsString);
				}
			}
		}

		/// <summary>
		/// Gets the rendered value of the watched signal.
		/// </summary>
		public string DataAsString
		{
			get
			{
				UpdateRenderedValue();
				return lastRenderedDataAsString;
			}
			set { }
		}

		/// <summary>
		/// The descriptor decoder's display value takes priority; otherwise this falls back to the
		/// raw rendered string.
		/// </summary>
		[XmlIgnore]
		public string DisplayDataAsString
		{
			get
			{
				UpdateRenderedValue();
				return lastRenderedDisplayAsString ?? lastRenderedDataAsString;
			}
		}

		private string RenderDataAsString()
		{
			// A named signal decodes through the frozen or live descriptor. The display value is
			// always kept, but the raw value is returned only when the status is "OK", otherwise
			// "".
			if (!string.IsNullOrEmpty(DescriptorSignalName))
			{
				DbcSignalDescriptor info = descriptorFrozen ? frozenDescriptorSignal : DescriptorFile?.GetSignalInfo(canMessage.MessageId, DescriptorSignalName);
				if (info == null)
				{
					lastRenderedDisplayAsString = "Descriptor signal unavailable";
					return "";
				}

				DbcDecoder.Decode(info,
					canMessage,
					new Dictionary<DbcSignalDescriptor, string>(),
					out string status,
					out string rawValue,
					out string displayValue);
				lastRenderedDisplayAsString = displayValue;
				return status == "OK" ? rawValue : "";
			}

			// Default and RawDec items follow the frame's format: RawDec if the frame is RawDec,
			// else RawHex. For example, a RawDec item on a RawHex frame renders hex.
			CanBusDataType localDataType = dataType;
			if (localDataType == CanBusDataType.Default || localDataType == CanBusDataType.RawDec)
			{
				if(canMessage != null)
					localDataType = canMessage.DataRenderType == CanBusDataType.RawDec ? CanBusDataType.RawDec : CanBusDataType.RawHex;
			}
			string retVal = "";
			byte[] messageBytes = null;

			// RawBit keeps the whole frame; the switch below tests the single bit at startBit.
			if (localDataType == CanBusDataType.RawBit)
			{
				if (startBit > 63)
				{
					return "";
				}

				messageBytes = (byte[])canMessage.RawBytes.Clone();
			}
			else if (length >= 2 && length <= 7)
			{
				if (startBit + length > 64)
				{
					return "";
				}

				messageBytes = (byte[])canMessage.RawBytes.Clone();
				BitArray bitArray = new BitArray(messageBytes);
				if (localDataType == CanBusDataType.RawHex)
				{
					byte bitResult = 0;
					for (int i = 0; i < length; i++)
					{
						if (bitArray.Get(startBit + i))
							bitResult |= (byte)(1 << i);
					}
					return bitResult.ToString("x2");
				}
				if (localDataType == CanBusDataType.RawBin)
				{
					for (int i = startBit; i < startBit + length; i++)
					{
						retVal += bitArray.Get(i) ? "1" : "0";
					}
					return retVal;
				}
				else if (localDataType == CanBusDataType.RawDec)
				{
					byte bitResult = 0;
					for (int i = 0; i < length; i++)
					{
						if (bitArray.Get(startBit + i))
							bitResult |= (byte)(1 << i);
					}
					return bitResult.ToString();
				}
				else
				{
					return "Can not convert to this type!";
				}
			}
			else
			{
				// Other lengths, such as 1, 8, 16, 32 or 64, are cut out with ByteArrayBitSubset,
				// after checking that the range fits in 64 bits.
				if (startBit > 63 || startBit + length > 64)
				{
					return "";
				}

				messageBytes = (byte[])Utilities.ByteArrayBitSubset(canMessage.RawBytes, startBit, length).Clone();
			}

			// Each numeric type converts only when the subset has exactly its size in bytes;
			// otherwise retVal stays "".
			int messageByteCount = messageBytes.Length;
			try
			{
				switch (localDataType)
				{
					case CanBusDataType.RawHex:
						retVal = Utilities.ByteArrayToHexString(messageBytes);
						break;
					case CanBusDataType.RawDec:
						retVal = Utilities.ByteArrayToDecString(messageBytes, " ");
						break;
					case CanBusDataType.RawBin:
						retVal = Utilities.ByteArrayToBinaryString(messageBytes);
						break;
					case CanBusDataType.RawBit:
						retVal = Utilities.ByteArrayIsBitSet(messageBytes, startBit) ? "1" : "0";
						break;
					case CanBusDataType.Float64:
						if (messageByteCount == 8)
						{
							// BitConverter reads in the machine's byte order (little-endian on
							// common .NET platforms), so reversing makes the first byte most
							// significant. Example: UInt16 bytes {0x01, 0x02} give 513 for LSB and
							// 258 for MSB. With gain 0.5 and offset 10, 258 becomes 139.
							if (ByteOrder == "MSB")
							{
								Array.Reverse(messageBytes);
							}
							retVal = (BitConverter.ToDouble(messageBytes, 0) * gain + offset).ToString();
						}
						break;
					case CanBusDataType.SInt64:
						if (messageByteCount == 8)
						{
							if (ByteOrder == "MSB")
							{
								Array.Reverse(messageBytes);
							}
							retVal = (BitConverter.ToInt64(messageBytes, 0) * gain + offset).ToString();
						}
						break;
					case CanBusDataType.UInt64:
						if (messageByteCount == 8)
						{
							if (ByteOrder == "MSB")
							{
								Array.Reverse(messageBytes);
							}
							retVal = (BitConverter.ToUInt64(messageBytes, 0) * gain + offset).ToString();
						}
						break;
					case CanBusDataType.Float32:
						if (messageByteCount == 4)
						{
							if (ByteOrder == "MSB")
							{
								Array.Reverse(messageBytes);
							}
							retVal = (BitConverter.ToSingle(messageBytes, 0) * gain + offset).ToString();
						}
						break;
					case CanBusDataType.SInt32:
						if (messageByteCount == 4)
						{
							if (ByteOrder == "MSB")
							{
								Array.Reverse(messageBytes);
							}
							retVal = (BitConverter.ToInt32(messageBytes, 0) * gain + offset).ToString();
						}
						break;
					case CanBusDataType.UInt32:
						if (messageByteCount == 4)
						{
							if (ByteOrder == "MSB")
							{
								Array.Reverse(messageBytes);
							}
							retVal = (BitConverter.ToUInt32(messageBytes, 0) * gain + offset).ToString();
						}
						break;
					case CanBusDataType.SInt16:
						if (messageByteCount == 2)
						{
							if (ByteOrder == "MSB")
							{
								Array.Reverse(messageBytes);
							}
							retVal = (BitConverter.ToInt16(messageBytes, 0) * gain + offset).ToString();
						}
						break;
					case CanBusDataType.UInt16:
						if (messageByteCount == 2)
						{
							if (ByteOrder == "MSB")
							{
								Array.Reverse(messageBytes);
							}
							retVal = (BitConverter.ToUInt16(messageBytes, 0) * gain + offset).ToString();
						}
						break;
					case CanBusDataType.SInt8:
						if (messageByteCount == 1)
						{
							retVal = (((sbyte)messageBytes[0]) * gain + offset).ToString();
						}
						break;
					case CanBusDataType.UInt8:
						if (messageByteCount == 1)
						{
							retVal = (messageBytes[0] * gain + offset).ToString();
						}
						break;
					case CanBusDataType.Ascii:
						retVal = Utilities.ByteArrayToString(messageBytes);
						break;
					default:
						retVal = "Unknown conversion type!";
						break;
				}
			}
			catch { retVal = "Can not convert to this type!"; }
			return retVal;
		}

		/// <summary>
		/// Counts the whole frame's bytes, not the watched range.
		/// </summary>
		public int ByteCount
		{
			get { return canMessage.RawBytes.Length; }
		}

		/// <summary>
		/// Enum.Parse throws on a name that is not a CanBusDataType member.
		/// </summary>
		public string DataType
		{
			get { return dataType.ToString(); }
			set
			{
				dataType = (CanBusDataType)Enum.Parse(typeof(CanBusDataType), value);
				lastRenderedData = null;
			}
		}

		public string ByteOrder
		{
			get { return byteOrder; }
			set
			{
				byteOrder = value;
				lastRenderedData = null;
			}
		}

		public int StartBit
		{
			get { return startBit; }
			set
			{
				startBit = value;
				lastRenderedData = null;
			}
		}

		public int Length
		{
			get { return length; }
			set
			{
				length = value;
				lastRenderedData = null;
			}
		}

		/// <summary>
		/// Shares the same field as DataType, typed as the enum.
		/// </summary>
		public CanBusDataType TransmitOrRenderDataType
		{
			get { return dataType; }
			set
			{
				dataType = value;
				lastRenderedData = null;
			}
		}
		public string VariableName
		{
			get { return variableName; }
			set { variableName = value; }
		}
		public string Notes
		{
			get { return notes; }
			set { notes = value; }
		}

		public double Gain
		{
			get { return gain; }
			set
			{
				gain = value;
				lastRenderedData = null;
			}
		}

		public double Offset
		{
			get { return offset; }
			set
			{
				offset = value;
				lastRenderedData = null;
			}
		}

		/// <summary>
		/// True while the item's frame is not the current live instance for its key; set by
		/// ClearCanLiveMessages and the copy constructor.
		/// </summary>
		public bool Orphaned
		{
			get { return orphaned; }
			set { orphaned = value; }
		}

		/// <summary>
		/// Per-item switch that, together with CanBus.EnableRecording, adds snapshots to the
		/// recording log.
		/// </summary>
		public bool Record
		{
			get { return record; }
			set { record = value; }
		}

		#endregion
	}
}
