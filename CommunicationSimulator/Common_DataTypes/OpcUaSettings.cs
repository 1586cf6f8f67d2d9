/*
 * Describes an OPC UA profile used as either a client or a server: the endpoint, security choices,
 * timing, the namespace with its variable nodes and script-backed methods, and watched node IDs.
 * Validate takes a server flag. Server mode adds checks on enabled policies, the namespace, nodes,
 * methods and their arguments, and client mode adds the username rule. Both modes check the
 * profile GUID, endpoint, enums, timing and watch count.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Common_DataTypes;

public enum OpcUaSecurity { SignAndEncrypt, Sign, None }
public enum OpcUaSecurityPolicy { Basic256Sha256, Aes128Sha256RsaOaep, Aes256Sha256RsaPss }
public enum OpcUaValueType {
    Boolean, SByte, Byte, Int16, UInt16,
    Int32, UInt32, Int64, UInt64,
    Float, Double, String,
    DateTime, Guid, ByteString }

public sealed class OpcUaNodeDefinition
{
    public string Identifier { get; set; } = "Value";
    public OpcUaValueType DataType { get; set; } = OpcUaValueType.Double;
    public string InitialValue { get; set; } = "0";
    public bool Writable { get; set; } = true;
}

public sealed class OpcUaArgumentDefinition
{
    public string Name { get; set; } = "Argument";
    public OpcUaValueType DataType { get; set; } = OpcUaValueType.Double;
}

public sealed class OpcUaMethodDefinition
{
    public string Identifier { get; set; } = "Method";
    public string ScriptMethod { get; set; } = "Method";
    public BindingList<OpcUaArgumentDefinition> Inputs { get; set; } = new();
    public BindingList<OpcUaArgumentDefinition> Outputs { get; set; } = new();
}

public sealed class OpcUaWatchDefinition
{
    public string NodeId { get; set; } = "i=2258";
    public string Label { get; set; } = "Server time";
}

public sealed class OpcUaSettings
{
    /// <summary>
    /// A fresh 32-digit GUID in N format; Validate only requires it to parse as a GUID, so other
    /// GUID formats also pass.
    /// </summary>
    public string ProfileId { get; set; } = Guid.NewGuid().ToString("N");
    public string Endpoint { get; set; } = "opc.tcp://localhost:4840/CommunicationSimulator";
    public OpcUaSecurity Security { get; set; }
    /// <summary>
    /// The three Enable flags list the policies a server offers, while SecurityPolicy is a single
    /// value; Validate reads the flags only in server mode.
    /// </summary>
    public bool EnableBasic256Sha256 { get; set; } = true;
    public bool EnableAes128Sha256RsaOaep { get; set; }
    public bool EnableAes256Sha256RsaPss { get; set; }
    public OpcUaSecurityPolicy SecurityPolicy { get; set; }
    public string Username { get; set; } = "";
    public int TimeoutMilliseconds { get; set; } = 10000;
    public int PublishingMilliseconds { get; set; } = 500;
    public string NamespaceUri { get; set; } = "urn:CommunicationSimulator:Variables";
    public BindingList<OpcUaNodeDefinition> Nodes { get; set; } = new();
    public BindingList<OpcUaWatchDefinition> Watches { get; set; } = new();
    public BindingList<OpcUaMethodDefinition> Methods { get; set; } = new();
    [Browsable(false),XmlIgnore] public bool Locked { get; set; }

    public void Validate(bool server)
    {
        if (!Guid.TryParse(ProfileId, out _)) throw new ArgumentException("Invalid OPC UA certificate profile identifier.");
        // The default endpoint passes with scheme opc.tcp and port 4840. Because Uri knows no
        // default port for opc.tcp, an endpoint without an explicit port reports -1 and fails. A
        // user:password@ part fails the UserInfo check.
        if (!Uri.TryCreate(Endpoint, UriKind.Absolute, out var uri) || uri.Scheme != "opc.tcp" || uri.Port is < 1 or > 65535 || !string.IsNullOrEmpty(uri.UserInfo)) throw new ArgumentException("Use an opc.tcp://host:port/path endpoint without embedded credentials.");
        if (!Enum.IsDefined(Security)) throw new ArgumentException("Invalid OPC UA security mode.");
        if (!Enum.IsDefined(SecurityPolicy)) throw new ArgumentException("Invalid OPC UA security policy.");
        // With security None, a server may leave every policy flag off.
        if (server && Security != OpcUaSecurity.None && !EnableBasic256Sha256 && !EnableAes128Sha256RsaOaep && !EnableAes256Sha256RsaPss) throw new ArgumentException("Enable at least one OPC UA server security policy.");
        if (TimeoutMilliseconds is < 1000 or > 60000) throw new ArgumentException("OPC UA timeout must be 1000–60000 ms.");
        if (PublishingMilliseconds is < 100 or > 60000) throw new ArgumentException("OPC UA publishing interval must be 100–60000 ms.");
        if (server && (!Uri.TryCreate(NamespaceUri, UriKind.Absolute, out _) || string.IsNullOrWhiteSpace(NamespaceUri))) throw new ArgumentException("Use an absolute namespace URI.");
        const int maxServerNodes = 10_000;
        // Uniqueness uses ordinal comparison, so Value and value count as different nodes.
        // Simulator is refused as an identifier, and a null list fails here in server mode.
        if (server && (Nodes == null || Nodes.Count > maxServerNodes || Nodes.Any(n => n == null || string.IsNullOrWhiteSpace(n.Identifier) || n.Identifier == "Simulator" || n.Identifier.Length > 256 || !Enum.IsDefined(n.DataType)) || Nodes.Select(n => n.Identifier).Distinct(StringComparer.Ordinal).Count() != Nodes.Count)) throw new ArgumentException("Server identifiers must be unique nonempty strings (maximum 256 characters, 10000 nodes). Simulator is reserved for the root folder.");
        if (server && (Methods == null || Methods.Count > 1000 || Methods.Any(m => m == null || string.IsNullOrWhiteSpace(m.Identifier) || m.Identifier.Length > 256 || m.Identifier == "Simulator" || string.IsNullOrWhiteSpace(m.ScriptMethod)))) throw new ArgumentException("Define at most 1000 methods with nonempty identifiers and script function names.");
        // The lines above have already rejected null Nodes or Methods in server mode, so the
        // combined array exists whenever server is true, and a name shared by a node and a method
        // fails.
        var serverIds = server ? Nodes?.Select(n => n.Identifier).Concat(Methods?.Select(m => m.Identifier) ?? []).ToArray() : null;
        if (serverIds != null && serverIds.Distinct(StringComparer.Ordinal).Count() != serverIds.Length) throw new ArgumentException("Variable and method identifiers must be unique.");
        // The empty if body is the pass branch. Each Inputs and Outputs list must be non-null,
        // hold at most 64 entries with nonempty names and defined types, and use unique names;
        // otherwise the else branch throws.
        if (server && Methods != null) foreach (var m in Methods) foreach (var p in new[] { m.Inputs, m.Outputs }) if (p != null && p.Count <= 64 && !p.Any(a => a == null || string.IsNullOrWhiteSpace(a.Name) || !Enum.IsDefined(a.DataType)) && p.Select(a => a.Name).Distinct(StringComparer.Ordinal).Count() == p.Count) { } else throw new ArgumentException("Each method supports at most 64 uniquely named scalar inputs and outputs.");
        // Client mode only: any username requires SignAndEncrypt, so Sign or None with a username
        // fails.
        if (!server && !string.IsNullOrEmpty(Username) && Security != OpcUaSecurity.SignAndEncrypt) throw new ArgumentException("Username authentication requires a signed and encrypted endpoint.");
        // Watches are checked in both modes; a null list fails.
        if (Watches == null || Watches.Count > 1000) throw new ArgumentException("At most 1000 watched nodes are supported.");
    }
}
