/*
 * Gives user scripts one static class for sending messages, controlling windows, handling
 * simulator variables, converting bytes, making random values and computing checksums. Each method
 * passes its arguments unchanged to the Utilities method of the same name; SendMesssage is the
 * only one that goes through another member, SendMessage. Behaviour therefore lives in Utilities,
 * and this class only fixes the names and signatures scripts call. Renaming or removing a member
 * breaks scripts that use it, which is why the misspelled SendMesssage is kept.
 */
using System.Numerics;
using System.Reflection.Emit;
using System.CodeDom.Compiler;
using Common_DataTypes;
using Common;
using System.Drawing.Design;

namespace MessageHandlerSystem;

public static class Helpers
{

    /// <summary>
    /// SimulatorSettings is the only state the class holds. It is public and assigned from outside,
    /// and no method here reads it.
    /// </summary>
    public static CommunicationSimulatorSettings? SimulatorSettings;

    public static void SendMessage(byte[] message, bool includeTerminators)
    {
        Utilities.SendMessage(message, includeTerminators);
    }

    /// <summary>
    /// Like SendMessage, but the caller picks the target with a device number.
    /// </summary>
    public static void SendMessageToDevice(int device, byte[] message, bool includeTerminators)
    {
        Utilities.SendMessageToDevice(device, message, includeTerminators);
    }

    /// <summary>Sends a CAN message (scripting).</summary>
    public static void SendCanMessage(int channel, uint id, byte[] data, bool extended = false)
    {
        // extended defaults to false, so scripts can leave it out.
        Utilities.SendCanMessage(channel, id, data, extended);
    }

    [Obsolete("Use SendMessage instead. SendMesssage is retained for existing scripts.")]
    public static void SendMesssage(byte[] message, bool includeTerminators)
    {
        // Goes through SendMessage so both names share one send path.
        SendMessage(message, includeTerminators);
    }

    public static void WriteToOutputWindow(string message)
    {
        Utilities.WriteToOutputWindow(message);
    }

    public static void StartMessageWindowRecording()
    {
        Utilities.StartMessageWindowRecording();
    }

    public static void StopMessageWindowRecording()
    {
        Utilities.StopMessageWindowRecording();
    }

    public static void ClearMessageWindow()
    {
        Utilities.ClearMessageWindow();
    }

    public static void OpenWindow(SimulatorWindow window)
    {
        Utilities.OpenWindow(window);
    }

    public static void CloseWindow(SimulatorWindow window)
    {
        Utilities.CloseWindow(window);
    }

    /// <summary>
    /// params lets a script list the windows to keep visible directly, without building an array.
    /// </summary>
    public static void HideAllWindowsExcept(params SimulatorWindow[] windows)
    {
        Utilities.HideAllWindowsExcept(windows);
    }

    public static void SetDeviceARegExPatternForMessageDetection(string RegExPatternForMessageDetection)
    {
        // Device A and device B each have their own detection pattern setter, and each takes a
        // regular expression as a string.
        Utilities.SetDeviceARegExPatternForMessageDetection(RegExPatternForMessageDetection);
    }

    public static void SetDeviceBRegExPatternForMessageDetection(string RegExPatternForMessageDetection)
    {
        Utilities.SetDeviceBRegExPatternForMessageDetection(RegExPatternForMessageDetection);
    }


    public static void SetSimulatorVariableValue(string Name, string Value)
    {
        // Simulator variables are set and read by name through Utilities;
        // GetSimulatorVariablesNames lists the names.
        Utilities.SetSimulatorVariableValue(Name, Value);
    }

    public static string GetSimulatorVariableValue(string Name)
    {
        return Utilities.GetSimulatorVariableValue(Name);
    }

    public static string ByteArrayToString(byte[] Bytes)
    {
        return Utilities.ByteArrayToString(Bytes);
    }

    public static string ByteArrayToStringEscapedWhitespace(byte[] Bytes, BracketDataType bdt)
    {
        return Utilities.ByteArrayToStringEscapedWhitespace(Bytes, bdt);
    }

    public static bool ByteArrayCompare(byte[] a1, byte[] a2)
    {
        return Utilities.ByteArrayCompare(a1, a2);
    }

    public static string ByteToString(byte Byte)
    {
        return Utilities.ByteToString(Byte);
    }

    public static byte[] StringToByteArray(string str)
    {
        return Utilities.StringToByteArray(str);
    }

    public static List<string> GetSimulatorVariablesNames()
    {
        return Utilities.GetSimulatorVariablesNames();
    }

    public static byte[] HexStringToByteArray(string hex)
    {
        return Utilities.HexStringToByteArray(hex);
    }

    public static string ByteArrayToHexString(byte[] Bytes)
    {
        return Utilities.ByteArrayToHexString(Bytes);
    }
    public static string ByteToBinaryString(byte b)
    {
        return Utilities.ByteToBinaryString(b);
    }

    //https://stackoverflow.com/questions/4854207/get-a-specific-bit-from-byte
    public static bool BitIsSet<T>(this T t, int pos) where T : struct, IConvertible
    {
        return Utilities.BitIsSet(t, pos);
    }

    public static byte[] ByteArrayPadEnd(byte[] byteArray, byte byteToPadWith, int totalLength, bool padBeginningInstead)
    {
        // padBeginningInstead picks which end receives the padding bytes, up to totalLength.
        return Utilities.ByteArrayPadEnd(byteArray, byteToPadWith, totalLength, padBeginningInstead);
    }

    public static string ByteArrayToBinaryString(byte[] Bytes)
    {
        return Utilities.ByteArrayToBinaryString(Bytes);
    }

    public static string ReplaceWhitespaceWithBracketsInString(string message, BracketDataType bdt)
    {
        return Utilities.ReplaceWhitespaceWithBracketsInString(message, bdt);
    }

    public static string ReplaceBracketsInString(string Message, BracketDataType bdt)
    {
        return Utilities.ReplaceBracketsInString(Message, bdt);
    }

    public static string RandomFloatAsString(double min, double max, int decimals)
    {
        return Utilities.RandomFloatAsString(min, max, decimals);
    }

    public static double RandomFloat(double min, double max)
    {
        return Utilities.RandomFloat(min, max);
    }

    public static string RandomIntegerAsString(int min, int max)
    {
        return Utilities.RandomIntegerAsString(min, max);
    }

    public static double RandomInteger(int min, int max)
    {
        return Utilities.RandomInteger(min, max);
    }

    public static string ReplaceSpecialCommandsInString(string Message)
    {
        return Utilities.ReplaceSpecialCommandsInString(Message);
    }

    public static byte[] BracketsToBytes(string ByteInBrackets, BracketDataType dt)
    {
        return Utilities.BracketsToBytes(ByteInBrackets, dt);
    }

    public static string ReplaceVariablesNameWithValues(string text)
    {
        return Utilities.ReplaceVariablesNameWithValues(text);
    }

    /// <summary>
    /// These overloads let scripts join single bytes and arrays in any mix without wrapping a byte
    /// in an array first.
    /// </summary>
    public static byte[] ByteArrayCombine(byte[] a, byte[] b)
    {
        return Utilities.ByteArrayCombine(a, b);
    }

    public static byte[] ByteArrayCombine(byte a, byte[] b)
    {
        return Utilities.ByteArrayCombine(a, b);
    }

    public static byte[] ByteArrayCombine(byte[] a, byte b)
    {
        return Utilities.ByteArrayCombine(a, b);
    }

    public static byte[] ByteArrayCombine(byte a, byte b)
    {
        return Utilities.ByteArrayCombine(a, b);
    }

    /// <summary>
    /// The three-array form joins a, b and c in one call.
    /// </summary>
    public static byte[] ByteArrayCombine(byte[] a, byte[] b, byte[] c)
    {
        return Utilities.ByteArrayCombine(a, b, c);
    }

    public static string ByteArrayToIPV4String(byte[] Bytes)
    {
        return Utilities.ByteArrayToIPV4String(Bytes);
    }

    /// <summary>
    /// Start and Length select the slice of Bytes to copy out.
    /// </summary>
    public static byte[] ByteArraySubset(byte[] Bytes, int Start, int Length)
    {
        return Utilities.ByteArraySubset(Bytes, Start, Length);
    }

    public static byte[] ByteArrayReplaceByte(byte[] Bytes, byte searchByte, byte replacementByte)
    {
        return Utilities.ByteArrayReplaceByte(Bytes, searchByte, replacementByte);
    }

    public static int ByteArrayToInt(byte[] Bytes, int Start, int Length, bool MSB)
    {
        // MSB passes the byte-order choice to Utilities for reading Length bytes from Start.
        return Utilities.ByteArrayToInt(Bytes, Start, Length, MSB);
    }

    public static float ByteArrayToFloat(byte[] Bytes, int Start, int Length, bool MSB)
    {
        return Utilities.ByteArrayToFloat(Bytes, Start, Length, MSB);
    }

    /// <summary>
    /// Connecting and disconnecting are the same actions the simulator performs, now callable from
    /// a script.
    /// </summary>
    public static void SimulatorConnect()
    {
        Utilities.SimulatorConnect();
    }

    public static void SimulatorDisconnect()
    {
        Utilities.SimulatorDisconnect();
    }

    /// <summary>
    /// repeating turns repeated sending of the current send box value on or off.
    /// </summary>
    public static void RepeatCurrentSendBoxValue(bool repeating)
    {
        Utilities.RepeatCurrentSendBoxValue(repeating);
    }

    public static void SetSendBoxText(string text)
    {
        Utilities.SetSendBoxText(text);
    }

    /// <summary>
    /// Checksum helpers are nested so scripts call them as Helpers.CRCs.CRC16Modbus(...) and so on.
    /// CRC16Modbus returns a byte array, LRC a single byte, and LRCModbusAscii a string.
    /// </summary>
    public static class CRCs
    {
        public static byte[] CRC16Modbus(byte[] message)
        {
            return Utilities.CRC16Modbus(message);
        }

        public static byte LRC(byte[] message)
        {
            return Utilities.LRC(message);
        }

        public static string LRCModbusAscii(byte[] message)
        {
            return Utilities.LRCModbusAscii(message);
        }
    }
}
