/*
 * Drives the form's periodic CAN work and its startup. Timer callbacks move CAN display refreshes
 * and adapter reads onto the UI thread, and an interlocked flag for each kind keeps at most one
 * posted call pending. The transmit repeat tick walks the transmit grid and sends each due
 * message. Each message is built by merging every row that shares its channel, ID and extended
 * flag. Failures go through ReportCanFailure, which either suspends repeating for bad data, to be
 * retried by RequestCanRepeatRecovery, or closes all communications. The rest loads command-line
 * options or saved state, sets up status timers, syncs global variables with peers through a
 * shared busy flag, and forwards scripting events to the UI thread.
 */
using System;
using System.Buffers.Text;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using System.Xml.Serialization;
using CanCommunication;
using Common;
using Common_DataTypes;
using CommunicationsHandlerSystem;
using DynamicTypeDescriptor;
using FilterHandlerSystem;
using MessageHandlerSystem;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json;
using NetStatHelperSystem;
using OxyPlot.Series;
using OxyPlot.WindowsForms;
using ScriptingHandlerSystem;
using SequenceHandlerSystem;

namespace CommunicationSimulator;

public partial class ChromeForm : Form
{
	/// <summary>
	/// Runs on a timer thread, so it posts the CAN receive and watch refresh to the UI thread.
	/// Exchanging canGuiScheduled to 1 lets only one refresh be queued, and ticks that arrive while
	/// one is pending are dropped rather than piling up. The flag is cleared in the delegate's
	/// finally block, or here if BeginInvoke throws InvalidOperationException, so a failed post
	/// never blocks later refreshes.
	/// </summary>
	private void RepeatTimer_Elapsed(object sender, ElapsedEventArgs e)
	{
		if (IsDisposed || !IsHandleCreated || Interlocked.Exchange(ref canGuiScheduled, 1) != 0)
		{
			return;
		}
		try
		{
			BeginInvoke((System.Windows.Forms.MethodInvoker)delegate
			{
				try
				{
					// Checked again on the UI thread because the timer may have been stopped
					// between the tick and this delegate running.
					if (!mCAN_GUI_RepeatTimer.Enabled)
					{
						return;
					}
					// Variables are updated and orphaned watch items relinked before any redraw,
					// so the displays show current values.
					mCanBus.UpdateSimulatorVariables();
					mCanBus.CanMessagesWatchList.RelinkOrphanedWatchItems();
					// A paused receive view keeps its content, and hidden windows are not redrawn.
					if (mCanReceiveDockableWindow.Visible && !mCanReceiveDockableWindow.IsReceiveDisplayPaused)
					{
						mCanReceiveDockableWindow.RefreshReceiveDisplay();
					}
					if (mCanWatchDockableWindow.Visible)
					{
						mCanWatchDockableWindow.RefreshWatchDisplay();
					}
				}
				finally
				{
					Interlocked.Exchange(ref canGuiScheduled, 0);
				}
			});
		}
		catch (InvalidOperationException)
		{
			Interlocked.Exchange(ref canGuiScheduled, 0);
		}
	}

	/// <summary>
	/// Uses the same single-pending-post pattern as the display refresh but with its own flag, so
	/// draining the adapter never waits on a refresh. ReadMessages runs on the UI thread. Anything
	/// it throws goes to ReportCanFailure, which stops repeating for argument errors and closes
	/// communications for all others.
	/// </summary>
	private void MCAN_DATA_RepeatTimer_Elapsed(object sender, ElapsedEventArgs e)
	{
		if (IsDisposed || !IsHandleCreated || Interlocked.Exchange(ref canDrainScheduled, 1) != 0)
		{
			return;
		}
		try
		{
			BeginInvoke((System.Windows.Forms.MethodInvoker)delegate
			{
				try
				{
					// The device may be disconnected between the tick and this call running, hence
					// the null check.
					if (mCAN_DATA_RepeatTimer.Enabled && mCommunicationsHandler1.CanDevice != null)
					{
						mCommunicationsHandler1.CanDevice.ReadMessages();
					}
				}
				catch (Exception ex)
				{
					ReportCanFailure(ex);
				}
				finally
				{
					Interlocked.Exchange(ref canDrainScheduled, 0);
				}
			});
		}
		catch (InvalidOperationException)
		{
			Interlocked.Exchange(ref canDrainScheduled, 0);
		}
	}

	/// <summary>
	/// Treats transmitFreqFilterCounter as elapsed milliseconds, advanced by the timer period after
	/// each pass. A row is sent on ticks where the counter is a multiple of its interval. Example:
	/// with a period of 10 and a row at 50ms, the counter runs 0, 10, 20 and so on, and the row
	/// goes out at 0, 50 and 100.
	/// </summary>
	private void MRepeatTimer_Tick(object sender, EventArgs e)
	{
		// Holds the channel, ID and extended-flag keys already sent on this tick. Rows sharing a
		// key are merged by BuildCanMessage, so each message goes out at most once per tick.
		HashSet<string> hashSet = new HashSet<string>();
		foreach (DataGridViewRow row in mCanTransmitDockableWindow.DataGridView.Rows)
		{
			// Only bound rows with REPEAT checked and a filled interval cell take part. The
			// interval cell is read as a string with any "ms" suffix removed.
			if (!row.IsNewRow && row.DataBoundItem is CanTxMessage canTxMessage && row.Cells[mCanTransmitDockableWindow.DataGridView.Columns["REPEAT"].Index].Value != null && (bool)row.Cells[mCanTransmitDockableWindow.DataGridView.Columns["REPEAT"].Index].Value && row.Cells[mCanTransmitDockableWindow.DataGridView.Columns["REPEATMS"].Index].Value != null)
			{
				// A zero, negative or unparsable interval is reported as an ArgumentException,
				// which stops the repeat timer, and the scan ends.
				if (!int.TryParse(((string)row.Cells[mCanTransmitDockableWindow.DataGridView.Columns["REPEATMS"].Index].Value).Replace("ms", ""), out var result) || result <= 0)
				{
					ReportCanFailure(new ArgumentException("CAN repeat interval must be a positive number of milliseconds."));
					break;
				}
				if (transmitFreqFilterCounter % result == 0)
				{
					CanTxMessage canTxMessage2 = (CanTxMessage)row.DataBoundItem;
					try
					{
						// Parsing with an empty payload only yields the key fields. A parse error
						// ends the scan and is reported as invalid data.
						CanFrame canFrame = CanFrame.Parse(canTxMessage2.ChannelNumber, canTxMessage2.MessageId, new byte[0]);
						if (!hashSet.Add(canFrame.Channel + "_" + canFrame.Id + "_" + canFrame.Extended))
						{
							continue;
						}
					}
					catch (Exception ex)
					{
						ReportCanFailure(new ArgumentException(ex.Message, ex));
						break;
					}
					TransmitRowData(canTxMessage2);
					// A failure inside TransmitRowData may have stopped the repeat timer; if so,
					// the remaining rows are not sent this tick.
					if (!mCANTransmit_RepeatTimer.IsRunning)
					{
						break;
					}
				}
			}
		}
		// Advanced even when the scan ended early, so the time base keeps counting.
		transmitFreqFilterCounter += mCANTransmit_RepeatTimer.Period;
	}

	/// <summary>
	/// Errors while building the payload are wrapped as ArgumentException, so they suspend
	/// repeating instead of closing the link. A missing adapter is also an ArgumentException.
	/// Errors from the device's send pass through unchanged and can close all communications.
	/// </summary>
	private void TransmitRowData(CanTxMessage canTxMessage)
	{
		byte[] data;
		try
		{
			data = BuildCanMessage(canTxMessage);
		}
		catch (Exception ex)
		{
			ReportCanFailure(new ArgumentException("Invalid CAN transmit row: " + ex.Message, ex));
			return;
		}
		try
		{
			if (mCommunicationsHandler1.CanDevice == null)
			{
				throw new ArgumentException("Select and connect a CAN adapter first.");
			}
			mCommunicationsHandler1.CanDevice.TransmitMessage(canTxMessage.ChannelNumber, canTxMessage.MessageId, data);
		}
		catch (Exception ex2)
		{
			ReportCanFailure(ex2);
		}
	}

	/// <summary>
	/// Returns the row's own bytes and discards the write mask.
	/// </summary>
	private byte[] BuildCanRow(CanTxMessage canTxMessage)
	{
		BitArray writeMask;
		return BuildCanRowWithMask(canTxMessage, out writeMask);
	}

	/// <summary>
	/// Builds the whole payload for the selected row's message by overlaying every grid row with
	/// the same channel, ID and extended flag. Each row writes only the bits its mask marks, in
	/// grid order, so a later row wins where masks overlap. Example: row A writes 0x12 into bits
	/// 0-7 and row B writes 0x34 into bits 8-15, both with DLC 2, giving {0x12, 0x34}.
	/// </summary>
	private byte[] BuildCanMessage(CanTxMessage selected)
	{
		if (selected == null)
		{
			throw new ArgumentException("Finish entering a CAN transmit row first.");
		}
		// Throws if the selected row's channel or ID cannot be parsed, while other rows that fail
		// to parse are skipped.
		CanFrame canFrame = CanFrame.Parse(selected.ChannelNumber, selected.MessageId, new byte[0]);
		List<CanTxMessage> rowsOfMessage = new List<CanTxMessage>();
		foreach (DataGridViewRow row in mCanTransmitDockableWindow.DataGridView.Rows)
		{
			if (!row.IsNewRow && row.DataBoundItem is CanTxMessage item)
			{
				CanFrame rowFrame;
				try
				{
					rowFrame = CanFrame.Parse(item.ChannelNumber, item.MessageId, new byte[0]);
				}
				catch (ArgumentException)
				{
					continue;
				}
				if (rowFrame.Channel == canFrame.Channel && rowFrame.Id == canFrame.Id && rowFrame.Extended == canFrame.Extended)
				{
					rowsOfMessage.Add(item);
				}
			}
		}
		// The selected row may not be bound to the grid yet, in which case it is used on its own.
		if (rowsOfMessage.Count == 0)
		{
			rowsOfMessage.Add(selected);
		}
		// Eight bytes hold any classic CAN payload; the array is then trimmed to the largest DLC
		// among the merged rows.
		byte[] message = new byte[8];
		int length = 0;
		foreach (CanTxMessage row in rowsOfMessage)
		{
			byte[] rowData = BuildCanRowWithMask(row, out BitArray writeMask);
			length = Math.Max(length, rowData.Length);
			for (int i = 0; i < writeMask.Count; i++)
			{
				if (writeMask[i])
				{
					int byteIndex = i / 8;
					byte bit = (byte)(1 << i % 8);
					// Clears the target bit and then copies in the row's bit, leaving bits written
					// by other rows unchanged.
					message[byteIndex] = (byte)((message[byteIndex] & ~bit) | (byte)(rowData[byteIndex] & bit));
				}
			}
		}
		Array.Resize(ref message, length);
		return message;
	}

	/// <summary>
	/// Turns an engineering value into a raw one as (value - Offset) / Gain, parsed in the current
	/// culture. Example: text 25 with offset 5 and gain 0.5 gives 40. A gain of zero makes the
	/// decimal division throw. The callers' Convert.ToXxx calls round the result to a whole number
	/// and throw OverflowException when it does not fit the type.
	/// </summary>
	private static decimal GetCanIntegerValue(string text, CanTxMessage row)
	{
		return (decimal.Parse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture) - Convert.ToDecimal(row.Offset)) / Convert.ToDecimal(row.Gain);
	}

	/// <summary>
	/// Encodes one transmit row into a DLC-sized payload plus a mask of the bits the row owns. With
	/// Function "None", the Data text is encoded according to DataType; otherwise the generator's
	/// bytes are used. The bytes are then placed from StartBit onward in BitArray order, where bit
	/// 0 is the lowest bit of byte 0. Bits past the payload are dropped. Encoding errors come out
	/// as ArgumentException, which callers treat as invalid data.
	/// </summary>
	private byte[] BuildCanRowWithMask(CanTxMessage canTxMessage, out BitArray writeMask)
	{
		writeMask = null;
		if (canTxMessage == null)
		{
			throw new ArgumentException("Finish entering a CAN transmit row first.");
		}
		string byteOrder = canTxMessage.ByteOrder;
		string functionType = canTxMessage.Function;
		// Enum.Parse throws an ArgumentException for an unknown type name, so this error reaches
		// callers directly even though it sits outside the try block below.
		CanBusDataType canBusDataType = (CanBusDataType)Enum.Parse(typeof(CanBusDataType), canTxMessage.DataType);
		string hexString;
		int dlc = canTxMessage.Dlc;
		if (dlc < 0 || dlc > 8)
		{
			throw new ArgumentException("Classic CAN DLC must be between 0 and 8.");
		}
		int startBit = canTxMessage.StartBit;
		// A StartBit equal to dlc*8 passes this check but leaves no room, so a non-binary row then
		// copies and masks nothing.
		if (startBit < 0 || startBit > dlc * 8)
		{
			throw new ArgumentException("CAN start bit is outside the selected payload.");
		}
		// Validates the channel and ID against a payload of this DLC. The result is discarded, and
		// only a thrown exception matters.
		CanFrame.Parse(canTxMessage.ChannelNumber, canTxMessage.MessageId, new byte[dlc]);
		byte[] nonModeledDataArray = new byte[0];
		// A value of -1 means the data is not binary. The binary types set it to the count of bit
		// characters, so the mask covers exactly the bits that were typed.
		int binaryLength = -1;
		if (functionType == "None")
		{
			hexString = canTxMessage.Data;
			// Text containing % goes through variable replacement before it is parsed.
			if (hexString.Contains("%"))
			{
				hexString = Utilities.ReplaceVariablesNameWithValues(hexString);
			}
			try
			{
				switch (canBusDataType)
				{
					case CanBusDataType.Hex:
					{
						// Invalid hex leaves the payload empty instead of failing, so the row then
						// writes no bits at all.
						if (Utilities.HexStringCheckIfValid(hexString))
						{
							nonModeledDataArray = Utilities.HexStringToByteArray(hexString);
						}
						break;
					}
					case CanBusDataType.Decimal:
					{
						nonModeledDataArray = Utilities.DecStringToByteArray(hexString);
						break;
					}
					case CanBusDataType.Binary:
					{
						// Binary text is placed at StartBit here, so startBit is reset to 0 for
						// the shared copy below, while the mask still uses the row's StartBit.
						// Example: "101" at StartBit 4 with DLC 1 sets bits 4 and 6, giving 0x50.
						// Too many digits throw, and the error becomes invalid data.
						hexString = hexString.Replace("-", "").Replace(" ", "");
						binaryLength = hexString.Length;
						BitArray bitArray = new BitArray(dlc * 8);
						for (int j = 0; j < hexString.Length; j++)
						{
							bitArray.Set(j + startBit, hexString[j] == '1');
						}
						nonModeledDataArray = new byte[dlc];
						bitArray.CopyTo(nonModeledDataArray, 0);
						startBit = 0;
						break;
					}
					case CanBusDataType.Binary_Editable:
					{
						// Encoded the same way as Binary.
						hexString = hexString.Replace("-", "").Replace(" ", "");
						binaryLength = hexString.Length;
						BitArray bitArray = new BitArray(dlc * 8);
						for (int j = 0; j < hexString.Length; j++)
						{
							bitArray.Set(j + startBit, hexString[j] == '1');
						}
						nonModeledDataArray = new byte[dlc];
						bitArray.CopyTo(nonModeledDataArray, 0);
						startBit = 0;
						break;
					}
					case CanBusDataType.Float:
					{
						// Float and Double store (text - Offset) / Gain in BitConverter's byte
						// order and reverse it when the byte order is MSB.
						nonModeledDataArray = BitConverter.GetBytes(Convert.ToSingle(((float)Convert.ToSingle(hexString) - (float)canTxMessage.Offset) / (float)canTxMessage.Gain));
						if (byteOrder == "MSB")
						{
							Array.Reverse(nonModeledDataArray);
						}
						break;
					}
					case CanBusDataType.Double:
					{
						nonModeledDataArray = BitConverter.GetBytes((Convert.ToDouble(hexString) - canTxMessage.Offset) / canTxMessage.Gain);
						if (byteOrder == "MSB")
						{
							Array.Reverse(nonModeledDataArray);
						}
						break;
					}
					case CanBusDataType.Long:
					{
						// The integer types use the scaled value from GetCanIntegerValue. Example:
						// Short with text 1000, offset 0 and gain 1 gives {0xE8, 0x03} on a
						// little-endian machine, or {0x03, 0xE8} with MSB.
						nonModeledDataArray = BitConverter.GetBytes(Convert.ToInt64(GetCanIntegerValue(hexString, canTxMessage)));
						if (byteOrder == "MSB")
						{
							Array.Reverse(nonModeledDataArray);
						}
						break;
					}
					case CanBusDataType.ULong:
					{
						nonModeledDataArray = BitConverter.GetBytes(Convert.ToUInt64(GetCanIntegerValue(hexString, canTxMessage)));
						if (byteOrder == "MSB")
						{
							Array.Reverse(nonModeledDataArray);
						}
						break;
					}
					case CanBusDataType.Int:
					{
						nonModeledDataArray = BitConverter.GetBytes(Convert.ToInt32(GetCanIntegerValue(hexString, canTxMessage)));
						if (byteOrder == "MSB")
						{
							Array.Reverse(nonModeledDataArray);
						}
						break;
					}
					case CanBusDataType.UInt:
					{
						nonModeledDataArray = BitConverter.GetBytes(Convert.ToUInt32(GetCanIntegerValue(hexString, canTxMessage)));
						if (byteOrder == "MSB")
						{
							Array.Reverse(nonModeledDataArray);
						}
						break;
					}
					case CanBusDataType.Short:
					{
						nonModeledDataArray = BitConverter.GetBytes(Convert.ToInt16(GetCanIntegerValue(hexString, canTxMessage)));
						if (byteOrder == "MSB")
						{
							Array.Reverse(nonModeledDataArray);
						}
						break;
					}
					case CanBusDataType.UShort:
					{
						nonModeledDataArray = BitConverter.GetBytes(Convert.ToUInt16(GetCanIntegerValue(hexString, canTxMessage)));
						if (byteOrder == "MSB")
						{
							Array.Reverse(nonModeledDataArray);
						}
						break;
					}
					case CanBusDataType.SByte:
					{
						// Single-byte types have no byte order to apply.
						sbyte value = Convert.ToSByte(GetCanIntegerValue(hexString, canTxMessage));
						nonModeledDataArray = new byte[1] { (byte)value };
						break;
					}
					case CanBusDataType.Byte:
					{
						byte value = Convert.ToByte(GetCanIntegerValue(hexString, canTxMessage));
						nonModeledDataArray = new byte[1] { value };
						break;
					}
					case CanBusDataType.ASCII:
					{
						// ASCII is reversed for LSB, whereas the numeric types are reversed for
						// MSB.
						nonModeledDataArray = Utilities.StringToByteArray(hexString);
						if (byteOrder == "LSB")
						{
							Array.Reverse(nonModeledDataArray);
						}
						break;
					}
				}
			}
			catch (Exception ex)
			{
				throw new ArgumentException("Invalid CAN transmit data: " + ex.Message, ex);
			}
		}
		else
		{
			// Generated data must fit between StartBit and the DLC. CloneChannel is exempt, and
			// its bytes are instead clipped by the copy below.
			nonModeledDataArray = canTxMessage.DataFromGenerator;
			if (functionType != "CloneChannel" && nonModeledDataArray.Length * 8 + startBit > dlc * 8)
			{
				throw new ArgumentException("Generated value does not fit the DLC and Start Bit. Increase DLC or reduce Start Bit.");
			}
		}
		BitArray source = new BitArray(nonModeledDataArray);
		BitArray payloadBits = new BitArray(dlc * 8);
		// Cuts the bits that would run past the payload. Example: 2 source bytes (16 bits) at
		// StartBit 56 with DLC 8 overflow by 16+56-64 = 8, so only 8 bits are copied.
		int copiedBits = source.Count;
		if (source.Count + startBit > payloadBits.Count)
		{
			copiedBits = source.Count - (source.Count + startBit - payloadBits.Count);
		}
		for (int k = 0; k < copiedBits; k++)
		{
			payloadBits.Set(k + startBit, source.Get(k));
		}
		byte[] rowBytes = new byte[dlc];
		payloadBits.CopyTo(rowBytes, 0);
		writeMask = new BitArray(dlc * 8);
		// The mask starts at the row's own StartBit, not the reset value, so binary rows mark the
		// bits they typed. Example: a non-binary 2-byte value at StartBit 8 with DLC 8 marks bits
		// 8 to 23.
		int maskStart = canTxMessage.StartBit;
		int maskLength = ((binaryLength >= 0) ? binaryLength : Math.Min(nonModeledDataArray.Length * 8, dlc * 8 - maskStart));
		for (int l = 0; l < maskLength; l++)
		{
			writeMask[maskStart + l] = true;
		}
		return rowBytes;
	}

	/// <summary>
	/// Logs the failure and then decides by type. An ArgumentException, either direct or as the
	/// inner exception, marks the data as invalid and only stops repeat transmission, so
	/// RequestCanRepeatRecovery can restart it later. Any other exception is treated as a link
	/// failure and closes all communications.
	/// </summary>
	private void ReportCanFailure(Exception ex)
	{
		mCommunicationsDockableWindow.AppendTextToLog(GenerateMessageHeader("SYSTEM", DateTime.Now) + "CAN: " + ex.Message + Environment.NewLine);
		if (ex is ArgumentException || ex.InnerException is ArgumentException)
		{
			canRepeatSuspendedForInvalidData = true;
			mCANTransmit_RepeatTimer.Stop();
		}
		else
		{
			CloseAllCommunications();
		}
	}

	/// <summary>
	/// Posts one check to the UI thread, with at most one pending, that rebuilds every
	/// repeat-enabled transmit message and restarts the repeat timer only if all of them build. It
	/// does nothing unless repeating was suspended for invalid data and the data timer runs with an
	/// open device. An ArgumentException from a still-invalid row is swallowed, so the suspension
	/// stays and a later call can try again. Other exceptions go to ReportCanFailure.
	/// </summary>
	private void RequestCanRepeatRecovery()
	{
		if (!canRepeatSuspendedForInvalidData || IsDisposed || !IsHandleCreated || Interlocked.Exchange(ref canRepeatRecoveryScheduled, 1) != 0)
		{
			return;
		}
		try
		{
			BeginInvoke((System.Windows.Forms.MethodInvoker)delegate
			{
				try
				{
					if (!canRepeatSuspendedForInvalidData || !mCAN_DATA_RepeatTimer.Enabled || mCommunicationsHandler1.CanDevice == null || !mCommunicationsHandler1.CanDevice.IsOpen)
					{
						return;
					}
					HashSet<string> hashSet = new HashSet<string>();
					foreach (CanTxMessage canTxMessage in mCanBus.CanTxMessages)
					{
						if (canTxMessage.RepeatEnabled)
						{
							if (!int.TryParse(canTxMessage.RepeatMS.Replace("ms", ""), out var result) || result <= 0)
							{
								throw new ArgumentException("Invalid CAN repeat interval.");
							}
							CanFrame canFrame = CanFrame.Parse(canTxMessage.ChannelNumber, canTxMessage.MessageId, new byte[0]);
							string item = canFrame.Channel + "_" + canFrame.Id + "_" + canFrame.Extended;
							// Only the first row for each message key is built, since
							// BuildCanMessage already merges every row of that message.
							if (hashSet.Add(item))
							{
								BuildCanMessage(canTxMessage);
							}
						}
					}
					canRepeatSuspendedForInvalidData = false;
					mCANTransmit_RepeatTimer.Start();
					mCommunicationsDockableWindow.AppendTextToLog(GenerateMessageHeader("SYSTEM", DateTime.Now) + "CAN repeat resumed after correcting transmit data." + Environment.NewLine);
				}
				catch (ArgumentException)
				{
				}
				catch (Exception ex)
				{
					ReportCanFailure(ex);
				}
				finally
				{
					Interlocked.Exchange(ref canRepeatRecoveryScheduled, 0);
				}
			});
		}
		catch (InvalidOperationException)
		{
			Interlocked.Exchange(ref canRepeatRecoveryScheduled, 0);
		}
	}

	/// <summary>
	/// Works out which CAN channels the configured device offers. A known device is answered at
	/// once, and an empty ID gets channels 1 and 2. Otherwise discovery runs on a worker thread.
	/// The request counter taken before the await lets the result be dropped if a newer call
	/// started, the device ID changed or the form was disposed. If discovery finds no matching
	/// device, the channels are left as they were.
	/// </summary>
	private async void RefreshCanCapabilities()
	{
		if (mSimulatorSettings.Communication_Type != CommunicationType.CAN)
		{
			return;
		}
		string identity = mSimulatorSettings.CAN_Device_ID;
		int request = ++canCapabilityRequest;
		CanDeviceDescriptor known = CanDeviceRegistry.GetKnown(identity);
		if (known != null)
		{
			ApplyCanCapabilities(known.Channels.Select((CanChannelDescriptor c) => c.Number).ToArray());
			return;
		}
		if (string.IsNullOrEmpty(identity))
		{
			ApplyCanCapabilities(new int[2] { 1, 2 });
			return;
		}
		CanDiscoveryResult canDiscoveryResult = await Task.Run(() => CanDeviceRegistry.Discover());
		if (IsDisposed || request != canCapabilityRequest || mSimulatorSettings.CAN_Device_ID != identity)
		{
			return;
		}
		// Hardware IDs match either as given or with an "intrepid:" prefix.
		CanDeviceDescriptor canDeviceDescriptor = canDiscoveryResult.Devices.FirstOrDefault((CanDeviceDescriptor d) => d.HardwareID == identity || d.HardwareID == "intrepid:" + identity);
		if (canDeviceDescriptor != null)
		{
			ApplyCanCapabilities(canDeviceDescriptor.Channels.Select((CanChannelDescriptor c) => c.Number).ToArray());
		}
	}

	/// <summary>
	/// Stores the channel list, then updates the property grid entries for channels 1 and 2 only. A
	/// channel not in the list is hidden, and its Enabled and Baud become read-only, as they also
	/// do while ports are open. Descriptor_File only has its visibility changed.
	/// TypeDescriptor.Refresh makes the grid pick up the changed attributes.
	/// </summary>
	private void ApplyCanCapabilities(int[] channels)
	{
		mCanBus.AvailableChannels = channels;
		if (!(mSimulatorSettingsPropertyGrid.SelectedObject is CommunicationSimulatorSettings communicationSimulatorSettings) || mSimulatorSettings.Communication_Type != CommunicationType.CAN)
		{
			return;
		}
		for (int i = 1; i <= 2; i++)
		{
			foreach (string item in new string[3] { "Enabled", "Baud", "Descriptor_File" })
			{
				CustomPropertyDescriptor property = communicationSimulatorSettings.m_dctd.GetProperty("CAN_Channel_" + i + "_" + item);
				property.SetIsBrowsable(channels.Contains(i));
				if (item != "Descriptor_File")
				{
					property.SetIsReadOnly(mCommunicationsHandler1.MPortsAlreadOpen || !channels.Contains(i));
				}
			}
		}
		TypeDescriptor.Refresh(communicationSimulatorSettings);
		if (mCanTransmitDockableWindow != null)
		{
			mCanTransmitDockableWindow.DataGridView.Columns["CHANNELNUMBER"].ToolTipText = "Available CAN channels: " + string.Join(", ", channels.Select((int c) => c.ToString()).ToArray());
		}
	}

	/// <summary>
	/// Applies variable values broadcast by other instances. The method first re-runs itself on the
	/// UI thread. It then sets busy, so the value changes made here do not make
	/// MGlobalVariables_ListChanged broadcast them back. Packets carrying this instance's own
	/// LocalId are ignored. Matching is by name, and every global with that name is updated.
	/// </summary>
	private void MCommunicationsHandlerVariablesynchroniser_MessageReceived(object sender, MessagePacket packet)
	{
		if (InvokeRequired)
		{
			Invoke(new System.Windows.Forms.MethodInvoker(delegate
			{
				MCommunicationsHandlerVariablesynchroniser_MessageReceived(sender, packet);
			}));
			return;
		}
		// A packet that arrives while busy is set, for example during an outgoing broadcast, is
		// dropped rather than queued.
		if (busy)
		{
			return;
		}
		busy = true;
		try
		{
			// JSON parse errors are not caught here, but the finally block still clears busy.
			VariableBrodcast variableBrodcast = (VariableBrodcast)JsonConvert.DeserializeObject(Utilities.ByteArrayToString((byte[])packet.Data.Clone()), typeof(VariableBrodcast));
			if (variableBrodcast != null && variableBrodcast.VaribleList != null && variableBrodcast.LocalId != mVariableBrodcast.LocalId)
			{
				foreach (AutoResponseStaticVariable varible in variableBrodcast.VaribleList)
				{
					if (varible == null)
					{
						continue;
					}
					foreach (AutoResponseStaticVariable mGlobalVariable in mGlobalVariables)
					{
						if (mGlobalVariable.Name == varible.Name && mGlobalVariable.Value != varible.Value)
						{
							mGlobalVariable.Value = varible.Value;
						}
					}
				}
			}
		}
		finally
		{
			busy = false;
		}
	}

	/// <summary>
	/// Sends the whole variable list when a global's Value changes, or when the whole item changed
	/// and the descriptor is null, while the synchroniser is open. The busy flag shared with the
	/// receive handler stops incoming updates from echoing back.
	/// </summary>
	private void MGlobalVariables_ListChanged(object sender, ListChangedEventArgs e)
	{
		if (busy)
		{
			return;
		}
		busy = true;
		try
		{
			if (mCommunicationsHandlerVariablesynchroniser.PortsAlreadyOpen && e.ListChangedType == ListChangedType.ItemChanged && (e.PropertyDescriptor == null || e.PropertyDescriptor.Name == "Value"))
			{
				string text = JsonConvert.SerializeObject(mVariableBrodcast);
				mCommunicationsHandlerVariablesynchroniser.SendData(Utilities.ByteArrayCombine(Utilities.StringToByteArray(text), 13));
			}
		}
		finally
		{
			busy = false;
		}
	}

	private void MainForm_Load(object sender, EventArgs e)
	{
		mMainFormTitle = mAppName;
		generateTileGridMenuItems();
		// Reading Handle creates the window handle if needed, and the timer callbacks check
		// IsHandleCreated before posting.
		mMainWindowHandle = Handle;
		// Command-line arguments come first. Only if no /s: file loaded does startup fall back to
		// the last opened file, a new file, or default settings when no saved state exists.
		if (!ReadCommandLineArgs())
		{
			ProgramState programState = LoadProgramState();
			if (programState != null)
			{
				if (!string.IsNullOrEmpty(programState.LastFileOpenPath))
				{
					LoadSimulatorFile(programState.LastFileOpenPath);
					HideOrExposePropertyGridSections();
				}
				else
				{
					toolStripButton_NewFile_Click(null, null);
				}
			}
			else
			{
				mSimulatorSettingsPropertyGrid.SelectedObject = mSimulatorSettings;
			}
		}
		toolStripStatusLabel_IpAddresses.Text = "Local IPs:   " + NetworkTools.GetLocalIpAddressesAsString("  -  ");
		toolStripStatusLabel_VersionNumber.Text = "v" + Assembly.GetExecutingAssembly().GetName().Version?.ToString() + " (..\\" + new DirectoryInfo(ExecutableDirectory).Name + ")";
		toolStripStatusLabel_VersionNumber.ToolTipText = "Open the folder containing this running executable";
		// The status labels refresh once a second. The other timers are only given intervals and
		// handlers here and are not started.
		mGeneralStatus.Interval = 1000;
		mGeneralStatus.Tick += GeneralStatus_Tick;
		mGeneralStatus.Start();
		mUpdateDataPropertyGridDelay.Interval = 100;
		mUpdateDataPropertyGridDelay.Tick += UpdateDataGridDelay_Tick;
		mRestartListeningDelay.Interval = 200.0;
		mRestartListeningDelay.Elapsed += mRestartListeningDelay_Elapsed;
		mBlinkBufferButton.Interval = 750.0;
		mBlinkBufferButton.Elapsed += mBlinkBufferButton_Elapsed;
		if (mCurrentFullPathForDesktop == "")
		{
			LoadDesktopLayout(); // a layout given with /d: is not loaded over
		}
	}

	/// <summary>
	/// Refreshes the IP list and the battery warning on each tick.
	/// </summary>
	private void GeneralStatus_Tick(object sender, EventArgs e)
	{
		toolStripStatusLabel_IpAddresses.Text = "Local IPs:   " + NetworkTools.GetLocalIpAddressesAsString("  -  ");
		if (OnBatteryPower())
		{
			toolStripStatusLabel_PowerStatus.Text = "Warning: On Battery Power";
			toolStripStatusLabel_PowerStatus.BackColor = Color.Yellow;
			toolStripStatusLabel_PowerStatus.ToolTipText = "Jitter may occure due to processor speed stepping.";
		}
		else
		{
			toolStripStatusLabel_PowerStatus.Text = "AC Power";
			toolStripStatusLabel_PowerStatus.BackColor = SystemColors.Control;
			toolStripStatusLabel_PowerStatus.ToolTipText = "";
		}
	}

	/// <summary>
	/// Sends the heartbeat, with its tokens replaced, through the second handler, but only for the
	/// UDP ASCII, TCP ASCII client and UDP ASCII multicast types. A positive timeout also sets
	/// QueueSendsUntilReponse on that handler.
	/// </summary>
	private void MHeartbeatMessageTimer_Elapsed(object sender, ElapsedEventArgs e)
	{
		if (mSimulatorSettings.Communication_Type == CommunicationType.UDP_ASCII || mSimulatorSettings.Communication_Type == CommunicationType.TCP_ASCII_Client || mSimulatorSettings.Communication_Type == CommunicationType.UDP_ASCII_Multicast)
		{
			mCommunicationsHandler2.SendData(Utilities.StringToByteArray(mMessageHandler.ReplaceAllTokensInString(mSimulatorSettings.Heartbeat_Message, mSimulatorSettings.Bracket_DataType)));
			if (mSimulatorSettings.Heartbeat_Message_Timeout > 0)
			{
				mCommunicationsHandler2.QueueSendsUntilReponse = true;
			}
		}
	}

	/// <summary>
	/// Scans the arguments after the executable name. /p:x,y,w,h sets position and size, so
	/// /p:10,20,800,600 places the form at (10,20) sized 800 by 600. /s: loads a simulator file,
	/// /d: loads a desktop layout, and /a:true connects. Returns whether the last /s: load
	/// succeeded. An empty number in /p: makes int.Parse throw.
	/// </summary>
	private bool ReadCommandLineArgs()
	{
		bool result = false;
		bool connectAtStart = false;
		if (Environment.GetCommandLineArgs().Length > 1)
		{
			int argIndex = 0;
			string[] commandLineArgs = Environment.GetCommandLineArgs();
			foreach (string input in commandLineArgs)
			{
				if (argIndex == 0)
				{
					argIndex++;
					continue;
				}
				Match match = Regex.Match(input, "/p:(\\d*),(\\d*),(\\d*),(\\d*)");
				if (match.Success)
				{
					string x = match.Groups[1].Value;
					string y = match.Groups[2].Value;
					string width = match.Groups[3].Value;
					string height = match.Groups[4].Value;
					Location = new Point(int.Parse(x), int.Parse(y));
					Size = new Size(int.Parse(width), int.Parse(height));
				}
				else if ((match = Regex.Match(input, "/s:\"?(.*)\"?")).Success)
				{
					string path = match.Groups[1].Value;
					result = LoadSimulatorFile(path);
				}
				else if ((match = Regex.Match(input, "/d:\"?(.*)\"?")).Success)
				{
					string desktopPath = match.Groups[1].Value;
					LoadDesktopFile(desktopPath);
				}
				else if ((match = Regex.Match(input, "/a:(true|TRUE|True)")).Success)
				{
					connectAtStart = true;
				}
			}
		}
		// Connecting after the loop lets a file given later in the arguments still load before
		// communications open.
		if (connectAtStart)
		{
			SetupAndOpenCommunications(true);
		}
		return result;
	}

	/// <summary>
	/// Deletes temp subfolders whose numeric names match no running process with
	/// CommunicationSimulator in its name. Folders with non-numeric names, or ones that cannot be
	/// deleted, are skipped silently.
	/// </summary>
	private void CleanUpTempFiles()
	{
		List<int> runningProcessIds = (from p in Process.GetProcesses()
			where NameOfRunningProcess(p).Contains("CommunicationSimulator")
			select p.Id).ToList();
		if (!Directory.Exists(mAppTempFolderPath))
		{
			return;
		}
		string[] directories = Directory.GetDirectories(mAppTempFolderPath);
		foreach (string path in directories)
		{
			try
			{
				string s = Path.GetFileName(path);
				if (!runningProcessIds.Contains(int.Parse(s)))
				{
					Directory.Delete(path, recursive: true);
				}
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Returns the process name, or an empty name when reading it fails, so the caller's name
	/// filter skips that process.
	/// </summary>
	private static string NameOfRunningProcess(Process p)
	{
		try
		{
			return p.ProcessName;
		}
		catch (InvalidOperationException)
		{
			return string.Empty; // Mono reads the name when asked: a process that exited during the scan has none
		}
	}

	/// <summary>
	/// Scripting events arrive off the UI thread. Each of these handlers uses a blocking Invoke, so
	/// the change is done before the event returns.
	/// </summary>
	private void Utilities_SetSendBoxTextEvent(string text)
	{
		Invoke(new System.Windows.Forms.MethodInvoker(delegate
		{
			mCommunicationsDockableWindow.SendText.Text = text;
		}));
	}

	private void Utilities_RepeatCurrentSendBoxValueEvent(bool repeating)
	{
		// Starts repeating only when asked to repeat while not already repeating. Every other call
		// stops it, including a repeat request made while already repeating.
		if (repeating && !mCurrentlyRepeating)
		{
			Invoke(new System.Windows.Forms.MethodInvoker(delegate
			{
				StartRepeat();
			}));
		}
		else
		{
			Invoke(new System.Windows.Forms.MethodInvoker(delegate
			{
				StopRepeat();
			}));
		}
	}

	private void Utilities_SimulatorDisconnectEvent(object sender)
	{
		Invoke(new System.Windows.Forms.MethodInvoker(delegate
		{
			CloseAllCommunications();
		}));
	}

	private void Utilities_SimulatorConnectEvent(object sender)
	{
		Invoke(new System.Windows.Forms.MethodInvoker(delegate
		{
			SetupAndOpenCommunications(true);
		}));
	}

	/// <summary>
	/// Subscribes the new window so its button presses reach dctw_ButtonPressed.
	/// </summary>
	private void ConstructDeviceCommandsToolWindow()
	{
		mDeviceCommandsToolDockableWindow = new DeviceCommandsToolDockableWindow();
		mDeviceCommandsToolDockableWindow.ButtonPressed += dctw_ButtonPressed;
	}

	private void ConstructLocalVarWindow()
	{
		mLocalVariableToolDockableWindow = new LocalVariableToolDockableWindow();
	}
}
