// Stand-in for the OPC Foundation UA .NET stack (OPCFoundation.NetStandard.Opc.Ua, not served here), written from its callers
// (UaServer, UaClient, UaConfiguration, OpcUaCertificatesWindow): ids, values, status codes and service records.
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Opc.Ua
{
    public interface ITelemetryContext { }
    public static class TelemetryExtensions
    {
        public static ILogger CreateLogger<T>(this ITelemetryContext telemetry) => NullLogger.Instance;
    }

    #region Ids and names
    public enum IdType { Numeric, String, Guid }

    public sealed class NodeId
    {
        public NodeId(uint value) : this(value, 0) { }
        public NodeId(string value, ushort namespaceIndex) : this((object)value, namespaceIndex) { }
        public NodeId(Guid value, ushort namespaceIndex) : this((object)value, namespaceIndex) { }
        internal NodeId(object identifier, ushort namespaceIndex) { Identifier = identifier; NamespaceIndex = namespaceIndex; }
        public ushort NamespaceIndex { get; }
        public object Identifier { get; }
        public IdType IdType => Identifier is uint ? IdType.Numeric : Identifier is Guid ? IdType.Guid : IdType.String;
        internal string IdText => (IdType == IdType.Numeric ? "i=" : IdType == IdType.Guid ? "g=" : "s=") + Identifier;
        public override string ToString() => (NamespaceIndex == 0 ? "" : "ns=" + NamespaceIndex + ";") + IdText;
        public override bool Equals(object obj) => obj is NodeId n && n.NamespaceIndex == NamespaceIndex && Equals(n.Identifier, Identifier);
        public override int GetHashCode() => NamespaceIndex ^ Identifier.GetHashCode();
        public static bool operator ==(NodeId a, NodeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(NodeId a, NodeId b) => !(a == b);
        internal static NodeId Parse(string text) => ExpandedNodeId.Parse(text).Inner;
        public static ExpandedNodeId ToExpandedNodeId(NodeId id, NamespaceTable table) =>
            id.NamespaceIndex == 0 || id.NamespaceIndex >= table.Uris.Count ? id : new ExpandedNodeId(new NodeId(id.Identifier, 0), table.Uris[id.NamespaceIndex], 0);
    }

    public sealed class ExpandedNodeId
    {
        internal readonly NodeId Inner; internal readonly string NamespaceUri;
        internal ExpandedNodeId(NodeId inner, string namespaceUri, uint serverIndex) { Inner = inner; NamespaceUri = namespaceUri; ServerIndex = serverIndex; }
        public uint ServerIndex { get; }
        public static implicit operator ExpandedNodeId(NodeId id) => id == null ? null : new ExpandedNodeId(id, null, 0);
        public override string ToString() => (ServerIndex == 0 ? "" : "svr=" + ServerIndex + ";") + (NamespaceUri != null ? "nsu=" + NamespaceUri + ";" + Inner.IdText : Inner.ToString());

        public static ExpandedNodeId Parse(string text)
        {
            string server = Take(ref text, "svr="), uri = Take(ref text, "nsu="), ns = uri == null ? Take(ref text, "ns=") : null;
            object id = text.StartsWith("i=", StringComparison.Ordinal) ? uint.Parse(text.Substring(2))
                : text.StartsWith("g=", StringComparison.Ordinal) ? Guid.Parse(text.Substring(2))
                : text.StartsWith("s=", StringComparison.Ordinal) ? text.Substring(2) : throw new ArgumentException("Invalid node id: " + text);
            return new ExpandedNodeId(new NodeId(id, ns == null ? (ushort)0 : ushort.Parse(ns)), uri, server == null ? 0 : uint.Parse(server));
        }

        static string Take(ref string text, string prefix)
        {
            if (!text.StartsWith(prefix, StringComparison.Ordinal)) return null;
            int end = text.IndexOf(';');
            if (end < 0) throw new ArgumentException("Invalid node id: " + text);
            string value = text.Substring(prefix.Length, end - prefix.Length); text = text.Substring(end + 1);
            return value;
        }

        public static NodeId ToNodeId(ExpandedNodeId id, NamespaceTable table)
        {
            if (id == null || id.NamespaceUri == null) return id?.Inner;
            int index = table.GetIndex(id.NamespaceUri);
            return index < 0 ? null : new NodeId(id.Inner.Identifier, (ushort)index);
        }
    }

    public sealed class NamespaceTable
    {
        internal readonly List<string> Uris;
        public NamespaceTable(IEnumerable<string> uris) { Uris = uris.ToList(); }
        public int GetIndex(string uri) => Uris.IndexOf(uri);
        internal ushort Append(string uri) { if (GetIndex(uri) < 0) Uris.Add(uri); return (ushort)GetIndex(uri); }
    }

    public sealed class QualifiedName
    {
        public QualifiedName(string name, ushort namespaceIndex) { Name = name; NamespaceIndex = namespaceIndex; }
        public string Name { get; }
        public ushort NamespaceIndex { get; }
    }

    public sealed class LocalizedText
    {
        public LocalizedText(string text) { Text = text; }
        public string Text { get; }
        public static implicit operator LocalizedText(string text) => new LocalizedText(text);
    }
    #endregion

    #region Status
    public static class StatusCodes
    {
        public const uint Good = 0;
        public const uint BadInternalError = 0x80020000, BadTimeout = 0x800A0000, BadSecurityChecksFailed = 0x80130000, BadCertificateUntrusted = 0x801A0000,
            BadIdentityTokenRejected = 0x80210000, BadSessionNotActivated = 0x80270000, BadNodeIdUnknown = 0x80340000, BadAttributeIdInvalid = 0x80350000,
            BadNotWritable = 0x803B0000, BadContinuationPointInvalid = 0x804A0000, BadSecurityPolicyRejected = 0x80550000, BadApplicationSignatureInvalid = 0x80580000,
            BadMethodInvalid = 0x80750000, BadArgumentsMissing = 0x80760000, BadNotExecutable = 0x81110000, BadTypeMismatch = 0x80740000, BadTooManyArguments = 0x80E50000,
            BadNotConnected = 0x808A0000, BadTcpEndpointUrlInvalid = 0x80830000, BadConnectionClosed = 0x80AE0000, BadConfigurationError = 0x80890000;
    }

    public readonly struct StatusCode
    {
        public StatusCode(uint code) { Code = code; }
        public uint Code { get; }
        public static bool IsBad(StatusCode code) => (code.Code & 0x80000000) != 0;
        public static implicit operator StatusCode(uint code) => new StatusCode(code);
        public override string ToString() { uint code = Code; return typeof(StatusCodes).GetFields().FirstOrDefault(f => (uint)f.GetValue(null) == code)?.Name ?? "0x" + code.ToString("X8"); }
    }

    public class ServiceResult
    {
        public static readonly ServiceResult Good = new ServiceResult(StatusCodes.Good);
        public ServiceResult(uint code) : this(code, null) { }
        internal ServiceResult(uint code, string text) { StatusCode = code; Text = text; }
        public StatusCode StatusCode { get; }
        internal string Text { get; }
        public static bool IsBad(ServiceResult result) => result != null && StatusCode.IsBad(result.StatusCode);
        public override string ToString() => StatusCode + (string.IsNullOrEmpty(Text) ? "" : ": " + Text);
    }

    public sealed class ServiceResultException : Exception
    {
        public ServiceResultException(StatusCode code) : this(code, null) { }
        public ServiceResultException(StatusCode code, string message) : base(message == null ? code.ToString() : code + ": " + message) { StatusCode = code; Text = message; }
        public StatusCode StatusCode { get; }
        internal string Text { get; }
    }
    #endregion

    #region Values and types
    public readonly struct Variant
    {
        public Variant(object value) { Value = value; }
        public object Value { get; }
    }

    public sealed class DataValue
    {
        public DataValue(Variant value) : this(value, StatusCodes.Good, DateTime.MinValue) { }
        public DataValue(Variant value, StatusCode statusCode, DateTime sourceTimestamp) { Value = value.Value; StatusCode = statusCode; SourceTimestamp = sourceTimestamp; }
        public object Value { get; set; }
        public StatusCode StatusCode { get; set; }
        public DateTime SourceTimestamp { get; set; }
    }

    public readonly struct Uuid
    {
        readonly Guid mValue;
        public Uuid(Guid value) { mValue = value; }
        public static explicit operator Guid(Uuid value) => value.mValue;
    }

    public sealed class Argument
    {
        public string Name { get; set; }
        public NodeId DataType { get; set; }
        public int ValueRank { get; set; } = ValueRanks.Scalar;
        public UInt32Collection ArrayDimensions { get; set; } = new UInt32Collection();
    }

    public static class ExtensionObject
    {
        public static Array ToArray(object source, Type elementType)
        {
            if (source is not Array array) return null;
            var result = Array.CreateInstance(elementType, array.Length);
            Array.Copy(array, result, array.Length);
            return result;
        }
    }

    public interface ITypeTable { }

    public enum BuiltInType
    {
        Null, Boolean, SByte, Byte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, String, DateTime, Guid, ByteString,
        XmlElement, NodeId, ExpandedNodeId, StatusCode, QualifiedName, LocalizedText, ExtensionObject, DataValue, Variant
    }

    public static class TypeInfo
    {
        // Indexed by BuiltInType; the ExtensionObject slot carries Argument, the only structure the callers exchange.
        internal static readonly Type[] SystemTypes =
        {
            null, typeof(bool), typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong),
            typeof(float), typeof(double), typeof(string), typeof(DateTime), typeof(Guid), typeof(byte[]), null, typeof(NodeId), typeof(ExpandedNodeId),
            typeof(StatusCode), typeof(QualifiedName), typeof(LocalizedText), typeof(Argument), typeof(DataValue), typeof(object)
        };

        public static BuiltInType GetBuiltInType(NodeId dataType, ITypeTable typeTree) =>
            dataType != null && dataType.NamespaceIndex == 0 && dataType.Identifier is uint n && n < SystemTypes.Length ? (BuiltInType)n
            : dataType == DataTypeIds.Argument ? BuiltInType.ExtensionObject : BuiltInType.Null;

        public static Type GetSystemType(BuiltInType type, int valueRank)
        {
            var scalar = (int)type < SystemTypes.Length ? SystemTypes[(int)type] : null;
            return scalar == null || valueRank == ValueRanks.Scalar ? scalar : scalar.MakeArrayType();
        }
    }
    #endregion

    #region Constants and well-known ids
    public enum NodeClass { Unspecified = 0, Object = 1, Variable = 2, Method = 4 }
    public enum BrowseDirection { Forward, Inverse, Both }
    public enum BrowseResultMask { None = 0, All = 63 }
    public enum TimestampsToReturn { Source, Server, Both, Neither }
    public enum MessageSecurityMode { Invalid, None, Sign, SignAndEncrypt }
    public enum UserTokenType { Anonymous, UserName, Certificate, IssuedToken }
    public static class ValueRanks { public const int Scalar = -1, OneDimension = 1; }
    public static class AccessLevels { public const byte CurrentRead = 1, CurrentWrite = 2, CurrentReadOrWrite = 3; }
    public static class Attributes
    {
        public const uint NodeId = 1, NodeClass = 2, BrowseName = 3, DisplayName = 4, Value = 13, DataType = 14, ValueRank = 15,
            AccessLevel = 17, UserAccessLevel = 18, Executable = 21, UserExecutable = 22;
    }
    public static class ObjectIds { public static readonly NodeId ObjectsFolder = new NodeId(85), Server = new NodeId(2253); }
    public static class ObjectTypeIds { public static readonly NodeId FolderType = new NodeId(61); }
    public static class VariableTypeIds { public static readonly NodeId BaseDataVariableType = new NodeId(63), PropertyType = new NodeId(68); }
    public static class DataTypeIds { public static readonly NodeId Argument = new NodeId(296); }
    public static class VariableIds { public static readonly NodeId Server_ServerStatus_CurrentTime = new NodeId(2258); }
    public static class ReferenceTypeIds
    {
        public static readonly NodeId HierarchicalReferences = new NodeId(33), Organizes = new NodeId(35), HasProperty = new NodeId(46), HasComponent = new NodeId(47);
    }
    #endregion

    #region Service records
    public sealed class StringCollection : List<string> { }
    public sealed class UInt32Collection : List<uint> { }
    public sealed class VariantCollection : List<Variant> { }
    public sealed class ByteStringCollection : List<byte[]> { }
    public sealed class BrowseDescriptionCollection : List<BrowseDescription> { }
    public sealed class ReadValueIdCollection : List<ReadValueId> { }
    public sealed class WriteValueCollection : List<WriteValue> { }
    public sealed class CallMethodRequestCollection : List<CallMethodRequest> { }
    public sealed class EndpointDescriptionCollection : List<EndpointDescription> { }

    public sealed class BrowseDescription
    {
        public NodeId NodeId { get; set; }
        public BrowseDirection BrowseDirection { get; set; }
        public NodeId ReferenceTypeId { get; set; }
        public bool IncludeSubtypes { get; set; }
        public uint NodeClassMask { get; set; }
        public uint ResultMask { get; set; }
    }

    public sealed class BrowseResult
    {
        public StatusCode StatusCode { get; set; }
        public byte[] ContinuationPoint { get; set; }
        public List<ReferenceDescription> References { get; set; } = new List<ReferenceDescription>();
    }

    public sealed class ReferenceDescription
    {
        public ExpandedNodeId NodeId { get; set; }
        public QualifiedName BrowseName { get; set; }
        public LocalizedText DisplayName { get; set; }
        public NodeClass NodeClass { get; set; }
    }

    public sealed class ReadValueId { public NodeId NodeId { get; set; } public uint AttributeId { get; set; } }
    public sealed class WriteValue { public NodeId NodeId { get; set; } public uint AttributeId { get; set; } public DataValue Value { get; set; } }
    public sealed class CallMethodRequest { public NodeId ObjectId { get; set; } public NodeId MethodId { get; set; } public VariantCollection InputArguments { get; set; } = new VariantCollection(); }
    public sealed class CallMethodResult { public StatusCode StatusCode { get; set; } public VariantCollection OutputArguments { get; set; } = new VariantCollection(); }

    /// <summary>A service response: one result per requested item.</summary>
    public sealed class ServiceResponse<T>
    {
        internal ServiceResponse(IEnumerable<T> results) { Results = results.ToList(); }
        public List<T> Results { get; }
    }

    public sealed class EndpointDescription
    {
        public string EndpointUrl { get; set; }
        public MessageSecurityMode SecurityMode { get; set; }
        public string SecurityPolicyUri { get; set; }
        public byte SecurityLevel { get; set; }
        public byte[] ServerCertificate { get; set; }
    }
    #endregion

    #region Identity
    public interface IUserIdentity { UserTokenType TokenType { get; } string DisplayName { get; } }
    public sealed class AnonymousIdentityToken { }
    public sealed class UserIdentity : IUserIdentity
    {
        public UserIdentity(AnonymousIdentityToken token) { TokenType = UserTokenType.Anonymous; DisplayName = "Anonymous"; }
        public UserIdentity(string userName, byte[] password) { TokenType = UserTokenType.UserName; DisplayName = userName; }
        public UserTokenType TokenType { get; }
        public string DisplayName { get; }
    }
    #endregion
}
