// Stand-in for the OPC Foundation UA .NET stack (Opc.Ua.Client), which is not served here.
// The client Session finds a stand-in server started in the same process by its endpoint URL and calls it
// directly: no sockets, no secure channel (so server certificates are not validated). TransportChannel
// reports rough byte counts of each call. Besides what the project calls, Write and a small pull-style
// subscription API (CreateSubscription, CreateMonitoredItems, ..., Publish) are offered for tests.
using System.Collections;
using StandardServer = Opc.Ua.Server.StandardServer;
using ServerSession = Opc.Ua.Server.Session;

namespace Opc.Ua.Client;

/// <summary>Counts the bytes a call would move; OnBytesSent/OnBytesRecv are the project's own events.</summary>
public class TransportChannel
{
    public event Action<int> OnBytesSent;
    public event Action<int> OnBytesRecv;
    internal void Sent(object request) => OnBytesSent?.Invoke(32 + Size(request));
    internal void Received(object response) => OnBytesRecv?.Invoke(32 + Size(response));

    private static int Size(object o) => o switch
    {
        null => 1,
        string s => 4 + s.Length,
        NodeId n => Size(n.ToString()),
        ExpandedNodeId n => Size(n.ToString()),
        DataValue d => 20 + Size(d.Value),
        ExtensionObject e => 4 + Size(e.Body),
        HistoryData h => Size(h.DataValues),
        HistoryReadResult h => 4 + Size(h.HistoryData),
        ReferenceDescription r => 12 + Size(r.NodeId) + Size(r.BrowseName?.Name) + Size(r.DisplayName?.Text) + Size(r.TypeDefinition),
        ReadValueId r => 4 + Size(r.NodeId),
        WriteValue w => 4 + Size(w.NodeId) + Size(w.Value),
        HistoryReadValueId h => Size(h.NodeId),
        IEnumerable e => 4 + e.Cast<object>().Sum(Size),
        _ => 8,
    };
}

/// <summary>
/// Only Status is carried, while the stack's arguments also report the server state and current
/// time and let a handler cancel the keep-alive.
/// </summary>
public class KeepAliveEventArgs : EventArgs
{
    public KeepAliveEventArgs(ServiceResult status) { Status = status; }
    public ServiceResult Status { get; }
}

public delegate void KeepAliveEventHandler(Session session, KeepAliveEventArgs e);

public class Session : IDisposable
{
    private readonly ApplicationConfiguration configuration;
    private readonly ConfiguredEndpoint endpoint;
    private readonly uint sessionTimeout;
    private StandardServer server;
    private ServerSession serverSession;
    private Timer keepAliveTimer;
    private int keepAliveInterval = 5000;
    private volatile bool closed = true;

    private Session(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint, string sessionName, uint sessionTimeout)
    {
        this.configuration = configuration; this.endpoint = endpoint; SessionName = sessionName; this.sessionTimeout = sessionTimeout;
    }

    /// <summary>
    /// identity, preferredLocales, updateBeforeConnect and checkDomain are ignored here, while the
    /// stack activates the session with the given identity.
    /// </summary>
    public static Task<Session> Create(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint, bool updateBeforeConnect, bool checkDomain,
        string sessionName, uint sessionTimeout, IUserIdentity identity, IList<string> preferredLocales)
    {
        var session = new Session(configuration, endpoint, sessionName, sessionTimeout);
        session.Open();
        return Task.FromResult(session);
    }

    /// <summary>A new session to the same endpoint, keeping the event handlers of the old one.</summary>
    internal static Session Recreate(Session old)
    {
        var session = new Session(old.configuration, old.endpoint, old.SessionName, old.sessionTimeout);
        session.KeepAlive = old.KeepAlive;
        session.TransportChannel = old.TransportChannel;
        session.keepAliveInterval = old.keepAliveInterval;
        session.Open();
        return session;
    }

    private void Open()
    {
        var url = endpoint.Description.EndpointUrl;
        server = StandardServer.Find(url) ?? throw new ServiceResultException(StatusCodes.BadNotConnected, "No server at " + url);
        var client = new ApplicationDescription
        {
            ApplicationName = configuration.ApplicationName ?? SessionName, ApplicationUri = configuration.ApplicationUri,
            ApplicationType = configuration.ApplicationType,
        };
        serverSession = server.CreateSession(SessionName, client, url, configuration.InstanceCertificate, sessionTimeout);
        NamespaceUris = server.NamespaceUris;
        closed = false;
        keepAliveTimer = new Timer(_ => OnKeepAlive(), null, keepAliveInterval, keepAliveInterval);
    }

    internal bool Reactivate() => !closed && server.IsOpen(serverSession);

    public string SessionName { get; }
    public TransportChannel TransportChannel { get; private set; } = new TransportChannel();
    public NamespaceTable NamespaceUris { get; private set; }
    public bool Connected => !closed;
    public event KeepAliveEventHandler KeepAlive;

    public int KeepAliveInterval
    {
        get => keepAliveInterval;
        set { keepAliveInterval = value; keepAliveTimer?.Change(value, value); }
    }

    /// <summary>Each interval the server's clock is read; the outcome is reported to the KeepAlive handlers.</summary>
    private void OnKeepAlive()
    {
        var handler = KeepAlive;
        if (closed || handler == null) return;
        ServiceResult status = ServiceResult.Good;
        try { server.Read(serverSession, 0, [new ReadValueId { NodeId = VariableIds.Server_ServerStatus_CurrentTime }]); }
        catch (ServiceResultException e) { status = new ServiceResult(e.StatusCode); }
        handler(this, new KeepAliveEventArgs(status));
    }

    private T Service<T>(object request, Func<T> call)
    {
        if (closed) throw new ServiceResultException(StatusCodes.BadSessionClosed);
        TransportChannel.Sent(request);
        var response = call();
        TransportChannel.Received(response);
        return response;
    }

    private static StatusCode Code(ServiceResult r) => r?.StatusCode ?? new StatusCode(StatusCodes.Good);

    internal ReferenceDescriptionCollection Browse(NodeId nodeId, BrowseDirection direction, NodeId referenceTypeId, bool includeSubtypes) =>
        Service(nodeId, () => server.Browse(serverSession, nodeId, direction, referenceTypeId, includeSubtypes));

    public void ReadValues(IList<NodeId> variableIds, out DataValueCollection values, out IList<ServiceResult> errors)
    {
        var nodes = variableIds.Select(id => new ReadValueId { NodeId = id }).ToList();
        values = new DataValueCollection(Service(nodes, () => server.Read(serverSession, 0, nodes)));
        errors = values.Select(v => StatusCode.IsBad(v.StatusCode) ? new ServiceResult(v.StatusCode) : ServiceResult.Good).ToList();
    }

    /// <summary>The Value of one node, unwrapped from its ExtensionObject; throws on a bad status or another type.</summary>
    public object ReadValue(NodeId nodeId, Type expectedType)
    {
        ReadValues([nodeId], out var values, out _);
        if (StatusCode.IsBad(values[0].StatusCode)) throw new ServiceResultException(values[0].StatusCode.Code);
        var value = values[0].Value is ExtensionObject e ? e.Body : values[0].Value;
        if (expectedType != null && value != null && !expectedType.IsInstanceOfType(value))
            throw new ServiceResultException(StatusCodes.BadTypeMismatch, $"{nodeId}: {value.GetType().Name} is not {expectedType.Name}");
        return value;
    }

    /// <summary>Reads NodeClass, BrowseName and DisplayName of each node; a Variable comes back as a VariableNode.</summary>
    public void ReadNodes(IList<NodeId> nodeIds, out IList<Node> nodeCollection, out IList<ServiceResult> errors, bool optionalAttributes = false)
    {
        // Only these five attributes are read and optionalAttributes is ignored. A node that is
        // not a Variable comes back as a plain Node, where the stack returns the matching subclass
        // such as ObjectNode.
        uint[] attributes = [Attributes.NodeClass, Attributes.BrowseName, Attributes.DisplayName, Attributes.DataType, Attributes.AccessLevel];
        var request = nodeIds.SelectMany(id => attributes.Select(a => new ReadValueId { NodeId = id, AttributeId = a })).ToList();
        var values = Service(request, () => server.Read(serverSession, 0, request));
        nodeCollection = new List<Node>();
        errors = new List<ServiceResult>();
        for (var i = 0; i < nodeIds.Count; i++)
        {
            var v = values.GetRange(i * attributes.Length, attributes.Length);
            var bad = v.Take(3).FirstOrDefault(x => StatusCode.IsBad(x.StatusCode));
            errors.Add(bad == null ? ServiceResult.Good : new ServiceResult(bad.StatusCode));
            var nodeClass = bad == null ? (NodeClass)Convert.ToInt32(v[0].Value) : default;
            var node = nodeClass == NodeClass.Variable ? new VariableNode { DataType = v[3].Value as NodeId, AccessLevel = Convert.ToByte(v[4].Value) } : new Node();
            node.NodeId = nodeIds[i];
            if (bad == null) { node.NodeClass = nodeClass; node.BrowseName = v[1].Value as QualifiedName; node.DisplayName = v[2].Value as LocalizedText; }
            nodeCollection.Add(node);
        }
    }

    public ResponseHeader HistoryRead(RequestHeader requestHeader, ExtensionObject historyReadDetails, TimestampsToReturn timestampsToReturn,
        bool releaseContinuationPoints, HistoryReadValueIdCollection nodesToRead, out HistoryReadResultCollection results,
        out DiagnosticInfoCollection diagnosticInfos)
    {
        var details = historyReadDetails?.Body as HistoryReadDetails ?? throw new ServiceResultException(StatusCodes.BadNotSupported, "No history read details.");
        results = new HistoryReadResultCollection(Service(nodesToRead,
            () => server.HistoryRead(serverSession, details, timestampsToReturn, releaseContinuationPoints, nodesToRead)));
        diagnosticInfos = new DiagnosticInfoCollection();
        return new ResponseHeader();
    }

    public IList<StatusCode> Write(IList<WriteValue> nodesToWrite) =>
        Service(nodesToWrite, () => server.Write(serverSession, nodesToWrite)).Select(Code).ToList();

    public uint CreateSubscription(double publishingInterval) =>
        Service(publishingInterval, () => server.CreateSubscription(serverSession, publishingInterval));

    public IList<MonitoredItemCreateResult> CreateMonitoredItems(uint subscriptionId, TimestampsToReturn timestampsToReturn, IList<MonitoredItemCreateRequest> itemsToCreate) =>
        Service(itemsToCreate, () => server.CreateMonitoredItems(serverSession, subscriptionId, timestampsToReturn, itemsToCreate));

    public IList<MonitoredItemModifyResult> ModifyMonitoredItems(uint subscriptionId, TimestampsToReturn timestampsToReturn, IList<MonitoredItemModifyRequest> itemsToModify) =>
        Service(itemsToModify, () => server.ModifyMonitoredItems(serverSession, subscriptionId, timestampsToReturn, itemsToModify));

    public IList<StatusCode> SetMonitoringMode(uint subscriptionId, MonitoringMode monitoringMode, IList<uint> monitoredItemIds) =>
        Service(monitoredItemIds, () => server.SetMonitoringMode(serverSession, subscriptionId, monitoringMode, monitoredItemIds)).Select(Code).ToList();

    public IList<StatusCode> DeleteMonitoredItems(uint subscriptionId, IList<uint> monitoredItemIds) =>
        Service(monitoredItemIds, () => server.DeleteMonitoredItems(serverSession, subscriptionId, monitoredItemIds)).Select(Code).ToList();

    /// <summary>Waits up to timeout ms for data changes of the subscription and takes them.</summary>
    public IList<MonitoredItemNotification> Publish(uint subscriptionId, int timeout) =>
        Service(subscriptionId, () => server.Publish(serverSession, subscriptionId, timeout));

    public StatusCode Close()
    {
        if (closed) return StatusCodes.Good;
        closed = true;
        keepAliveTimer?.Dispose();
        server.CloseSession(serverSession);
        return StatusCodes.Good;
    }

    public void Dispose() => Close();
}

/// <summary>
/// Reconnects a session whose keep-alive failed: every reconnect period it tries to reactivate the session, or
/// (unless reconnectAbort) to make a new one to the same endpoint; then it calls back with Session set (null if it gave up).
/// </summary>
public class SessionReconnectHandler : IDisposable
{
    private readonly bool reconnectAbort;
    private Timer timer;
    private Session session;
    private EventHandler callback;
    private int period;

    public SessionReconnectHandler(bool reconnectAbort = false) { this.reconnectAbort = reconnectAbort; }

    public Session Session { get; private set; }

    public void BeginReconnect(Session session, int reconnectPeriod, EventHandler callback)
    {
        this.session = session; this.callback = callback; period = reconnectPeriod;
        timer = new Timer(_ => TryReconnect(), null, reconnectPeriod, Timeout.Infinite);
    }

    private void TryReconnect()
    {
        try
        {
            Session = session.Reactivate() ? session : reconnectAbort ? null : Session.Recreate(session);
        }
        catch (Exception e)
        {
            Utils.LogInfo("Reconnect failed: {0}", e.Message);
            if (timer != null) { timer.Change(period, Timeout.Infinite); return; }
        }
        callback?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() { timer?.Dispose(); timer = null; }
}

public class Browser
{
    private readonly Session session;
    public Browser(Session session) { this.session = session; }
    public NodeId ReferenceTypeId { get; set; } = ReferenceTypeIds.HierarchicalReferences;
    public BrowseDirection BrowseDirection { get; set; } = BrowseDirection.Forward;
    public bool IncludeSubtypes { get; set; } = true;
    public ReferenceDescriptionCollection Browse(NodeId nodeId) => session.Browse(nodeId, BrowseDirection, ReferenceTypeId, IncludeSubtypes);
}

public static class CoreClientUtils
{
    /// <summary>The endpoint of the in-process server registered under the URL; throws when there is none.</summary>
    public static EndpointDescription SelectEndpoint(ApplicationConfiguration application, string discoveryUrl, bool useSecurity)
    {
        // useSecurity is ignored and the endpoint has no security policy or server certificate.
        // The stack instead asks the server for its endpoints and, with useSecurity, picks the
        // most secure one.
        var server = StandardServer.Find(discoveryUrl) ?? throw new ServiceResultException(StatusCodes.BadNotConnected, "No server at " + discoveryUrl);
        return new EndpointDescription
        {
            EndpointUrl = discoveryUrl,
            Server = new ApplicationDescription { ApplicationName = server.ApplicationName, ApplicationType = ApplicationType.Server },
        };
    }
}
