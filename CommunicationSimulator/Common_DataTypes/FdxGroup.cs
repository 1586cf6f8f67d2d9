/*
 * Describes FDX settings: host, UDP port, timing limits and a list of groups, each with an ID, a
 * name and a hex payload. The list is serialized through the SavedGroups array. Copy yields an
 * unlocked deep copy, and Validate checks ranges, unique IDs and every payload through ParseHex.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Common_DataTypes;

public sealed class FdxGroup
{
    public int Id { get; set; } = 1;
    public string Name { get; set; } = "Group 1";
    public string InitialHex { get; set; } = "0000000000000000";
    public FdxGroup Copy() => (FdxGroup)MemberwiseClone();
}

public sealed class FdxSettings
{
    [Browsable(false), XmlIgnore] public bool Locked { get; set; }
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 2809;
    public int TimeoutMilliseconds { get; set; } = 1000;
    public int CycleMilliseconds { get; set; } = 100;
    public bool AllowRemoteControl { get; set; }
    [XmlIgnore]
    public List<FdxGroup> Groups { get; set; } = [new FdxGroup()];
    /// <summary>
    /// XmlSerializer persists the list through this array under the element name Groups; loading a
    /// null array gives an empty list rather than null.
    /// </summary>
    [Browsable(false), XmlArray("Groups"), XmlArrayItem("FdxGroup")]
    public FdxGroup[]? SavedGroups { get => Groups?.ToArray(); set => Groups = value == null ? [] : [.. value]; }
    public FdxSettings Copy() { var copy = (FdxSettings)MemberwiseClone(); copy.Locked = false; copy.Groups = Groups?.Select(g => g.Copy()).ToList()!; return copy; }
    /// <summary>
    /// Whitespace and dashes are removed first, so "0A-0B 0C" becomes "0A0B0C" and yields three
    /// bytes. More than 2800 hex digits is rejected, and odd-length or non-hex text makes
    /// Convert.FromHexString throw a FormatException rather than an ArgumentException.
    /// </summary>
    public static byte[] ParseHex(string text) { var hex = new string((text ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()); if (hex.Length > 2800) throw new ArgumentException("FDX group payload must not exceed 1400 bytes."); return Convert.FromHexString(hex); }
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Host) || Port is < 1 or > 65535) throw new ArgumentException("Specify a host/bind IP and UDP port 1–65535.");
        if (TimeoutMilliseconds is < 50 or > 60000 || CycleMilliseconds is < 10 or > 4000) throw new ArgumentException("Timeout must be 50–60000 ms; cycle must be 10–4000 ms.");
        if (Groups == null || Groups.Count > 256 || Groups.Any(g => g == null || g.Id is < 0 or > 65535 || (g.Name?.Length ?? 0) > 200)) throw new ArgumentException("Define at most 256 groups with IDs 0–65535 and names up to 200 characters.");
        if (Groups.Select(g => g.Id).Distinct().Count() != Groups.Count) throw new ArgumentException("FDX group IDs must be unique.");
        foreach (var g in Groups) if (ParseHex(g.InitialHex).Length == 0) throw new ArgumentException("FDX groups must contain 1–1400 bytes.");
    }
}
