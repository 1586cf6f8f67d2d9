using System.Globalization;
using System.Text.RegularExpressions;

namespace CanCommunication;

/// <summary>
/// The parts of an A2L (ASAM MCD-2 MC) file a passive CCP/XCP-on-CAN listener needs: the command and response CAN IDs,
/// fixed DAQ list IDs, the byte order and the measurements by ECU address with their linear conversions.
/// </summary>
public sealed class A2lDescriptor
{
    /// <summary>One MEASUREMENT: where it lives, how many bytes, and how its raw value scales.</summary>
    public sealed class Measurement
    {
        public string Name { get; internal set; }
        /// <summary>"MSB_FIRST", "MSB_LAST", or null for the module's byte order.</summary>
        public string Order { get; internal set; }
        public int Bytes { get; internal set; }
        public bool Signed { get; internal set; }
        /// <summary>0 integer, 1 IEEE float (32 bits), 2 IEEE double (64 bits).</summary>
        public int Type { get; internal set; }
        public double Factor { get; internal set; } = 1;
        public double Offset { get; internal set; }
        public string Unit { get; internal set; } = "";
        internal uint? Address;
        internal byte Extension;
        internal string DataType, Conversion;
    }

    private sealed class Conversion { internal double Factor = 1, Offset; internal string Unit = ""; internal bool Supported; internal string Type; }

    private static readonly Dictionary<string, (int bytes, bool signed, int type)> types = new()
    {
        ["UBYTE"] = (1, false, 0), ["SBYTE"] = (1, true, 0), ["UWORD"] = (2, false, 0), ["SWORD"] = (2, true, 0),
        ["ULONG"] = (4, false, 0), ["SLONG"] = (4, true, 0), ["A_UINT64"] = (8, false, 0), ["A_INT64"] = (8, true, 0),
        ["FLOAT32_IEEE"] = (4, true, 1), ["FLOAT64_IEEE"] = (8, true, 2)
    };
    private readonly List<Measurement> measurements = [];

    public bool BigEndian { get; private set; }
    public bool Ccp { get; private set; }
    /// <summary>Command (CRO / master) CAN ID, in the form of <see cref="CanRxMessage.MessageId"/>.</summary>
    public string MasterId { get; private set; }
    /// <summary>Response (DTO / slave) CAN ID.</summary>
    public string SlaveId { get; private set; }
    /// <summary>Fixed CAN IDs of DAQ lists by list number.</summary>
    public Dictionary<int, string> DaqIds { get; } = [];
    /// <summary>Measurements left out for an unsupported data type, conversion or a missing address.</summary>
    public int Unsupported { get; private set; }

    public static A2lDescriptor Load(string path) => new A2lDescriptor(File.ReadAllText(path));

    public A2lDescriptor(string text)
    {
        var t = Regex.Matches(text, "\"(?:[^\"\\\\]|\\\\.)*\"|/\\*.*?\\*/|//[^\\n]*|\\S+", RegexOptions.Singleline).Cast<Match>()
            .Select(m => m.Value).Where(v => !v.StartsWith("/*") && !v.StartsWith("//")).Select(v => v.StartsWith("\"") ? v.Substring(1, v.Length - 2) : v).ToList();
        var stack = new Stack<string>();
        var conversions = new Dictionary<string, Conversion>();
        Measurement m = null; Conversion c = null; int list = 0;
        for (int i = 0; i < t.Count; i++)
        {
            string k = t[i], block = stack.Count > 0 ? stack.Peek() : "";
            if (k == "/begin")
            {
                block = t[++i];
                stack.Push(block == "IF_DATA" ? "IF_DATA " + t[i + 1] : block);
                if (block == "MEASUREMENT") { measurements.Add(m = new Measurement { Name = t[i + 1], DataType = t[i + 3], Conversion = t[i + 4] }); i += 8; }
                else if (block == "COMPU_METHOD") { conversions[t[i + 1]] = c = new Conversion { Type = t[i + 3], Unit = t[i + 5], Supported = t[i + 3] == "IDENTICAL" }; i += 5; }
                else if (block == "TP_BLOB" && stack.Contains("IF_DATA ASAP1B_CCP")) { Ccp = true; MasterId = CanId(t[i + 3]); SlaveId = CanId(t[i + 4]); i += 4; }
                else if (block is "QP_BLOB" or "DAQ_LIST_CAN_ID") list = (int)Number(t[++i]);
                else if (block == "XCP_ON_CAN") Ccp = false;
            }
            else if (k == "/end") { stack.Pop(); i++; }
            else if (k == "ECU_ADDRESS" && block == "MEASUREMENT") m.Address = (uint)Number(t[++i]);
            else if (k == "ECU_ADDRESS_EXTENSION" && block == "MEASUREMENT") m.Extension = (byte)Number(t[++i]);
            else if (k == "BYTE_ORDER" && block == "MEASUREMENT") m.Order = t[++i];
            else if (k == "BYTE_ORDER" && block == "MOD_COMMON") BigEndian = t[++i] == "MSB_FIRST";
            else if (k == "COEFFS_LINEAR" && block == "COMPU_METHOD" && c.Type == "LINEAR")
            { c.Factor = Double(t[i + 1]); c.Offset = Double(t[i + 2]); c.Supported = true; i += 2; }
            else if (k == "COEFFS" && block == "COMPU_METHOD" && c.Type == "RAT_FUNC")
            {
                // physical to internal: int = (a p² + b p + c) / (d p² + e p + f); linear when a = d = e = 0.
                var p = Enumerable.Range(1, 6).Select(n => Double(t[i + n])).ToArray(); i += 6;
                c.Supported = p[0] == 0 && p[3] == 0 && p[4] == 0 && p[1] != 0 && p[5] != 0;
                if (c.Supported) { c.Factor = p[5] / p[1]; c.Offset = -p[2] / p[1]; }
            }
            else if (k is "CAN_ID_MASTER" or "CAN_ID_SLAVE" && block == "XCP_ON_CAN")
            { if (k == "CAN_ID_MASTER") MasterId = CanId(t[++i]); else SlaveId = CanId(t[++i]); }
            else if (k == "FIXED" && block == "DAQ_LIST_CAN_ID" || k == "CAN_ID_FIXED" && block == "QP_BLOB") DaqIds[list] = CanId(t[++i]);
        }
        if (MasterId == null || SlaveId == null)
            throw new FormatException("No CCP (IF_DATA ASAP1B_CCP TP_BLOB) or XCP on CAN (XCP_ON_CAN) transport layer.");
        foreach (var measurement in measurements.ToList())
        {
            Conversion conversion = null;
            bool identical = measurement.Conversion == "NO_COMPU_METHOD";
            if (measurement.Address == null || !types.TryGetValue(measurement.DataType, out var type)
                || !identical && (!conversions.TryGetValue(measurement.Conversion, out conversion) || !conversion.Supported))
            { measurements.Remove(measurement); Unsupported++; continue; }
            (measurement.Bytes, measurement.Signed, measurement.Type) = type;
            if (conversion != null) { measurement.Factor = conversion.Factor; measurement.Offset = conversion.Offset; measurement.Unit = conversion.Unit; }
        }
    }

    /// <summary>A CAN ID written in A2L or setup-command form (decimal or 0x hex; bit 31 marks an extended ID) as decimal with "x" for extended.</summary>
    public static string CanId(string number)
    {
        ulong value = Number(number);
        bool extended = (value & 0x80000000) != 0 || (value & 0x1FFFFFFF) > 0x7FF;
        return (value & 0x1FFFFFFF).ToString(CultureInfo.InvariantCulture) + (extended ? "x" : "");
    }

    /// <summary>The measurements that start at an ODT entry's address and fit in its size.</summary>
    public IEnumerable<Measurement> Find(uint address, byte extension, int size) => measurements.Where(m => m.Address == address && m.Extension == extension && m.Bytes <= size);

    private static ulong Number(string text) => text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
        ? ulong.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) : ulong.Parse(text, CultureInfo.InvariantCulture);

    private static double Double(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
}
