using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Common
{
    /// <summary>
    /// Byte, string and bracket-code conversions, simulator variables and the script-to-host events.
    /// </summary>
    public static class Utilities
    {
        #region Bytes
        private static readonly Encoding mEncoder = Encoding.GetEncoding("iso-8859-1");

        public static byte[] ByteArraySubset(byte[] bytes, int start, int length)
        {
            byte[] result = new byte[length];
            Array.Copy(bytes, start, result, 0, length);
            return result;
        }

        public static bool ByteArrayCompare(byte[] a1, byte[] a2) => a1 == a2 || (a1 != null && a2 != null && a1.SequenceEqual(a2));
        public static string ByteArrayToString(byte[] bytes) => bytes == null ? "" : mEncoder.GetString(bytes);
        public static string ByteToString(byte b) => mEncoder.GetString(new[] { b });
        public static byte[] StringToByteArray(string text) => mEncoder.GetBytes(text ?? "");
        public static string ByteArrayToHexString(byte[] bytes) => string.Join(" ", bytes.Select(b => b.ToString("X2")));
        public static string ByteArrayToDecString(byte[] bytes, string separator) => string.Join(separator, bytes.Select(b => b.ToString(CultureInfo.InvariantCulture)));
        public static string ByteToBinaryString(byte b) => Convert.ToString(b, 2).PadLeft(8, '0');
        public static string ByteArrayToBinaryString(byte[] bytes) => string.Join(" ", bytes.Select(ByteToBinaryString));
        public static string ByteArrayToIPV4String(byte[] bytes) => string.Join(".", bytes.Take(4).Select(b => b.ToString(CultureInfo.InvariantCulture)));
        public static string ByteArrayToStringEscapedWhitespace(byte[] bytes, BracketDataType bdt) => ReplaceWhitespaceWithBracketsInString(ByteArrayToString(bytes), bdt);

        public static byte[] ByteArrayCombine(byte[] a, byte[] b) => (a ?? new byte[0]).Concat(b ?? new byte[0]).ToArray();
        public static byte[] ByteArrayCombine(byte a, byte[] b) => ByteArrayCombine(new[] { a }, b);
        public static byte[] ByteArrayCombine(byte[] a, byte b) => ByteArrayCombine(a, new[] { b });
        public static byte[] ByteArrayCombine(byte a, byte b) => new[] { a, b };
        public static byte[] ByteArrayCombine(byte[] a, byte[] b, byte[] c) => ByteArrayCombine(ByteArrayCombine(a, b), c);

        public static byte[] ByteArrayPadEnd(byte[] bytes, byte padByte, int totalLength, bool padBeginningInstead)
        {
            if (bytes.Length >= totalLength) return bytes;
            byte[] pad = Enumerable.Repeat(padByte, totalLength - bytes.Length).ToArray();
            return padBeginningInstead ? ByteArrayCombine(pad, bytes) : ByteArrayCombine(bytes, pad);
        }

        public static byte[] ByteArrayReplaceByte(byte[] bytes, byte search, byte replacement) => bytes.Select(b => b == search ? replacement : b).ToArray();

        public static int ByteArrayToInt(byte[] bytes, int start, int length, bool msb)
        {
            int value = 0;
            for (int i = 0; i < length; i++) value |= bytes[start + i] << (8 * (msb ? length - 1 - i : i));
            return value;
        }

        public static float ByteArrayToFloat(byte[] bytes, int start, int length, bool msb)
        {
            byte[] part = ByteArraySubset(bytes, start, length);
            if (msb == BitConverter.IsLittleEndian) Array.Reverse(part);
            return length == 8 ? (float)BitConverter.ToDouble(part, 0) : BitConverter.ToSingle(part, 0);
        }

        /// <summary>Copies <paramref name="length"/> bits from <paramref name="startBit"/> (LSB first, Intel order) into a new array.</summary>
        public static byte[] ByteArrayBitSubset(byte[] bytes, int startBit, int length)
        {
            byte[] result = new byte[(length + 7) / 8];
            for (int i = 0; i < length; i++)
                if (ByteArrayIsBitSet(bytes, startBit + i)) result[i / 8] |= (byte)(1 << (i % 8));
            return result;
        }

        public static bool ByteArrayIsBitSet(byte[] bytes, int bit) => (bytes[bit / 8] & (1 << (bit % 8))) != 0;
        public static bool BitIsSet<T>(T value, int pos) where T : struct, IConvertible => ((value.ToUInt64(CultureInfo.InvariantCulture) >> pos) & 1) != 0;
        #endregion

        #region Text, hex and bracket codes
        private static readonly string[] mControlNames = { "NUL", "SOH", "STX", "ETX", "EOT", "ENQ", "ACK", "BEL", "BS", "TAB", "LF", "VT", "FF", "CR", "SO", "SI",
            "DLE", "DC1", "DC2", "DC3", "DC4", "NAK", "SYN", "ETB", "CAN", "EM", "SUB", "ESC", "FS", "GS", "RS", "US", "SP" };

        public static bool HexStringCheckIfValid(string hex)
        {
            string digits = Regex.Replace(hex ?? "", @"[\s\-]", "");
            return digits.Length % 2 == 0 && Regex.IsMatch(digits, "^[0-9A-Fa-f]*$");
        }

        /// <summary>Parses hex pairs; spaces and dashes between bytes are ignored.</summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            if (!HexStringCheckIfValid(hex)) throw new FormatException("Not a valid hex string: " + hex);
            return Convert.FromHexString(Regex.Replace(hex, @"[\s\-]", ""));
        }

        /// <summary>Parses decimal byte values separated by spaces, commas or dashes.</summary>
        public static byte[] DecStringToByteArray(string text) =>
            (text ?? "").Split(new[] { ' ', ',', '-', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(s => byte.Parse(s, CultureInfo.InvariantCulture)).ToArray();

        private static bool IsHex(BracketDataType bdt) => bdt == BracketDataType.Hex || bdt == BracketDataType.HexSkipSpaces;

        /// <summary>Reads the byte a bracket code stands for in the given mode, or null if it is not one.</summary>
        private static int? BracketValue(string code, BracketDataType bdt)
        {
            if (bdt == BracketDataType.Alphabetical)
            {
                int index = Array.IndexOf(mControlNames, code.ToUpperInvariant());
                return index >= 0 ? index : code.ToUpperInvariant() == "DEL" ? 127 : (int?)null;
            }
            bool ok = IsHex(bdt)
                ? int.TryParse(code, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int value)
                : int.TryParse(code, NumberStyles.None, CultureInfo.InvariantCulture, out value);
            return ok && value <= 255 ? value : (int?)null;
        }

        private static string BracketCode(int value, BracketDataType bdt)
        {
            if (bdt == BracketDataType.Alphabetical && (value <= 32 || value == 127)) return "<" + (value == 127 ? "DEL" : mControlNames[value]) + ">";
            return "<" + value.ToString(IsHex(bdt) ? "X2" : "D2", CultureInfo.InvariantCulture) + ">";
        }

        /// <summary>Replaces bracket codes such as &lt;13&gt; (decimal) or &lt;0D&gt; (hex) with the characters they stand for.</summary>
        public static string ReplaceBracketsInString(string message, BracketDataType bdt) =>
            message == null ? null : Regex.Replace(message, "<([0-9A-Za-z]{1,3})>", m => BracketValue(m.Groups[1].Value, bdt) is int v ? ((char)v).ToString() : m.Value);

        public static byte[] BracketsToBytes(this string message, BracketDataType bdt) => StringToByteArray(ReplaceBracketsInString(message, bdt));

        /// <summary>Shows control characters (and spaces unless a SkipSpaces mode) as bracket codes.</summary>
        public static string ReplaceWhitespaceWithBracketsInString(string message, BracketDataType bdt)
        {
            var sb = new StringBuilder();
            foreach (char c in message ?? "")
            {
                bool skipSpace = c == ' ' && (bdt == BracketDataType.DecimalSkipSpaces || bdt == BracketDataType.HexSkipSpaces);
                if ((c <= ' ' || c == 127) && !skipSpace) sb.Append(BracketCode(c, bdt)); else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Rewrites every bracket code from one code base to another; text and unknown codes stay as they are.</summary>
        public static string ConvertBracketCodeBase(string message, BracketDataType from, BracketDataType to) =>
            message == null ? null : Regex.Replace(message, "<([0-9A-Za-z]{1,3})>", m => BracketValue(m.Groups[1].Value, from) is int v ? BracketCode(v, to) : m.Value);
        #endregion

        #region Random values and special commands
        private static readonly Random mRandom = new Random();

        public static double RandomFloat(double min, double max) { lock (mRandom) return min + mRandom.NextDouble() * (max - min); }
        public static string RandomFloatAsString(double min, double max, int decimals) => RandomFloat(min, max).ToString("F" + decimals);
        public static double RandomInteger(int min, int max) { lock (mRandom) return mRandom.Next(min, max); }
        public static string RandomIntegerAsString(int min, int max) => RandomInteger(min, max).ToString(CultureInfo.InvariantCulture);

        private static double D(Group g) => double.Parse(g.Value, CultureInfo.InvariantCulture);
        private static int I(Group g) => int.Parse(g.Value, CultureInfo.InvariantCulture);

        private static string ReplaceMatches(string message, MatchCollection matches, Func<GroupCollection, string> value)
        {
            foreach (Match m in matches.Cast<Match>().Reverse()) message = message.Remove(m.Index, m.Length).Insert(m.Index, value(m.Groups));
            return message;
        }

        /// <summary>Expands the random tokens; only the first token family found is expanded per call.</summary>
        public static string ReplaceSpecialCommandsInString(string message)
        {
            if (string.IsNullOrEmpty(message)) return message;
            MatchCollection m;
            if ((m = Regex.Matches(message, @"%RandomFloat\((\d+(?:\.\d+)?),(\d+(?:\.\d+)?),(\d+)\)%")).Count > 0)
                return ReplaceMatches(message, m, g => RandomFloatAsString(D(g[1]), D(g[2]), I(g[3])));
            if ((m = Regex.Matches(message, @"%RandomInteger\((\d+),(\d+)\)%")).Count > 0)
                return ReplaceMatches(message, m, g => RandomIntegerAsString(I(g[1]), I(g[2])));
            if ((m = Regex.Matches(message, @"%RandomFloatBand\((-?\d+(?:\.\d+)?),(\d+(?:\.\d+)?),(\d+(?:\.\d+)?),(\d+)\)%")).Count > 0)
                return ReplaceMatches(message, m, g => RandomFloatAsString(D(g[1]) - D(g[2]), D(g[1]) + D(g[3]), I(g[4])));
            if ((m = Regex.Matches(message, @"%RandomFloatBandPercent\((-?\d+(?:\.\d+)?),(\d+(?:\.\d+)?),(\d+(?:\.\d+)?),(\d+)\)%")).Count > 0)
                return ReplaceMatches(message, m, g => RandomFloatAsString(D(g[1]) - Math.Abs(D(g[1])) * D(g[2]) / 100, D(g[1]) + Math.Abs(D(g[1])) * D(g[3]) / 100, I(g[4])));
            if ((m = Regex.Matches(message, @"%RandomIntegerBand\((-?\d+),(\d+),(\d+)\)%")).Count > 0)
                return ReplaceMatches(message, m, g => RandomIntegerAsString(I(g[1]) - I(g[2]), I(g[1]) + I(g[3])));
            if ((m = Regex.Matches(message, @"%RandomIntegerBandPercent\((-?\d+),(\d+(?:\.\d+)?),(\d+(?:\.\d+)?)\)%")).Count > 0)
                return ReplaceMatches(message, m, g => RandomIntegerAsString((int)Math.Round(I(g[1]) - Math.Abs(I(g[1])) * D(g[2]) / 100), (int)Math.Round(I(g[1]) + Math.Abs(I(g[1])) * D(g[3]) / 100)));
            return message;
        }
        #endregion

        #region Simulator variables
        /// <summary>The simulator's live variable list; the main window assigns it.</summary>
        public static SyncList<AutoResponseStaticVariable> SimulatorVariablesReference { get; set; } = new SyncList<AutoResponseStaticVariable>();

        private static AutoResponseStaticVariable FindVariable(string name) => SimulatorVariablesReference?.FirstOrDefault(v => v.Name == name);

        public static string GetSimulatorVariableValue(string name) => FindVariable(name)?.Value ?? "";
        public static List<string> GetSimulatorVariablesNames() => SimulatorVariablesReference.Select(v => v.Name).ToList();

        public static void SetSimulatorVariableValue(string name, string value)
        {
            var variable = FindVariable(name);
            if (variable != null) variable.Value = value;
            else SimulatorVariablesReference.Add(new AutoResponseStaticVariable { Name = name, Value = value });
        }

        /// <summary>Replaces %Name% with the variable's value, repeating for values that hold references; unknown names become empty.</summary>
        public static string ReplaceVariablesNameWithValues(string text)
        {
            for (int pass = 0; pass < 16 && !string.IsNullOrEmpty(text) && Regex.IsMatch(text, "%[A-Za-z0-9_]+%"); pass++)
                text = Regex.Replace(text, "%([A-Za-z0-9_]+)%", m => GetSimulatorVariableValue(m.Groups[1].Value));
            return text;
        }
        #endregion

        #region Script to host
        public delegate void SendMesssageEventHandler(byte[] message, bool includeTerminators);
        public delegate void WriteToOutputWindowEventHandler(string message);

        public static event SendMesssageEventHandler SendMessageEvent;
        public static event Action<int, byte[], bool> SendMessageToDeviceEvent;
        public static event Action<int, uint, byte[], bool> SendCanMessageEvent;
        public static event WriteToOutputWindowEventHandler WriteToOutputWindowEvent;
        public static event Action<object> SimulatorConnectEvent;
        public static event Action<object> SimulatorDisconnectEvent;
        public static event Action<bool> RepeatCurrentSendBoxValueEvent;
        public static event Action<string> SetSendBoxTextEvent;
        public static event Action<SimulatorWindow, bool> SimulatorWindowVisibilityRequested;
        public static event Action<SimulatorWindow[]> SimulatorWindowLayoutRequested;
        public static event Action MessageWindowClearRequested;
        public static event Action<bool> MessageWindowRecordingRequested;

        public static string DeviceARegExPatternForMessageDetection { get; private set; }
        public static string DeviceBRegExPatternForMessageDetection { get; private set; }

        [ThreadStatic] private static int mScriptSendDepth;

        private sealed class ScriptSendScope : IDisposable
        {
            private bool mDisposed;
            public void Dispose() { if (!mDisposed) { mDisposed = true; mScriptSendDepth--; } }
        }

        /// <summary>Marks a script callback or send in progress on this thread; sends made inside it are rejected.</summary>
        public static IDisposable EnterScriptSendCallback() { mScriptSendDepth++; return new ScriptSendScope(); }

        private static bool SendRejected(string name)
        {
            if (mScriptSendDepth == 0) return false;
            WriteToOutputWindow(name + " rejected: scripts cannot send from a converter or from inside another send. Return the converted bytes or text instead.");
            return true;
        }

        public static void SendMessage(byte[] message, bool includeTerminators) { if (!SendRejected("SendMessage")) using (EnterScriptSendCallback()) SendMessageEvent?.Invoke(message, includeTerminators); }
        public static void SendMessageToDevice(int device, byte[] message, bool includeTerminators) { if (!SendRejected("SendMessageToDevice")) using (EnterScriptSendCallback()) SendMessageToDeviceEvent?.Invoke(device, message, includeTerminators); }
        public static void SendCanMessage(int channel, uint id, byte[] data, bool extended) { if (!SendRejected("SendCanMessage")) using (EnterScriptSendCallback()) SendCanMessageEvent?.Invoke(channel, id, data, extended); }
        public static void RepeatCurrentSendBoxValue(bool repeating) { if (!SendRejected("RepeatCurrentSendBoxValue")) using (EnterScriptSendCallback()) RepeatCurrentSendBoxValueEvent?.Invoke(repeating); }
        public static void WriteToOutputWindow(string message) => WriteToOutputWindowEvent?.Invoke(message);
        public static void SetSendBoxText(string text) => SetSendBoxTextEvent?.Invoke(text);
        public static void SimulatorConnect() => SimulatorConnectEvent?.Invoke(null);
        public static void SimulatorDisconnect() => SimulatorDisconnectEvent?.Invoke(null);
        public static void StartMessageWindowRecording() => MessageWindowRecordingRequested?.Invoke(true);
        public static void StopMessageWindowRecording() => MessageWindowRecordingRequested?.Invoke(false);
        public static void ClearMessageWindow() => MessageWindowClearRequested?.Invoke();
        public static void OpenWindow(SimulatorWindow window) => SimulatorWindowVisibilityRequested?.Invoke(window, true);
        public static void CloseWindow(SimulatorWindow window) => SimulatorWindowVisibilityRequested?.Invoke(window, false);
        public static void HideAllWindowsExcept(params SimulatorWindow[] windows) => SimulatorWindowLayoutRequested?.Invoke(windows ?? new SimulatorWindow[0]);
        public static void SetDeviceARegExPatternForMessageDetection(string pattern) => DeviceARegExPatternForMessageDetection = pattern;
        public static void SetDeviceBRegExPatternForMessageDetection(string pattern) => DeviceBRegExPatternForMessageDetection = pattern;
        #endregion

        #region Checksums
        public static byte[] CRC16Modbus(byte[] message)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in message)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return new[] { (byte)crc, (byte)(crc >> 8) };
        }

        public static byte LRC(byte[] message) => (byte)(-message.Sum(b => b));

        /// <summary>LRC of the raw bytes as the two hex characters a Modbus ASCII frame carries.</summary>
        public static string LRCModbusAscii(byte[] message) => LRC(message).ToString("X2");
        #endregion
    }
}
