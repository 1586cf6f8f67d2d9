// Stand-in for the OPC Foundation UA .NET stack (OPCFoundation.NetStandard.Opc.Ua, not served here), written from its callers:
// discovery, sessions (server certificate trust, proof of keys, identity) and subscriptions that sample at their publishing interval.
namespace Opc.Ua
{
    public sealed class EndpointConfiguration
    {
        public int OperationTimeout { get; set; }
        public static EndpointConfiguration Create(ApplicationConfiguration configuration) =>
            new EndpointConfiguration { OperationTimeout = configuration.TransportQuotas?.OperationTimeout ?? 120000 };
    }

    public sealed class ConfiguredEndpoint
    {
        public ConfiguredEndpoint(object collection, EndpointDescription description, EndpointConfiguration configuration) { Description = description; Configuration = configuration; }
        public EndpointDescription Description { get; }
        public EndpointConfiguration Configuration { get; }
    }

    public sealed class DiscoveryClient : IDisposable
    {
        readonly Channel mChannel;
        readonly string mUrl;
        DiscoveryClient(Channel channel, string url) { mChannel = channel; mUrl = url; }

        public static async Task<DiscoveryClient> CreateAsync(ApplicationConfiguration configuration, Uri discoveryUrl, EndpointConfiguration endpointConfiguration, int options, CancellationToken cancellation) =>
            new DiscoveryClient(await Channel.ConnectAsync(discoveryUrl.ToString(), endpointConfiguration.OperationTimeout, cancellation).ConfigureAwait(false), discoveryUrl.ToString());

        public async Task<EndpointDescriptionCollection> GetEndpointsAsync(object profileUris, CancellationToken cancellation)
        {
            var endpoints = new EndpointDescriptionCollection();
            foreach (object[] e in await mChannel.CallAsync(cancellation, "GetEndpoints", mUrl).ConfigureAwait(false))
                endpoints.Add(new EndpointDescription { EndpointUrl = (string)e[0], SecurityMode = (MessageSecurityMode)(int)e[1], SecurityPolicyUri = (string)e[2], SecurityLevel = (byte)e[3], ServerCertificate = (byte[])e[4] });
            return endpoints;
        }

        public void Dispose() => mChannel.Dispose();
    }
}

namespace Opc.Ua.Client
{
    public sealed class KeepAliveEventArgs : EventArgs
    {
        internal KeepAliveEventArgs(ServiceResult status) { Status = status; }
        public ServiceResult Status { get; }
    }
    public delegate void KeepAliveEventHandler(ISession session, KeepAliveEventArgs e);

    public interface ISession : IDisposable
    {
        bool Connected { get; }
        NamespaceTable NamespaceUris { get; }
        ITypeTable TypeTree { get; }
        Subscription DefaultSubscription { get; }
        event KeepAliveEventHandler KeepAlive;
        Task<ServiceResponse<BrowseResult>> BrowseAsync(object requestHeader, object view, uint maxResultsToReturn, BrowseDescriptionCollection nodesToBrowse, CancellationToken cancellation);
        Task<ServiceResponse<BrowseResult>> BrowseNextAsync(object requestHeader, bool releaseContinuationPoints, ByteStringCollection continuationPoints, CancellationToken cancellation);
        Task<ServiceResponse<DataValue>> ReadAsync(object requestHeader, double maxAge, TimestampsToReturn timestampsToReturn, ReadValueIdCollection nodesToRead, CancellationToken cancellation);
        Task<DataValue> ReadValueAsync(NodeId nodeId, CancellationToken cancellation = default);
        Task<ServiceResponse<StatusCode>> WriteAsync(object requestHeader, WriteValueCollection nodesToWrite, CancellationToken cancellation);
        Task<ServiceResponse<CallMethodResult>> CallAsync(object requestHeader, CallMethodRequestCollection methodsToCall, CancellationToken cancellation);
        bool AddSubscription(Subscription subscription);
        Task<bool> RemoveSubscriptionAsync(Subscription subscription, CancellationToken cancellation);
        Task CloseAsync(CancellationToken cancellation);
    }

    public sealed class DefaultSessionFactory
    {
        public DefaultSessionFactory(ITelemetryContext telemetry) { }

        /// <summary>Checks the server certificate against the trusted store (secured endpoints), then opens a session proving both keys.</summary>
        public async Task<ISession> CreateAsync(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint, bool updateBeforeConnect, bool checkDomain, string sessionName,
            uint sessionTimeout, IUserIdentity identity, IList<string> preferredLocales, CancellationToken cancellation)
        {
            var description = endpoint.Description;
            bool secured = description.SecurityMode != MessageSecurityMode.None;
            if (secured && (description.ServerCertificate == null || !Pki.Trusted(configuration.SecurityConfiguration, description.ServerCertificate)))
                throw new ServiceResultException(StatusCodes.BadCertificateUntrusted, "The client does not trust the server certificate; it was put into the client's rejected store. Trust it there, then connect again.");
            var channel = await Channel.ConnectAsync(description.EndpointUrl, endpoint.Configuration.OperationTimeout, cancellation).ConfigureAwait(false);
            try
            {
                var serverNonce = (byte[])channel.Call("Hello", description.EndpointUrl)[0];
                var clientNonce = Pki.Nonce();
                var reply = channel.Call("CreateSession", (int)description.SecurityMode, description.SecurityPolicyUri, secured ? configuration.Certificate.RawData : null,
                    secured ? Pki.Sign(configuration.Key, serverNonce) : null, clientNonce, (int)identity.TokenType, identity.DisplayName);
                if (secured && !Pki.Verify(description.ServerCertificate, clientNonce, (byte[])reply[1]))
                    throw new ServiceResultException(StatusCodes.BadApplicationSignatureInvalid, "The server did not prove that it holds its certificate's key.");
                return new Session(channel, (string[])reply[0]);
            }
            catch { channel.Dispose(); throw; }
        }
    }

    internal sealed class Session : ISession, ITypeTable
    {
        const int KeepAliveMilliseconds = 5000;
        readonly Channel mChannel;
        readonly CancellationTokenSource mStop = new CancellationTokenSource();
        readonly List<Subscription> mSubscriptions = new List<Subscription>();

        public Session(Channel channel, string[] namespaces)
        {
            mChannel = channel; NamespaceUris = new NamespaceTable(namespaces);
            _ = KeepAliveLoop();
        }

        public bool Connected => mChannel.Open;
        public NamespaceTable NamespaceUris { get; }
        public ITypeTable TypeTree => this;
        public Subscription DefaultSubscription { get; } = new Subscription(null, false);
        public event KeepAliveEventHandler KeepAlive;

        async Task KeepAliveLoop()
        {
            while (true)
            {
                try { await Task.Delay(KeepAliveMilliseconds, mStop.Token).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
                ServiceResult status = ServiceResult.Good;
                try { await mChannel.CallAsync(mStop.Token, "Ping").ConfigureAwait(false); }
                catch (ServiceResultException e) { status = new ServiceResult(e.StatusCode.Code, e.Text); }
                catch (OperationCanceledException) { return; }
                KeepAlive?.Invoke(this, new KeepAliveEventArgs(status));
            }
        }

        static ServiceResponse<BrowseResult> Browsed(object[] results) => new ServiceResponse<BrowseResult>(results.Cast<object[]>().Select(r =>
        {
            var result = new BrowseResult { StatusCode = (uint)r[0], ContinuationPoint = (byte[])r[1] };
            foreach (object[] x in (object[])r[2])
                result.References.Add(new ReferenceDescription { NodeId = (NodeId)x[0], BrowseName = (QualifiedName)x[1], DisplayName = (LocalizedText)x[2], NodeClass = (NodeClass)(int)x[3] });
            return result;
        }));

        public async Task<ServiceResponse<BrowseResult>> BrowseAsync(object requestHeader, object view, uint maxResultsToReturn, BrowseDescriptionCollection nodesToBrowse, CancellationToken cancellation) =>
            Browsed(await mChannel.CallAsync(cancellation, "Browse", maxResultsToReturn,
                nodesToBrowse.Select(n => new object[] { n.NodeId, n.ReferenceTypeId, n.IncludeSubtypes, n.NodeClassMask }).ToArray()).ConfigureAwait(false));

        public async Task<ServiceResponse<BrowseResult>> BrowseNextAsync(object requestHeader, bool releaseContinuationPoints, ByteStringCollection continuationPoints, CancellationToken cancellation) =>
            Browsed(await mChannel.CallAsync(cancellation, "BrowseNext", releaseContinuationPoints, continuationPoints.ToArray()).ConfigureAwait(false));

        public async Task<ServiceResponse<DataValue>> ReadAsync(object requestHeader, double maxAge, TimestampsToReturn timestampsToReturn, ReadValueIdCollection nodesToRead, CancellationToken cancellation) =>
            new ServiceResponse<DataValue>((await mChannel.CallAsync(cancellation, "Read", nodesToRead.Select(n => new object[] { n.NodeId, n.AttributeId }).ToArray()).ConfigureAwait(false)).Cast<DataValue>());

        public async Task<DataValue> ReadValueAsync(NodeId nodeId, CancellationToken cancellation = default) =>
            (await ReadAsync(null, 0, TimestampsToReturn.Both, new ReadValueIdCollection { new ReadValueId { NodeId = nodeId, AttributeId = Attributes.Value } }, cancellation).ConfigureAwait(false)).Results[0];

        public async Task<ServiceResponse<StatusCode>> WriteAsync(object requestHeader, WriteValueCollection nodesToWrite, CancellationToken cancellation) =>
            new ServiceResponse<StatusCode>((await mChannel.CallAsync(cancellation, "Write", nodesToWrite.Select(n => new object[] { n.NodeId, n.AttributeId, n.Value?.Value }).ToArray())
                .ConfigureAwait(false)).Select(code => new StatusCode((uint)code)));

        public async Task<ServiceResponse<CallMethodResult>> CallAsync(object requestHeader, CallMethodRequestCollection methodsToCall, CancellationToken cancellation) =>
            new ServiceResponse<CallMethodResult>((await mChannel.CallAsync(cancellation, "Call",
                methodsToCall.Select(m => new object[] { m.ObjectId, m.MethodId, m.InputArguments.Select(v => v.Value).ToArray() }).ToArray()).ConfigureAwait(false)).Cast<object[]>().Select(r =>
            {
                var result = new CallMethodResult { StatusCode = (uint)r[0] };
                result.OutputArguments.AddRange(((object[])r[1]).Select(v => new Variant(v)));
                return result;
            }));

        public bool AddSubscription(Subscription subscription) { lock (mSubscriptions) mSubscriptions.Add(subscription); subscription.Session = this; return true; }

        public Task<bool> RemoveSubscriptionAsync(Subscription subscription, CancellationToken cancellation)
        {
            subscription.Stop();
            lock (mSubscriptions) return Task.FromResult(mSubscriptions.Remove(subscription));
        }

        public async Task CloseAsync(CancellationToken cancellation)
        {
            lock (mSubscriptions) mSubscriptions.ForEach(s => s.Stop());
            mStop.Cancel();
            try { await mChannel.CallAsync(cancellation, "Close").ConfigureAwait(false); }
            finally { mChannel.Dispose(); }
        }

        public void Dispose()
        {
            lock (mSubscriptions) mSubscriptions.ForEach(s => s.Stop());
            mStop.Cancel(); mChannel.Dispose();
        }
    }

    /// <summary>Samples its items' attributes every publishing interval and notifies each item whose value or status changed.</summary>
    public class Subscription : IDisposable
    {
        CancellationTokenSource mRunning;
        internal Session Session;

        public Subscription(Subscription template, bool copyEventHandlers)
        {
            if (template == null) return;
            PublishingInterval = template.PublishingInterval; PublishingEnabled = template.PublishingEnabled; MaxNotificationsPerPublish = template.MaxNotificationsPerPublish;
        }

        public int PublishingInterval { get; set; } = 1000;
        public bool PublishingEnabled { get; set; } = true;
        public uint MaxNotificationsPerPublish { get; set; }
        public MonitoredItem DefaultItem { get; } = new MonitoredItem(null, false, false);
        public List<MonitoredItem> MonitoredItems { get; } = new List<MonitoredItem>();
        public void AddItem(MonitoredItem item) => MonitoredItems.Add(item);

        public async Task CreateAsync(CancellationToken cancellation = default)
        {
            if (Session == null) throw new ServiceResultException(StatusCodes.BadInternalError, "Add the subscription to a session first.");
            await Sample(true, cancellation).ConfigureAwait(false);
            var running = mRunning = new CancellationTokenSource();
            _ = Task.Run(async () =>
            {
                while (!running.IsCancellationRequested)
                {
                    try { await Task.Delay(Math.Max(PublishingInterval, 10), running.Token).ConfigureAwait(false); await Sample(false, running.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                    catch (ServiceResultException) { if (!Session.Connected) return; } // the session's keep-alive reports a lost connection
                }
            });
        }

        async Task Sample(bool first, CancellationToken cancellation)
        {
            var items = MonitoredItems.Where(i => !ServiceResult.IsBad(i.Status.Error)).ToList();
            if (items.Count == 0) return;
            var ids = new ReadValueIdCollection();
            ids.AddRange(items.Select(i => new ReadValueId { NodeId = i.StartNodeId, AttributeId = i.AttributeId }));
            var values = (await Session.ReadAsync(null, 0, TimestampsToReturn.Both, ids, cancellation).ConfigureAwait(false)).Results;
            for (int i = 0; i < items.Count; i++)
                if (first && StatusCode.IsBad(values[i].StatusCode)) items[i].Status.Error = new ServiceResult(values[i].StatusCode.Code);
                else if (PublishingEnabled) items[i].Deliver(values[i]);
        }

        internal void Stop() => mRunning?.Cancel();
        public Task DeleteAsync(bool silent, CancellationToken cancellation) { Stop(); return Task.CompletedTask; }
        public void Dispose() => Stop();
    }

    public sealed class MonitoredItemStatus { public ServiceResult Error { get; internal set; } }
    public delegate void MonitoredItemNotificationEventHandler(MonitoredItem monitoredItem, EventArgs e);

    public class MonitoredItem
    {
        readonly Queue<DataValue> mQueue = new Queue<DataValue>();
        DataValue mLast;

        public MonitoredItem(MonitoredItem template, bool copyEventHandlers, bool copyClientHandle)
        {
            if (template == null) return;
            AttributeId = template.AttributeId; SamplingInterval = template.SamplingInterval; QueueSize = template.QueueSize; DiscardOldest = template.DiscardOldest;
        }

        public NodeId StartNodeId { get; set; }
        public uint AttributeId { get; set; } = Attributes.Value;
        public int SamplingInterval { get; set; } = -1;
        public uint QueueSize { get; set; } = 1;
        public bool DiscardOldest { get; set; } = true;
        public string DisplayName { get; set; }
        public MonitoredItemStatus Status { get; } = new MonitoredItemStatus();
        public event MonitoredItemNotificationEventHandler Notification;

        public IList<DataValue> DequeueValues() { lock (mQueue) { var values = mQueue.ToList(); mQueue.Clear(); return values; } }

        internal void Deliver(DataValue value)
        {
            if (mLast != null && mLast.StatusCode.Code == value.StatusCode.Code && (Equals(mLast.Value, value.Value)
                || mLast.Value is Array a && value.Value is Array b && a.Cast<object>().SequenceEqual(b.Cast<object>()))) return;
            mLast = value;
            lock (mQueue)
            {
                if (mQueue.Count >= Math.Max(QueueSize, 1u)) { if (!DiscardOldest) return; mQueue.Dequeue(); }
                mQueue.Enqueue(value);
            }
            Notification?.Invoke(this, EventArgs.Empty);
        }
    }
}
