// Stand-in for the OPC Foundation UA .NET stack (OPCFoundation.NetStandard.Opc.Ua, not served here), written from its callers:
// the server: a loopback/TCP listener, sessions with certificate trust and identity checks, and the node managers.
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace Opc.Ua.Server
{
    public interface IServerInternal
    {
        ITelemetryContext Telemetry { get; }
        NamespaceTable NamespaceUris { get; }
    }

    public interface INodeManager
    {
        void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences);
    }

    public sealed class ServerProperties
    {
        public string ManufacturerName { get; set; }
        public string ProductName { get; set; }
        public string ProductUri { get; set; }
        public string SoftwareVersion { get; set; }
        public string BuildNumber { get; set; }
        public DateTime BuildDate { get; set; }
    }

    public class CustomNodeManager2 : INodeManager
    {
        internal readonly List<NodeState> PredefinedNodes = new List<NodeState>();

        protected CustomNodeManager2(IServerInternal server, ApplicationConfiguration configuration, ILogger logger, params string[] namespaceUris)
        {
            foreach (var uri in namespaceUris) server.NamespaceUris.Append(uri);
            NamespaceIndex = (ushort)server.NamespaceUris.GetIndex(namespaceUris[0]);
        }

        public object Lock { get; } = new object();
        public ushort NamespaceIndex { get; }
        public ISystemContext SystemContext { get; } = new SystemContext();
        protected void AddPredefinedNode(ISystemContext context, NodeState node) => PredefinedNodes.Add(node);
        public virtual void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences) { }
    }

    /// <summary>Holds every node (the standard Objects/Server/CurrentTime ones and those of the node managers) and answers the services.</summary>
    public class MasterNodeManager
    {
        readonly INodeManager[] mManagers;
        readonly Dictionary<NodeId, NodeState> mNodes = new Dictionary<NodeId, NodeState>();
        readonly ISystemContext mContext = new SystemContext();

        public MasterNodeManager(IServerInternal server, ApplicationConfiguration configuration, string dynamicNamespaceUri, params INodeManager[] additionalManagers) { mManagers = additionalManagers; }

        #region Address space
        internal void Startup()
        {
            var objects = new FolderState(null) { NodeId = ObjectIds.ObjectsFolder, BrowseName = new QualifiedName("Objects", 0), DisplayName = "Objects" };
            var server = new FolderState(objects) { NodeId = ObjectIds.Server, BrowseName = new QualifiedName("Server", 0), DisplayName = "Server", ReferenceTypeId = ReferenceTypeIds.Organizes };
            var status = new BaseDataVariableState(server) { NodeId = new NodeId(2256), BrowseName = new QualifiedName("ServerStatus", 0), DisplayName = "ServerStatus", ReferenceTypeId = ReferenceTypeIds.HasComponent };
            var time = new BaseDataVariableState(status)
            {
                NodeId = VariableIds.Server_ServerStatus_CurrentTime, BrowseName = new QualifiedName("CurrentTime", 0), DisplayName = "CurrentTime",
                ReferenceTypeId = ReferenceTypeIds.HasComponent, DataType = new NodeId((uint)BuiltInType.DateTime), Live = () => DateTime.UtcNow
            };
            objects.AddChild(server); server.AddChild(status); status.AddChild(time);
            Add(objects, new object());
            var external = new Dictionary<NodeId, IList<IReference>>();
            foreach (var manager in mManagers)
            {
                manager.CreateAddressSpace(external);
                if (manager is CustomNodeManager2 custom) foreach (var node in custom.PredefinedNodes) Add(node, custom.Lock);
            }
            foreach (var pair in external)
                if (mNodes.TryGetValue(pair.Key, out var node)) lock (node.Gate) node.References.AddRange(pair.Value);
        }

        void Add(NodeState node, object gate)
        {
            node.Gate = gate; mNodes[node.NodeId] = node;
            foreach (var child in node.Children) Add(child, gate);
        }

        NodeState Find(NodeId id) => id != null && mNodes.TryGetValue(id, out var node) ? node : null;
        #endregion

        #region Services
        static DataValue Good(object value) => new DataValue(new Variant(value));
        static DataValue Bad(uint code) => new DataValue(new Variant(null), code, DateTime.MinValue);

        internal DataValue Read(NodeId id, uint attribute)
        {
            var node = Find(id);
            if (node == null) return Bad(StatusCodes.BadNodeIdUnknown);
            lock (node.Gate)
            {
                if (attribute == Attributes.Value && node is BaseDataVariableState v)
                    return v.Live != null ? new DataValue(new Variant(v.Live()), StatusCodes.Good, DateTime.UtcNow) : new DataValue(new Variant(v.Value), v.StatusCode, v.Timestamp);
                return (attribute, node) switch
                {
                    (Attributes.NodeId, _) => Good(node.NodeId),
                    (Attributes.NodeClass, _) => Good((int)node.NodeClass),
                    (Attributes.BrowseName, _) => Good(node.BrowseName),
                    (Attributes.DisplayName, _) => Good(node.DisplayName),
                    (Attributes.DataType, BaseDataVariableState variable) => Good(variable.DataType),
                    (Attributes.ValueRank, BaseDataVariableState variable) => Good(variable.ValueRank),
                    (Attributes.AccessLevel, BaseDataVariableState variable) => Good(variable.AccessLevel),
                    (Attributes.UserAccessLevel, BaseDataVariableState variable) => Good(variable.UserAccessLevel),
                    (Attributes.Executable, MethodState method) => Good(method.Executable),
                    (Attributes.UserExecutable, MethodState method) => Good(method.UserExecutable),
                    _ => Bad(StatusCodes.BadAttributeIdInvalid)
                };
            }
        }

        internal StatusCode Write(NodeId id, uint attribute, object value)
        {
            var node = Find(id);
            if (node == null) return StatusCodes.BadNodeIdUnknown;
            if (attribute != Attributes.Value || node is not BaseDataVariableState variable) return StatusCodes.BadNotWritable;
            lock (node.Gate)
            {
                if ((variable.UserAccessLevel & AccessLevels.CurrentWrite) == 0) return StatusCodes.BadNotWritable;
                if (value?.GetType() != TypeInfo.GetSystemType(TypeInfo.GetBuiltInType(variable.DataType, null), variable.ValueRank)) return StatusCodes.BadTypeMismatch;
                variable.Value = value; variable.StatusCode = StatusCodes.Good; variable.Timestamp = DateTime.UtcNow;
                return StatusCodes.Good;
            }
        }

        /// <summary>The forward references of a node as [target, browse name, display name, node class] rows; null for an unknown node.</summary>
        internal List<object[]> Browse(NodeId id, NodeId referenceType, bool includeSubtypes, uint nodeClassMask)
        {
            var node = Find(id);
            if (node == null) return null;
            lock (node.Gate)
                return node.Children.Select(c => (Type: c.ReferenceTypeId, Target: c))
                    .Concat(node.References.Where(r => !r.IsInverse && Find(r.TargetId) != null).Select(r => (Type: r.ReferenceTypeId, Target: Find(r.TargetId))))
                    .Where(r => (referenceType == null || r.Type == referenceType || includeSubtypes && referenceType == ReferenceTypeIds.HierarchicalReferences)
                        && (nodeClassMask == 0 || (nodeClassMask & (uint)r.Target.NodeClass) != 0))
                    .Select(r => new object[] { r.Target.NodeId, r.Target.BrowseName, r.Target.DisplayName, (int)r.Target.NodeClass }).ToList();
        }

        /// <summary>Checks the inputs against the method's declared arguments and runs it (outside the node lock); returns [status, outputs].</summary>
        internal object[] Call(NodeId objectId, NodeId methodId, object[] inputs)
        {
            object[] Fail(uint code) => new object[] { code, new object[0] };
            if (Find(methodId) is not MethodState method || method.Parent?.NodeId != objectId) return Fail(StatusCodes.BadMethodInvalid);
            Argument[] expected, declared;
            lock (method.Gate)
            {
                if (!method.Executable || !method.UserExecutable) return Fail(StatusCodes.BadNotExecutable);
                expected = method.InputArguments?.Value ?? new Argument[0]; declared = method.OutputArguments?.Value ?? new Argument[0];
            }
            if (inputs.Length != expected.Length) return Fail(inputs.Length < expected.Length ? StatusCodes.BadArgumentsMissing : StatusCodes.BadTooManyArguments);
            for (int i = 0; i < inputs.Length; i++)
            {
                var type = TypeInfo.GetSystemType(TypeInfo.GetBuiltInType(expected[i].DataType, null), expected[i].ValueRank);
                if (type != null && inputs[i]?.GetType() != type) return Fail(StatusCodes.BadTypeMismatch);
            }
            var outputs = new object[declared.Length];
            ServiceResult result;
            try { result = method.OnCallMethod?.Invoke(mContext, method, inputs, outputs) ?? new ServiceResult(StatusCodes.BadMethodInvalid); }
            catch (Exception e) { result = new ServiceResult(StatusCodes.BadInternalError, e.Message); }
            return ServiceResult.IsBad(result) ? Fail(result.StatusCode.Code) : new object[] { result.StatusCode.Code, outputs };
        }
        #endregion
    }

    public class StandardServer : IServerInternal, IDisposable
    {
        sealed class Session
        {
            public byte[] Nonce;
            public bool Active;
            public readonly Dictionary<string, (List<object[]> Remaining, uint Max)> Continuations = new Dictionary<string, (List<object[]>, uint)>();
        }

        ApplicationConfiguration mConfiguration;
        MasterNodeManager mMaster;
        NamespaceTable mNamespaces;
        TcpListener mListener;
        readonly List<TcpClient> mClients = new List<TcpClient>();

        ITelemetryContext IServerInternal.Telemetry => null;
        NamespaceTable IServerInternal.NamespaceUris => mNamespaces;

        protected virtual MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration) => new MasterNodeManager(server, configuration, null);
        protected virtual ServerProperties LoadServerProperties() => new ServerProperties();

        internal void Start(ApplicationConfiguration configuration)
        {
            if (configuration.Certificate == null || configuration.ServerConfiguration == null)
                throw new ServiceResultException(StatusCodes.BadConfigurationError, "Check the application certificate of a server configuration before starting.");
            mConfiguration = configuration;
            mNamespaces = new NamespaceTable(new[] { "http://opcfoundation.org/UA/", configuration.ApplicationUri });
            LoadServerProperties();
            mMaster = CreateMasterNodeManager(this, configuration);
            mMaster.Startup();
            var url = new Uri(configuration.ServerConfiguration.BaseAddresses[0]);
            var listener = new TcpListener(Wire.Address(url.Host), url.Port);
            listener.Start();
            mListener = listener;
            new Thread(() => Accept(listener)) { IsBackground = true, Name = "OPC UA server" }.Start();
        }

        void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    lock (mClients) mClients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true, Name = "OPC UA session" }.Start();
                }
            }
            catch (Exception) { } // the listener was stopped
        }

        void Serve(TcpClient client)
        {
            var session = new Session();
            try
            {
                var stream = client.GetStream();
                while (true)
                {
                    var request = Wire.Receive(stream);
                    object[] reply;
                    try { reply = new object[] { StatusCodes.Good, null, Dispatch(session, (string)request[0], (object[])request[1]) }; }
                    catch (ServiceResultException e) { reply = new object[] { e.StatusCode.Code, e.Text, null }; }
                    catch (Exception e) { reply = new object[] { StatusCodes.BadInternalError, e.Message, null }; }
                    Wire.Send(stream, reply);
                }
            }
            catch (Exception) { } // the client went away or the server stopped
            finally { lock (mClients) mClients.Remove(client); client.Close(); }
        }

        object[] Dispatch(Session session, string service, object[] args)
        {
            switch (service)
            {
                case "Hello": CheckUrl((string)args[0]); return new object[] { session.Nonce = Pki.Nonce() };
                case "GetEndpoints": CheckUrl((string)args[0]); return Endpoints();
                case "CreateSession": return CreateSession(session, args);
            }
            if (!session.Active) throw new ServiceResultException(StatusCodes.BadSessionNotActivated, "Create a session first.");
            switch (service)
            {
                case "Ping": return new object[0];
                case "Close": session.Active = false; return new object[0];
                case "Read": return args.Cast<object[]>().Select(r => (object)mMaster.Read((NodeId)r[0], (uint)r[1])).ToArray();
                case "Write": return args.Cast<object[]>().Select(r => (object)mMaster.Write((NodeId)r[0], (uint)r[1], r[2]).Code).ToArray();
                case "Call": return args.Cast<object[]>().Select(r => (object)mMaster.Call((NodeId)r[0], (NodeId)r[1], (object[])r[2])).ToArray();
                case "Browse":
                    return ((object[])args[1]).Cast<object[]>().Select(r => Page(session, mMaster.Browse((NodeId)r[0], (NodeId)r[1], (bool)r[2], (uint)r[3]), (uint)args[0])).ToArray();
                case "BrowseNext":
                    return ((object[])args[1]).Cast<byte[]>().Select(point =>
                    {
                        string key = Convert.ToBase64String(point);
                        if (!session.Continuations.TryGetValue(key, out var next)) return new object[] { StatusCodes.BadContinuationPointInvalid, null, new object[0] };
                        session.Continuations.Remove(key);
                        return (bool)args[0] ? new object[] { StatusCodes.Good, null, new object[0] } : Page(session, next.Remaining, next.Max);
                    }).ToArray();
            }
            throw new ServiceResultException(StatusCodes.BadInternalError, "Unknown service " + service + ".");
        }

        /// <summary>One browse result [status, continuation point, references], keeping the rest past the maximum for BrowseNext.</summary>
        static object[] Page(Session session, List<object[]> references, uint max)
        {
            if (references == null) return new object[] { StatusCodes.BadNodeIdUnknown, null, new object[0] };
            byte[] point = null;
            if (max > 0 && references.Count > max)
            {
                point = Pki.Nonce();
                session.Continuations[Convert.ToBase64String(point)] = (references.Skip((int)max).ToList(), max);
                references = references.Take((int)max).ToList();
            }
            return new object[] { StatusCodes.Good, point, references.ToArray() };
        }

        void CheckUrl(string url)
        {
            string Path(string address) => new Uri(address).AbsolutePath.Trim('/');
            if (!mConfiguration.ServerConfiguration.BaseAddresses.Any(b => string.Equals(Path(b), Path(url), StringComparison.OrdinalIgnoreCase)))
                throw new ServiceResultException(StatusCodes.BadTcpEndpointUrlInvalid, "The server has no endpoint " + url + ".");
        }

        object[] Endpoints() => mConfiguration.ServerConfiguration.SecurityPolicies.Select(p => (object)new object[]
            { mConfiguration.ServerConfiguration.BaseAddresses[0], (int)p.SecurityMode, p.SecurityPolicyUri, (byte)p.SecurityMode, mConfiguration.Certificate.RawData }).ToArray();

        object[] CreateSession(Session session, object[] args)
        {
            var mode = (MessageSecurityMode)(int)args[0];
            string policy = (string)args[1];
            var certificate = (byte[])args[2];
            var server = mConfiguration.ServerConfiguration;
            if (!server.SecurityPolicies.Any(p => p.SecurityMode == mode && p.SecurityPolicyUri == policy))
                throw new ServiceResultException(StatusCodes.BadSecurityPolicyRejected, "The server offers no endpoint with " + mode + " / " + policy + ".");
            if (mode != MessageSecurityMode.None)
            {
                if (certificate == null || session.Nonce == null) throw new ServiceResultException(StatusCodes.BadSecurityChecksFailed, "A secured session needs the client certificate.");
                if (!Pki.Trusted(mConfiguration.SecurityConfiguration, certificate))
                    throw new ServiceResultException(StatusCodes.BadCertificateUntrusted, "The server does not trust the client certificate " + new X509Certificate2(certificate).Subject
                        + "; it was put into the server's rejected store. Trust it there, then connect again.");
                if (!Pki.Verify(certificate, session.Nonce, (byte[])args[3]))
                    throw new ServiceResultException(StatusCodes.BadApplicationSignatureInvalid, "The client did not prove that it holds its certificate's key.");
            }
            var token = (UserTokenType)(int)args[5];
            if (!server.UserTokenPolicies.Any(p => p.TokenType == token))
                throw new ServiceResultException(StatusCodes.BadIdentityTokenRejected, "The server does not accept " + token + " logins.");
            session.Active = true;
            return new object[] { mNamespaces.Uris.ToArray(), mode == MessageSecurityMode.None ? null : Pki.Sign(mConfiguration.Key, (byte[])args[4]) };
        }

        public Task StopAsync()
        {
            mListener?.Stop(); mListener = null;
            lock (mClients) foreach (var client in mClients) client.Close();
            return Task.CompletedTask;
        }

        public void Dispose() => StopAsync();
    }
}
