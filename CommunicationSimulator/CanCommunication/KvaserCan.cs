/*
 * Binds the Kvaser CANlib functions in canlib32.dll through P/Invoke, along with the constants
 * passed to them. Check turns a negative status into an exception that carries the library's error
 * text, and Data uses Check to read a block of channel information.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CanCommunication
{
	internal static class KvaserNative
	{
		private const string Dll = "canlib32.dll";
		// Constant values of canlib.h.
		internal const int canBITRATE_1M = -1, canBITRATE_500K = -2, canBITRATE_250K = -3, canBITRATE_125K = -4, canBITRATE_100K = -5,
			canBITRATE_62K = -6, canBITRATE_50K = -7, canBITRATE_83K = -8, canBITRATE_10K = -9;
		internal const int canCHANNELDATA_CAPABILITIES = 1, canCHANNELDATA_CARD_SERIAL_NO = 7, canCHANNELDATA_CARD_UPC_NO = 11, canCHANNELDATA_DEVDESCR_ASCII = 26;
		internal const uint canCHANNEL_CAP_VIRTUAL = 0x10000, canIOCTL_SET_TIMER_SCALE = 6, canIOCTL_SET_TXACK = 7, canDRIVER_NORMAL = 4, canSTAT_BUS_OFF = 2;
		/// <summary>
		/// Negative like every error status, so passing it to Check would throw.
		/// </summary>
		internal const int canERR_NOMSG = -2;
		internal const uint canMSG_RTR = 1, canMSG_STD = 2, canMSG_EXT = 4;
		[DllImport(Dll)] internal static extern void canInitializeLibrary();
		[DllImport(Dll)] internal static extern int canEnumHardwareEx(out int count);
		[DllImport(Dll)] internal static extern int canGetNumberOfChannels(out int count);
		[DllImport(Dll)] internal static extern int canGetChannelData(int channel, int item, [Out] byte[] data, nuint size);
		[DllImport(Dll)] internal static extern int canOpenChannel(int channel, int flags);
		[DllImport(Dll)] internal static extern int canClose(int handle);
		[DllImport(Dll)] internal static extern int canBusOn(int handle);
		[DllImport(Dll)] internal static extern int canBusOff(int handle);
		[DllImport(Dll)] internal static extern int canSetBusParams(int handle, int freq, uint tseg1, uint tseg2, uint sjw, uint samples, uint sync);
		[DllImport(Dll)] internal static extern int canSetBusOutputControl(int handle, uint type);
		[DllImport(Dll)] internal static extern int canIoCtl(int handle, uint code, ref uint value, uint size);
		[DllImport(Dll)] internal static extern int canRead(int handle, out int id, [Out] byte[] data, out uint dlc, out uint flags, out uint time);
		/// <summary>
		/// The managed name canReadTimer is bound to the library entry point kvReadTimer.
		/// </summary>
		[DllImport(Dll, EntryPoint = "kvReadTimer")] internal static extern int canReadTimer(int handle, out uint time);
		[DllImport(Dll)] internal static extern int canReadStatus(int handle, out uint flags);
		[DllImport(Dll)] internal static extern int canWrite(int handle, int id, byte[] data, uint dlc, uint flags);
		[DllImport(Dll, CharSet = CharSet.Ansi)] internal static extern int canGetErrorText(int error, StringBuilder text, uint size);
		internal static void Check(int status, string operation)
		{
			// Zero and positive statuses count as success, and only negative values raise an
			// error.
			if (status >= 0) return;
			// The text buffer gets a capacity of 256 and the same size is passed, and the status
			// of the error-text call itself is not checked.
			var text = new StringBuilder(256); canGetErrorText(status, text, 256);
			// The message takes the form "Kvaser channel information: <text> (<status>)." when
			// called from Data.
			throw new InvalidOperationException("Kvaser " + operation + ": " + text + " (" + status.ToString() + ").");
		}
		/// <summary>
		/// Allocates exactly length bytes and passes that length as the buffer size, so the caller
		/// must know the item's size. A failure is reported as a channel information error.
		/// </summary>
		internal static byte[] Data(int channel, int item, int length) { var b = new byte[length]; Check(canGetChannelData(channel, item, b, (UIntPtr)length), "channel information"); return b; }
	}
}
