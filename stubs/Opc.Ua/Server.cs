// Stand-in for the OPC Foundation UA .NET stack (Opc.Ua.Server), which is not served here.
// An in-process server: StandardServer.Start builds the namespace table and type tree, calls the
// overridable CreateMasterNodeManager/CreateSessionManager, lets the node managers build their address
// space and registers itself under its base addresses in a process-wide table, where the stand-in client
// (Opc.Ua.Client.Session) finds it. No sockets, no wire protocol. The master node manager keeps a tiny core
// address space (Objects folder, server status, a few type nodes) and passes Browse, Read, Write,
// HistoryRead and the monitored item calls to the node managers the way the stack does.
using System.Collections;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Opc.Ua.Server;

public class TypeTable
{
    public bool IsTypeOf(NodeId subType, NodeId superType) => ReferenceTypeIds.IsTypeOf(subType, superType);
}

public interface IServerInternal
{
    NamespaceTable NamespaceUris { get; }
    TypeTable TypeTree { get; }
}

public class OperationContext
{
    public OperationContext(Session session) { Session = session; }
    public Session Session { get; }
    public DiagnosticsMasks DiagnosticsMask { get; set; }
}

public class ContinuationPoint
{
    public object NodeToBrowse { get; set; }
    public NodeId ReferenceTypeId { get; set; }
    public BrowseDirection BrowseDirection { get; set; }
    public bool IncludeSubtypes { get; set; }
    public BrowseResultMask ResultMask { get; set; }
    public bool TargetAttributesRequired { get; set; }
}

public class NodeMetadata
{
    public NodeMetadata(object handle, NodeId nodeId) { Handle = handle; NodeId = nodeId; }
    public object Handle { get; }
    public NodeId NodeId { get; }
    public NodeClass NodeClass { get; set; }
    public QualifiedName BrowseName { get; set; }
    public LocalizedText DisplayName { get; set; }
    public ExpandedNodeId TypeDefinition { get; set; }
    public NodeId DataType { get; set; }
    public int ValueRank { get; set; }
    public IList<uint> ArrayDimensions { get; set; }
    public byte AccessLevel { get; set; }
    public AttributeWriteMask WriteMask { get; set; }
    public byte EventNotifier { get; set; }
    public bool Executable { get; set; }
}

public interface INodeManager
{
    IEnumerable<string> NamespaceUris { get; }
    void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences);
    void DeleteAddressSpace();
    object GetManagerHandle(NodeId nodeId);
    void AddReferences(IDictionary<NodeId, IList<IReference>> references);
    ServiceResult DeleteReference(object sourceHandle, NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId, bool deleteBidirectional);
    NodeMetadata GetNodeMetadata(OperationContext context, object targetHandle, BrowseResultMask resultMask);
    void Browse(OperationContext context, ref ContinuationPoint continuationPoint, IList<ReferenceDescription> references);
    void TranslateBrowsePath(OperationContext context, object sourceHandle, RelativePathElement relativePath, IList<ExpandedNodeId> targetIds, IList<NodeId> unresolvedTargetIds);
    void Read(OperationContext context, double maxAge, IList<ReadValueId> nodesToRead, IList<DataValue> values, IList<ServiceResult> errors);
    void HistoryRead(OperationContext context, HistoryReadDetails details, TimestampsToReturn timestampsToReturn, bool releaseContinuationPoints, IList<HistoryReadValueId> nodesToRead, IList<HistoryReadResult> results, IList<ServiceResult> errors);
    void Write(OperationContext context, IList<WriteValue> nodesToWrite, IList<ServiceResult> errors);
    void HistoryUpdate(OperationContext context, Type detailsType, IList<HistoryUpdateDetails> nodesToUpdate, IList<HistoryUpdateResult> results, IList<ServiceResult> errors);
    void Call(OperationContext context, IList<CallMethodRequest> methodsToCall, IList<CallMethodResult> results, IList<ServiceResult> errors);
    ServiceResult SubscribeToEvents(OperationContext context, object sourceId, uint subscriptionId, IEventMonitoredItem monitoredItem, bool unsubscribe);
    ServiceResult SubscribeToAllEvents(OperationContext context, uint subscriptionId, IEventMonitoredItem monitoredItem, bool unsubscribe);
    ServiceResult ConditionRefresh(OperationContext context, IList<IEventMonitoredItem> monitoredItems);
    void CreateMonitoredItems(OperationContext context, uint subscriptionId, double publishingInterval, TimestampsToReturn timestampsToReturn, IList<MonitoredItemCreateRequest> itemsToCreate, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterErrors, IList<IMonitoredItem> monitoredItems, ref long globalIdCounter);
    void ModifyMonitoredItems(OperationContext context, TimestampsToReturn timestampsToReturn, IList<IMonitoredItem> monitoredItems, IList<MonitoredItemModifyRequest> itemsToModify, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterErrors);
    void DeleteMonitoredItems(OperationContext context, IList<IMonitoredItem> monitoredItems, IList<bool> processedItems, IList<ServiceResult> errors);
    void TransferMonitoredItems(OperationContext context, bool sendInitialValues, IList<IMonitoredItem> monitoredItems, IList<bool> processedItems, IList<ServiceResult> errors);
    void SetMonitoringMode(OperationContext context, MonitoringMode monitoringMode, IList<IMonitoredItem> monitoredItems, IList<bool> processedItems, IList<ServiceResult> errors);
}

public interface IMonitoredItem
{
    INodeManager NodeManager { get; }
    Session Session { get; }
    uint Id { get; }
    uint SubscriptionId { get; }
    uint ClientHandle { get; }
    ISubscription SubscriptionCallback { get; set; }
    object ManagerHandle { get; }
    int MonitoredItemType { get; }
    bool IsReadyToPublish { get; }
    bool IsReadyToTrigger { get; set; }
    bool IsResendData { get; }
    void SetupResendDataTrigger();
    MonitoringMode MonitoringMode { get; }
    double SamplingInterval { get; }
    ServiceResult GetCreateResult(out MonitoredItemCreateResult result);
    ServiceResult GetModifyResult(out MonitoredItemModifyResult result);
}

public interface IDataChangeMonitoredItem : IMonitoredItem
{
    DataChangeFilter DataChangeFilter { get; }
    void QueueValue(DataValue value, ServiceResult error);
    bool Publish(OperationContext context, Queue<MonitoredItemNotification> notifications, Queue<DiagnosticInfo> diagnostics);
}

public interface IEventMonitoredItem : IMonitoredItem { }

public interface ISubscription
{
    uint Id { get; }
    void ItemReadyToPublish(IMonitoredItem monitoredItem);
    void ItemNotificationsAvailable(IMonitoredItem monitoredItem);
}

/// <summary>A data change item whose values the node manager pushes in with QueueValue; Publish drains them.</summary>
public class MonitoredItem : IDataChangeMonitoredItem
{
    private readonly object locker = new object();
    private readonly List<DataValue> queue = new List<DataValue>();
    private DataValue last;
    private TimestampsToReturn timestampsToReturn;
    private MonitoringFilter filter;
    private uint queueSize;
    private bool discardOldest;

    public MonitoredItem(IServerInternal server, INodeManager nodeManager, object managerHandle, uint subscriptionId, uint id,
        Session session, ReadValueId itemToMonitor, DiagnosticsMasks diagnosticsMasks, TimestampsToReturn timestampsToReturn,
        MonitoringMode monitoringMode, uint clientHandle, MonitoringFilter originalFilter, MonitoringFilter filterToUse, Range range,
        double samplingInterval, uint queueSize, bool discardOldest, double sourceSamplingInterval)
    {
        NodeManager = nodeManager; ManagerHandle = managerHandle; SubscriptionId = subscriptionId; Id = id; Session = session;
        ItemToMonitor = itemToMonitor; MonitoringMode = monitoringMode;
        ModifyAttributes(diagnosticsMasks, timestampsToReturn, clientHandle, originalFilter, filterToUse, range, samplingInterval, queueSize, discardOldest);
    }

    public INodeManager NodeManager { get; }
    public Session Session { get; }
    public uint Id { get; }
    public uint SubscriptionId { get; }
    public uint ClientHandle { get; private set; }
    public ISubscription SubscriptionCallback { get; set; }
    public object ManagerHandle { get; }
    public ReadValueId ItemToMonitor { get; }
    public int MonitoredItemType => 1;
    public bool IsReadyToPublish { get { lock (locker) return MonitoringMode == MonitoringMode.Reporting && queue.Count > 0; } }
    public bool IsReadyToTrigger { get; set; }
    /// <summary>
    /// Always false, and SetupResendDataTrigger does nothing, so a resend request queues no value
    /// here. The stack's monitored item instead marks the item and sends its last value again.
    /// </summary>
    public bool IsResendData => false;
    public void SetupResendDataTrigger() { }
    public MonitoringMode MonitoringMode { get; private set; }
    public double SamplingInterval { get; private set; }
    public DataChangeFilter DataChangeFilter => filter as DataChangeFilter;

    public ServiceResult ModifyAttributes(DiagnosticsMasks diagnosticsMasks, TimestampsToReturn timestampsToReturn, uint clientHandle,
        MonitoringFilter originalFilter, MonitoringFilter filterToUse, Range range, double samplingInterval, uint queueSize, bool discardOldest)
    {
        lock (locker)
        {
            // The range and diagnostics mask are dropped, so an index range on the item never
            // trims the queued values. The stack applies the index range to each value it queues.
            this.timestampsToReturn = timestampsToReturn; ClientHandle = clientHandle; filter = filterToUse;
            SamplingInterval = samplingInterval; this.queueSize = Math.Max(1, queueSize); this.discardOldest = discardOldest;
            while (queue.Count > this.queueSize) queue.RemoveAt(discardOldest ? 0 : queue.Count - 1);
        }
        return null;
    }

    /// <summary>Sets the mode and returns the previous one; disabling drops the queued values.</summary>
    public MonitoringMode SetMonitoringMode(MonitoringMode monitoringMode)
    {
        MonitoringMode previous;
        bool ready;
        lock (locker)
        {
            previous = MonitoringMode;
            MonitoringMode = monitoringMode;
            if (monitoringMode == MonitoringMode.Disabled) { queue.Clear(); last = null; }
            ready = monitoringMode == MonitoringMode.Reporting && queue.Count > 0;
        }
        if (ready) SubscriptionCallback?.ItemNotificationsAvailable(this);
        return previous;
    }

    public void QueueValue(DataValue value, ServiceResult error)
    {
        lock (locker)
        {
            if (MonitoringMode == MonitoringMode.Disabled) return;
            // The DataChangeFilter set on the item is never consulted, so its trigger and deadband
            // have no effect here. The stack filters queued values by them.
            value = value?.Copy() ?? new DataValue();
            if (ServiceResult.IsBad(error)) value.StatusCode = error.StatusCode;
            // The default data change trigger (status or value): a value equal to the last one queued is dropped.
            if (last != null && last.StatusCode == value.StatusCode && (Equals(last.Value, value.Value) ||
                last.Value is IStructuralEquatable a && a.Equals(value.Value, StructuralComparisons.StructuralEqualityComparer))) return;
            last = value;
            // A full queue drops its oldest value, or (discardOldest false) its newest one.
            if (queue.Count >= queueSize) queue.RemoveAt(discardOldest ? 0 : queue.Count - 1);
            queue.Add(value);
            if (MonitoringMode != MonitoringMode.Reporting) return;
        }
        SubscriptionCallback?.ItemNotificationsAvailable(this);
    }

    public bool Publish(OperationContext context, Queue<MonitoredItemNotification> notifications, Queue<DiagnosticInfo> diagnostics)
    {
        DataValue[] values;
        TimestampsToReturn timestamps;
        uint clientHandle;
        lock (locker)
        {
            values = queue.ToArray();
            queue.Clear();
            timestamps = timestampsToReturn;
            clientHandle = ClientHandle;
        }
        foreach (var value in values)
        {
            if (timestamps == TimestampsToReturn.Server || timestamps == TimestampsToReturn.Neither) value.SourceTimestamp = DateTime.MinValue;
            if (timestamps == TimestampsToReturn.Source || timestamps == TimestampsToReturn.Neither) value.ServerTimestamp = DateTime.MinValue;
            notifications.Enqueue(new MonitoredItemNotification { ClientHandle = clientHandle, Value = value });
            diagnostics.Enqueue(null);
        }
        return false;
    }

    public ServiceResult GetCreateResult(out MonitoredItemCreateResult result)
    {
        lock (locker) result = new MonitoredItemCreateResult { MonitoredItemId = Id, RevisedSamplingInterval = SamplingInterval, RevisedQueueSize = queueSize };
        return null;
    }

    public ServiceResult GetModifyResult(out MonitoredItemModifyResult result)
    {
        lock (locker) result = new MonitoredItemModifyResult { RevisedSamplingInterval = SamplingInterval, RevisedQueueSize = queueSize };
        return null;
    }
}

public enum SessionEventReason { Created, Activated, Impersonating, Closing }
public delegate void SessionEventHandler(Session session, SessionEventReason reason);

public class Session : IDisposable
{
    public Session(OperationContext context, IServerInternal server, X509Certificate2 serverCertificate, NodeId authenticationToken,
        byte[] clientNonce, byte[] serverNonce, string sessionName, ApplicationDescription clientDescription, string endpointUrl,
        X509Certificate2 clientCertificate, double sessionTimeout, uint maxResponseMessageSize, double maxRequestAge,
        int maxBrowseContinuationPoints, int maxHistoryContinuationPoints)
    {
        // Only the name, token, client description and endpoint are kept. The nonces,
        // certificates, timeout and limits are ignored, unlike the stack's Session, which keeps
        // them for later requests.
        Id = new NodeId(Guid.NewGuid(), 1);
        AuthenticationToken = authenticationToken;
        SessionName = sessionName;
        ClientDescription = clientDescription;
        EndpointUrl = endpointUrl;
    }

    public NodeId Id { get; }
    public NodeId AuthenticationToken { get; }
    public string SessionName { get; }
    public ApplicationDescription ClientDescription { get; }
    public string EndpointUrl { get; }

    public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    protected virtual void Dispose(bool disposing) { }
}

public class SessionManager
{
    private readonly IServerInternal server;
    private readonly ApplicationConfiguration configuration;
    private readonly Dictionary<NodeId, Session> sessions = new Dictionary<NodeId, Session>();

    public SessionManager(IServerInternal server, ApplicationConfiguration configuration) { this.server = server; this.configuration = configuration; }

    /// <summary>Raised before a closing session is disposed.</summary>
    public event SessionEventHandler SessionClosing;

    protected virtual Session CreateSession(OperationContext context, IServerInternal server, X509Certificate2 serverCertificate,
        NodeId sessionCookie, byte[] clientNonce, byte[] serverNonce, string sessionName, ApplicationDescription clientDescription,
        string endpointUrl, X509Certificate2 clientCertificate, double sessionTimeout, uint maxResponseMessageSize, int maxRequestAge,
        int maxContinuationPoints) =>
        new Session(context, server, serverCertificate, sessionCookie, clientNonce, serverNonce, sessionName, clientDescription, endpointUrl,
            clientCertificate, sessionTimeout, maxResponseMessageSize, maxRequestAge, maxContinuationPoints, maxContinuationPoints);

    internal Session CreateSession(string sessionName, ApplicationDescription clientDescription, string endpointUrl,
        X509Certificate2 clientCertificate, double sessionTimeout)
    {
        var session = CreateSession(new OperationContext(null), server, null, new NodeId(Guid.NewGuid(), 0), RandomNumberGenerator.GetBytes(32),
            RandomNumberGenerator.GetBytes(32), sessionName, clientDescription, endpointUrl, clientCertificate, sessionTimeout, 4 * 1024 * 1024,
            configuration.ServerConfiguration.MaxRequestAge, configuration.ServerConfiguration.MaxBrowseContinuationPoints);
        lock (sessions) sessions[session.Id] = session;
        return session;
    }

    internal bool IsOpen(Session session) { lock (sessions) return session != null && sessions.ContainsKey(session.Id); }
    internal Session[] GetSessions() { lock (sessions) return sessions.Values.ToArray(); }

    internal void CloseSession(Session session)
    {
        lock (sessions) if (!sessions.Remove(session.Id)) return;
        try { SessionClosing?.Invoke(session, SessionEventReason.Closing); }
        finally { session.Dispose(); }
    }
}

/// <summary>Routes the services to the node managers and answers for the core nodes (namespace 0).</summary>
public class MasterNodeManager
{
    private sealed record CoreNode(NodeClass NodeClass, string Name, NodeId TypeDefinition, Func<object> Value = null);

    private readonly IServerInternal server;
    private readonly INodeManager[] nodeManagers;
    private readonly Dictionary<NodeId, CoreNode> core;
    private readonly Dictionary<NodeId, IList<IReference>> references = new Dictionary<NodeId, IList<IReference>>();
    private readonly DateTime startTime = DateTime.UtcNow;

    public MasterNodeManager(IServerInternal server, ApplicationConfiguration configuration, string dynamicNamespaceUri, params INodeManager[] additionalManagers)
    {
        this.server = server;
        nodeManagers = additionalManagers ?? [];
        if (dynamicNamespaceUri != null) server.NamespaceUris.GetIndexOrAppend(dynamicNamespaceUri);
        core = new Dictionary<NodeId, CoreNode>
        {
            [ObjectIds.ObjectsFolder] = new(NodeClass.Object, "Objects", ObjectTypeIds.FolderType),
            [VariableIds.Server_NamespaceArray] = new(NodeClass.Variable, "NamespaceArray", VariableTypeIds.PropertyType, () => server.NamespaceUris.ToArray()),
            [VariableIds.Server_ServerStatus] = new(NodeClass.Variable, "ServerStatus", VariableTypeIds.ServerStatusType,
                () => new ExtensionObject(new ServerStatusDataType { StartTime = startTime, CurrentTime = DateTime.UtcNow })),
            [VariableIds.Server_ServerStatus_CurrentTime] = new(NodeClass.Variable, "CurrentTime", VariableTypeIds.BaseDataVariableType, () => DateTime.UtcNow),
            [ObjectTypeIds.BaseObjectType] = new(NodeClass.ObjectType, "BaseObjectType", null),
            [ObjectTypeIds.FolderType] = new(NodeClass.ObjectType, "FolderType", null),
        };
        foreach (var (id, name) in new[] { (VariableTypeIds.BaseDataVariableType, "BaseDataVariableType"), (VariableTypeIds.PropertyType, "PropertyType"),
            (VariableTypeIds.ServerStatusType, "ServerStatusType"), (VariableTypeIds.AnalogItemType, "AnalogItemType"),
            (VariableTypeIds.MultiStateDiscreteType, "MultiStateDiscreteType") })
            core[id] = new(NodeClass.VariableType, name, null);
    }

    internal void Startup()
    {
        foreach (var m in nodeManagers) m.CreateAddressSpace(references);
    }

    internal void Shutdown()
    {
        foreach (var m in nodeManagers) m.DeleteAddressSpace();
    }

    private static List<T> Nulls<T>(int count) => Enumerable.Repeat(default(T), count).ToList();

    private INodeManager Owner(NodeId id)
    {
        var uri = id == null ? null : server.NamespaceUris.GetString(id.NamespaceIndex);
        return uri == null ? null : nodeManagers.FirstOrDefault(m => m.NamespaceUris.Contains(uri));
    }

    internal StatusCode Browse(OperationContext context, NodeId nodeId, BrowseDirection direction, NodeId referenceTypeId, bool includeSubtypes,
        BrowseResultMask resultMask, IList<ReferenceDescription> result)
    {
        bool Meets(NodeId type, bool inverse) => (inverse ? direction != BrowseDirection.Forward : direction != BrowseDirection.Inverse) &&
            (NodeId.IsNull(referenceTypeId) || (includeSubtypes ? server.TypeTree.IsTypeOf(type, referenceTypeId) : type == referenceTypeId));
        if (nodeId == null) return StatusCodes.BadNodeIdInvalid;
        if (core.TryGetValue(nodeId, out var node))
        {
            if (node.TypeDefinition != null && Meets(ReferenceTypeIds.HasTypeDefinition, false))
                result.Add(new ReferenceDescription { ReferenceTypeId = ReferenceTypeIds.HasTypeDefinition, IsForward = true, NodeId = node.TypeDefinition, Unfiltered = true });
        }
        else
        {
            var owner = Owner(nodeId);
            var handle = owner?.GetManagerHandle(nodeId);
            if (handle == null) return StatusCodes.BadNodeIdUnknown;
            var cp = new ContinuationPoint
            {
                NodeToBrowse = handle, ReferenceTypeId = referenceTypeId, BrowseDirection = direction, IncludeSubtypes = includeSubtypes,
                ResultMask = resultMask, TargetAttributesRequired = true,
            };
            owner.Browse(context, ref cp, result);
        }
        if (references.TryGetValue(nodeId, out var external))
            foreach (var r in external.Where(r => Meets(r.ReferenceTypeId, r.IsInverse)))
                result.Add(new ReferenceDescription { ReferenceTypeId = r.ReferenceTypeId, IsForward = !r.IsInverse, NodeId = r.TargetId, Unfiltered = true });
        foreach (var rd in result.Where(r => r.Unfiltered))
        {
            // Targets given by id only get their class, names and type definition here.
            var id = rd.NodeId.ToNodeId(server.NamespaceUris);
            if (id != null && core.TryGetValue(id, out var target))
            {
                rd.NodeClass = target.NodeClass; rd.BrowseName = target.Name; rd.DisplayName = target.Name; rd.TypeDefinition = target.TypeDefinition;
            }
            else if (Owner(id) is { } owner && owner.GetManagerHandle(id) is { } h && owner.GetNodeMetadata(context, h, resultMask) is { } md)
            {
                rd.NodeClass = md.NodeClass; rd.BrowseName = md.BrowseName; rd.DisplayName = md.DisplayName; rd.TypeDefinition = md.TypeDefinition;
            }
            rd.Unfiltered = false;
        }
        return StatusCodes.Good;
    }

    internal void Read(OperationContext context, double maxAge, IList<ReadValueId> nodesToRead, out List<DataValue> values, out List<ServiceResult> errors)
    {
        values = Nulls<DataValue>(nodesToRead.Count);
        errors = Nulls<ServiceResult>(nodesToRead.Count);
        for (var i = 0; i < nodesToRead.Count; i++)
        {
            var r = nodesToRead[i];
            r.Processed = r.NodeId == null || core.ContainsKey(r.NodeId);
            if (r.NodeId == null) errors[i] = StatusCodes.BadNodeIdInvalid;
            else if (r.Processed)
            {
                errors[i] = ReadCore(r.NodeId, r.AttributeId, out var v);
                values[i] = v;
            }
        }
        foreach (var m in nodeManagers) m.Read(context, maxAge, nodesToRead, values, errors);
        for (var i = 0; i < nodesToRead.Count; i++)
        {
            if (!nodesToRead[i].Processed) errors[i] = StatusCodes.BadNodeIdUnknown;
            if (ServiceResult.IsBad(errors[i])) values[i] = new DataValue(errors[i].StatusCode);
            values[i] ??= new DataValue();
        }
    }

    private ServiceResult ReadCore(NodeId id, uint attributeId, out DataValue value)
    {
        var node = core[id];
        var now = DateTime.UtcNow;
        object v = attributeId switch
        {
            Attributes.NodeId => id,
            Attributes.NodeClass => node.NodeClass,
            Attributes.BrowseName => new QualifiedName(node.Name),
            Attributes.DisplayName => new LocalizedText(node.Name),
            Attributes.Value when node.Value != null => node.Value(),
            _ => null,
        };
        value = new DataValue(new Variant(v), StatusCodes.Good, now, now);
        return v == null ? new ServiceResult(StatusCodes.BadAttributeIdInvalid) : null;
    }

    internal List<ServiceResult> Write(OperationContext context, IList<WriteValue> nodesToWrite)
    {
        var errors = Nulls<ServiceResult>(nodesToWrite.Count);
        for (var i = 0; i < nodesToWrite.Count; i++)
        {
            var w = nodesToWrite[i];
            w.Processed = w.NodeId == null || core.ContainsKey(w.NodeId);
            if (w.Processed) errors[i] = w.NodeId == null ? StatusCodes.BadNodeIdInvalid : StatusCodes.BadNotWritable;
        }
        foreach (var m in nodeManagers) m.Write(context, nodesToWrite, errors);
        for (var i = 0; i < nodesToWrite.Count; i++)
            if (!nodesToWrite[i].Processed) errors[i] = StatusCodes.BadNodeIdUnknown;
        return errors;
    }

    internal List<HistoryReadResult> HistoryRead(OperationContext context, HistoryReadDetails details, TimestampsToReturn timestampsToReturn,
        bool releaseContinuationPoints, IList<HistoryReadValueId> nodesToRead)
    {
        var results = Nulls<HistoryReadResult>(nodesToRead.Count);
        var errors = Nulls<ServiceResult>(nodesToRead.Count);
        for (var i = 0; i < nodesToRead.Count; i++)
        {
            var r = nodesToRead[i];
            r.Processed = r.NodeId == null || core.ContainsKey(r.NodeId);
            if (r.Processed) errors[i] = r.NodeId == null ? StatusCodes.BadNodeIdInvalid : StatusCodes.BadNotReadable;
        }
        foreach (var m in nodeManagers) m.HistoryRead(context, details, timestampsToReturn, releaseContinuationPoints, nodesToRead, results, errors);
        for (var i = 0; i < nodesToRead.Count; i++)
        {
            results[i] ??= new HistoryReadResult();
            if (!nodesToRead[i].Processed) results[i].StatusCode = StatusCodes.BadNodeIdUnknown;
            else if (ServiceResult.IsBad(errors[i])) results[i].StatusCode = errors[i].StatusCode;
        }
        return results;
    }

    internal void CreateMonitoredItems(OperationContext context, uint subscriptionId, double publishingInterval, TimestampsToReturn timestampsToReturn,
        IList<MonitoredItemCreateRequest> itemsToCreate, IList<ServiceResult> errors, IList<IMonitoredItem> monitoredItems, ref long globalIdCounter)
    {
        for (var i = 0; i < itemsToCreate.Count; i++)
        {
            var id = itemsToCreate[i].ItemToMonitor?.NodeId;
            itemsToCreate[i].Processed = id == null || core.ContainsKey(id);
            if (itemsToCreate[i].Processed) errors[i] = id == null ? StatusCodes.BadNodeIdInvalid : StatusCodes.BadNotSupported;
        }
        var filterErrors = Nulls<MonitoringFilterResult>(itemsToCreate.Count);
        foreach (var m in nodeManagers)
            m.CreateMonitoredItems(context, subscriptionId, publishingInterval, timestampsToReturn, itemsToCreate, errors, filterErrors, monitoredItems, ref globalIdCounter);
        for (var i = 0; i < itemsToCreate.Count; i++)
            if (!itemsToCreate[i].Processed) errors[i] = StatusCodes.BadNodeIdUnknown;
    }

    internal void ModifyMonitoredItems(OperationContext context, TimestampsToReturn timestampsToReturn, IList<IMonitoredItem> monitoredItems,
        IList<MonitoredItemModifyRequest> itemsToModify, IList<ServiceResult> errors)
    {
        var filterErrors = Nulls<MonitoringFilterResult>(itemsToModify.Count);
        foreach (var m in nodeManagers) m.ModifyMonitoredItems(context, timestampsToReturn, monitoredItems, itemsToModify, errors, filterErrors);
        for (var i = 0; i < itemsToModify.Count; i++)
            if (!itemsToModify[i].Processed) errors[i] = StatusCodes.BadMonitoredItemIdInvalid;
    }

    internal void SetMonitoringMode(OperationContext context, MonitoringMode mode, IList<IMonitoredItem> monitoredItems, IList<bool> processed, IList<ServiceResult> errors)
    {
        foreach (var m in nodeManagers) m.SetMonitoringMode(context, mode, monitoredItems, processed, errors);
        for (var i = 0; i < processed.Count; i++)
            if (!processed[i]) errors[i] = StatusCodes.BadMonitoredItemIdInvalid;
    }

    internal void DeleteMonitoredItems(OperationContext context, IList<IMonitoredItem> monitoredItems, IList<bool> processed, IList<ServiceResult> errors)
    {
        foreach (var m in nodeManagers) m.DeleteMonitoredItems(context, monitoredItems, processed, errors);
        for (var i = 0; i < processed.Count; i++)
            if (!processed[i]) errors[i] = StatusCodes.BadMonitoredItemIdInvalid;
    }
}

/// <summary>The monitored items of one subscription; Publish drains the items that are ready.</summary>
internal sealed class Subscription : ISubscription
{
    private readonly ManualResetEventSlim ready = new ManualResetEventSlim(false);
    public readonly Dictionary<uint, IMonitoredItem> Items = new Dictionary<uint, IMonitoredItem>();
    public Subscription(uint id, Session session, double publishingInterval) { Id = id; Session = session; PublishingInterval = publishingInterval; }
    public uint Id { get; }
    public Session Session { get; }
    public double PublishingInterval { get; }
    public void ItemReadyToPublish(IMonitoredItem monitoredItem) => ready.Set();
    public void ItemNotificationsAvailable(IMonitoredItem monitoredItem) => ready.Set();

    public IMonitoredItem[] Find(IList<uint> ids) { lock (Items) return ids.Select(id => Items.GetValueOrDefault(id)).ToArray(); }

    public List<MonitoredItemNotification> Publish(OperationContext context, int timeout)
    {
        IMonitoredItem[] items;
        lock (Items) items = Items.Values.ToArray();
        if (!items.Any(i => i.IsReadyToPublish)) ready.Wait(timeout);
        ready.Reset();
        var notifications = new Queue<MonitoredItemNotification>();
        var diagnostics = new Queue<DiagnosticInfo>();
        lock (Items) items = Items.Values.ToArray();
        foreach (var item in items)
            if (item.IsReadyToPublish && item is IDataChangeMonitoredItem d) d.Publish(context, notifications, diagnostics);
        return notifications.ToList();
    }
}

public class StandardServer : IDisposable
{
    private static readonly Dictionary<string, StandardServer> endpoints = new Dictionary<string, StandardServer>();

    private sealed class ServerInternal : IServerInternal
    {
        public NamespaceTable NamespaceUris { get; init; }
        public TypeTable TypeTree { get; } = new TypeTable();
    }

    private ApplicationConfiguration configuration;
    private ServerInternal internalData;
    private MasterNodeManager master;
    private SessionManager sessionManager;
    private readonly Dictionary<uint, Subscription> subscriptions = new Dictionary<uint, Subscription>();
    private long subscriptionCounter, monitoredItemCounter;

    public StandardServer() { }

    protected virtual MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration) =>
        new MasterNodeManager(server, configuration, null);

    protected virtual SessionManager CreateSessionManager(IServerInternal server, ApplicationConfiguration configuration) =>
        new SessionManager(server, configuration);

    public void Start(ApplicationConfiguration configuration)
    {
        var keys = configuration.ServerConfiguration.BaseAddresses.Select(Key).ToList();
        lock (endpoints)
            if (keys.FirstOrDefault(k => endpoints.TryGetValue(k, out var s) && s != this) is { } used)
                throw new ServiceResultException(StatusCodes.BadConfigurationError, "Address already in use: " + used);
        this.configuration = configuration;
        internalData = new ServerInternal
        {
            NamespaceUris = new NamespaceTable("http://opcfoundation.org/UA/", configuration.ApplicationUri ?? "urn:" + configuration.ApplicationName)
        };
        var newMaster = CreateMasterNodeManager(internalData, configuration);
        sessionManager = CreateSessionManager(internalData, configuration);
        sessionManager.SessionClosing += OnSessionClosing;
        newMaster.Startup();
        master = newMaster;
        lock (endpoints) foreach (var k in keys) endpoints[k] = this;
        Utils.LogInfo("Server started: {0}", string.Join(", ", configuration.ServerConfiguration.BaseAddresses));
    }

    public void Stop()
    {
        lock (endpoints) foreach (var k in endpoints.Where(p => p.Value == this).Select(p => p.Key).ToList()) endpoints.Remove(k);
        if (sessionManager != null) foreach (var s in sessionManager.GetSessions()) sessionManager.CloseSession(s);
        master?.Shutdown();
        master = null;
    }

    public void Dispose() => Stop();

    /// <summary>scheme://host:port/path, with the local host's names (localhost, loopback, own host name) made one.</summary>
    internal static string Key(string url)
    {
        var u = new Uri(url);
        var host = u.Host.Trim('[', ']').ToLowerInvariant();
        if (host == "localhost" || (IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip)) || host == Dns.GetHostName().ToLowerInvariant())
            host = "localhost";
        return $"{u.Scheme}://{host}:{(u.Port > 0 ? u.Port : 4840)}{u.AbsolutePath.TrimEnd('/')}";
    }

    internal static StandardServer Find(string url)
    {
        lock (endpoints) return endpoints.GetValueOrDefault(Key(url));
    }

    private void OnSessionClosing(Session session, SessionEventReason reason)
    {
        List<Subscription> owned;
        lock (subscriptions) owned = subscriptions.Values.Where(s => s.Session == session).ToList();
        foreach (var s in owned)
        {
            try { DeleteSubscription(new OperationContext(session), s); }
            catch (Exception e) { Utils.LogError(e, "Deleting subscription {0} failed.", s.Id); }
        }
    }

    private T Call<T>(Session session, Func<OperationContext, T> service)
    {
        if (master == null) throw new ServiceResultException(StatusCodes.BadServerHalted);
        if (!sessionManager.IsOpen(session)) throw new ServiceResultException(StatusCodes.BadSessionIdInvalid);
        try { return service(new OperationContext(session)); }
        catch (ServiceResultException) { throw; }
        catch (Exception e) { throw new ServiceResultException(e, StatusCodes.BadInternalError); }
    }

    private Subscription GetSubscription(Session session, uint id)
    {
        lock (subscriptions)
            return subscriptions.TryGetValue(id, out var s) && s.Session == session ? s : throw new ServiceResultException(StatusCodes.BadSubscriptionIdInvalid);
    }

    internal string ApplicationName => configuration?.ApplicationName;
    internal NamespaceTable NamespaceUris => internalData?.NamespaceUris;

    internal bool IsOpen(Session session) => master != null && sessionManager.IsOpen(session);

    internal Session CreateSession(string sessionName, ApplicationDescription clientDescription, string endpointUrl, X509Certificate2 clientCertificate, double timeout)
    {
        if (master == null) throw new ServiceResultException(StatusCodes.BadServerHalted);
        return sessionManager.CreateSession(sessionName, clientDescription, endpointUrl, clientCertificate, timeout);
    }

    internal void CloseSession(Session session) => sessionManager?.CloseSession(session);

    internal ReferenceDescriptionCollection Browse(Session session, NodeId nodeId, BrowseDirection direction, NodeId referenceTypeId, bool includeSubtypes) =>
        Call(session, c =>
        {
            var result = new ReferenceDescriptionCollection();
            var status = master.Browse(c, nodeId, direction, referenceTypeId, includeSubtypes, BrowseResultMask.All, result);
            return StatusCode.IsBad(status) ? throw new ServiceResultException(status.Code) : result;
        });

    internal List<DataValue> Read(Session session, double maxAge, IList<ReadValueId> nodesToRead) =>
        Call(session, c => { master.Read(c, maxAge, nodesToRead, out var values, out _); return values; });

    internal List<ServiceResult> Write(Session session, IList<WriteValue> nodesToWrite) => Call(session, c => master.Write(c, nodesToWrite));

    internal List<HistoryReadResult> HistoryRead(Session session, HistoryReadDetails details, TimestampsToReturn timestampsToReturn,
        bool releaseContinuationPoints, IList<HistoryReadValueId> nodesToRead) =>
        Call(session, c => master.HistoryRead(c, details, timestampsToReturn, releaseContinuationPoints, nodesToRead));

    internal uint CreateSubscription(Session session, double publishingInterval) => Call(session, c =>
    {
        var s = new Subscription((uint)Interlocked.Increment(ref subscriptionCounter), session, publishingInterval);
        lock (subscriptions) subscriptions[s.Id] = s;
        return s.Id;
    });

    internal List<MonitoredItemCreateResult> CreateMonitoredItems(Session session, uint subscriptionId, TimestampsToReturn timestampsToReturn,
        IList<MonitoredItemCreateRequest> itemsToCreate) => Call(session, c =>
    {
        var s = GetSubscription(session, subscriptionId);
        var errors = new ServiceResult[itemsToCreate.Count];
        var items = new IMonitoredItem[itemsToCreate.Count];
        master.CreateMonitoredItems(c, s.Id, s.PublishingInterval, timestampsToReturn, itemsToCreate, errors, items, ref monitoredItemCounter);
        return items.Select((item, i) =>
        {
            if (ServiceResult.IsBad(errors[i]) || item == null)
                return new MonitoredItemCreateResult { StatusCode = errors[i]?.StatusCode ?? StatusCodes.BadInternalError };
            item.SubscriptionCallback = s;
            lock (s.Items) s.Items[item.Id] = item;
            var error = item.GetCreateResult(out var result);
            if (error != null) result.StatusCode = error.StatusCode;
            return result;
        }).ToList();
    });

    internal List<MonitoredItemModifyResult> ModifyMonitoredItems(Session session, uint subscriptionId, TimestampsToReturn timestampsToReturn,
        IList<MonitoredItemModifyRequest> itemsToModify) => Call(session, c =>
    {
        var items = GetSubscription(session, subscriptionId).Find(itemsToModify.Select(m => m.MonitoredItemId).ToList());
        var errors = new ServiceResult[items.Length];
        for (var i = 0; i < items.Length; i++)
        {
            itemsToModify[i].Processed = items[i] == null;
            if (items[i] == null) errors[i] = StatusCodes.BadMonitoredItemIdInvalid;
        }
        master.ModifyMonitoredItems(c, timestampsToReturn, items, itemsToModify, errors);
        return items.Select((item, i) =>
        {
            if (ServiceResult.IsBad(errors[i])) return new MonitoredItemModifyResult { StatusCode = errors[i].StatusCode };
            var error = item.GetModifyResult(out var result);
            if (error != null) result.StatusCode = error.StatusCode;
            return result;
        }).ToList();
    });

    internal ServiceResult[] SetMonitoringMode(Session session, uint subscriptionId, MonitoringMode mode, IList<uint> ids) => Call(session, c =>
    {
        var items = GetSubscription(session, subscriptionId).Find(ids);
        var errors = items.Select(i => i == null ? new ServiceResult(StatusCodes.BadMonitoredItemIdInvalid) : null).ToArray();
        master.SetMonitoringMode(c, mode, items, items.Select(i => i == null).ToArray(), errors);
        return errors;
    });

    internal ServiceResult[] DeleteMonitoredItems(Session session, uint subscriptionId, IList<uint> ids) =>
        Call(session, c => DeleteItems(c, GetSubscription(session, subscriptionId), ids));

    private ServiceResult[] DeleteItems(OperationContext context, Subscription s, IList<uint> ids)
    {
        var items = s.Find(ids);
        var errors = items.Select(i => i == null ? new ServiceResult(StatusCodes.BadMonitoredItemIdInvalid) : null).ToArray();
        master.DeleteMonitoredItems(context, items, items.Select(i => i == null).ToArray(), errors);
        lock (s.Items) foreach (var id in ids) s.Items.Remove(id);
        return errors;
    }

    private void DeleteSubscription(OperationContext context, Subscription s)
    {
        lock (subscriptions) subscriptions.Remove(s.Id);
        uint[] ids;
        lock (s.Items) ids = s.Items.Keys.ToArray();
        if (ids.Length > 0 && master != null) DeleteItems(context, s, ids);
    }

    internal List<MonitoredItemNotification> Publish(Session session, uint subscriptionId, int timeout) =>
        Call(session, c => GetSubscription(session, subscriptionId).Publish(c, timeout));
}
