/*
 * Publishes a browsable OPC DA/HDA source as OPC UA nodes and answers the UA browse, read, write,
 * history and subscription services for them. Branches and items get string NodeIds equal to their
 * full names, DA properties append ":" and the property id, and derived UA properties append ":u"
 * and a name; ParseNodeId turns any such NodeId back into a ManagerHandle, which every service
 * then works from. Names, children and properties come from IOpcBrowser, while values, writes and
 * history come from asynchronous IOpcDataSource2 calls that each batch awaits with a counter under
 * a lock. Monitored items with an AggregateFilter go to the session's HdaServerState, and all
 * others become SDK MonitoredItems whose SourceHandle links them to a DaItem in a per-session,
 * per-rate DA group. Every service casts the session to CustomSession and claims only unprocessed
 * requests in this manager's namespace.
 */
using System.Collections;
using System.Configuration;
using TorteBex.Library;
using TorteBex.Library.Calculations;
using Opc.Ua;
using Opc.Ua.Server;
using Range = Opc.Ua.Range;

namespace Dormevan.Opc.Ua;

/// <summary>
///     Exposes the items and properties of an OPC DA/HDA data source as nodes of the UA address space.
/// </summary>
internal class NodeManager: INodeManager
{
    /// <summary>
    /// Server supplied at construction; its namespace table gives namespaceIndex and its TypeTree
    /// answers reference subtype checks in IsTypeOf.
    /// </summary>
    private IServerInternal server;
    /// <summary>
    /// Read once in the constructor; when false, Trace does nothing.
    /// </summary>
    private bool IsLoggingEnabled;
    /// <summary>
    /// Source of node names, children, properties and full-name lookups for every NodeId this
    /// manager builds or parses.
    /// </summary>
    private IOpcBrowser browser;
    /// <summary>
    /// Browser node shown as the "Root" folder; it is compared by reference and always gets the
    /// NodeId string "$Root" instead of its full name.
    /// </summary>
    private object rootNode;
    /// <summary>
    /// Performs the item reads, writes, history reads and advising, keyed by the item handles that
    /// FindItem returns.
    /// </summary>
    private IOpcDataSource2 dataSource;
    private const string namespaceUri = "http://ua-server.example/UA/";
    /// <summary>
    /// Index of namespaceUri in the server's table; every request is matched against it before this
    /// manager claims it.
    /// </summary>
    private ushort namespaceIndex;
    /// <summary>
    /// Guards finding or creating a session's DA group, so each rate gets one group per session.
    /// </summary>
    private Monitor daGroups_locker = new Monitor();

    /// <summary>
    /// Registers the namespace, adding it if absent, so NodeIds built later carry the right index.
    /// </summary>
    public NodeManager(IServerInternal server, IOpcBrowser browser, object rootNode, IOpcDataSource2 dataSource)
    {
        this.server = server;
        this.browser = browser;
        this.rootNode = rootNode;
        this.dataSource = dataSource;
        namespaceIndex = server.NamespaceUris.GetIndexOrAppend(namespaceUri);
        // Logging turns on only for the exact, case-sensitive setting "true"; a missing setting
        // gives null, which compares unequal, so logging stays off.
        IsLoggingEnabled = string.CompareOrdinal(ConfigurationManager.AppSettings["UaServer.IsLoggingEnabled"], "true") == 0;
    }

    /// <summary>
    /// Formats and writes a trace message only when logging is enabled, so the arguments are still
    /// evaluated by callers even when nothing is written.
    /// </summary>
    private void Trace(string messageFormat, params object[] formatArgs)
    {
        if (IsLoggingEnabled)
        {
            TraceHlp3.Trace(1, this, messageFormat, formatArgs);
        }
    }

    //=============================================================================
    // Implementation of INodeManager

    public void AddReferences(IDictionary<NodeId, IList<IReference>> references)
    {
        // Adds nothing to other managers' nodes; the only link into the rest of the address space
        // is the one made in CreateAddressSpace.
        Trace("AddReferences");
    }

    /// <summary>
    /// Returns every matching reference in one pass and clears the continuation point, so clients
    /// never get a paged result from this manager.
    /// </summary>
    public void Browse(
        OperationContext context,
        ref ContinuationPoint continuationPoint,
        IList<ReferenceDescription> references)
    {
        // The node to browse is assumed to be a ManagerHandle produced by this manager; it is
        // dereferenced without a null check.
        var managerHandle = continuationPoint.NodeToBrowse as ManagerHandle;
        Trace("Browse {0} {1}", continuationPoint.ReferenceTypeId != null
            ? ReferenceTypes.GetBrowseName((uint)continuationPoint.ReferenceTypeId.Identifier)
            : "All", managerHandle.NodeKind);
        var resultMask = continuationPoint.ResultMask;

        // Only forward references are exposed, so an inverse-only browse returns an empty list.
        if (continuationPoint.BrowseDirection != BrowseDirection.Inverse)
        {
            // Every node, including properties, reports its type definition, taken from the same
            // metadata used for attribute reads.
            if (MeetsFilter(continuationPoint, ReferenceTypeIds.HasTypeDefinition, false))
            {
                var metadata = GetNodeMetadata(context, managerHandle, resultMask);
                references.Add(new ReferenceDescription
                {
                    NodeId = (ExpandedNodeId)metadata.TypeDefinition,
                    ReferenceTypeId = ReferenceTypeIds.HasTypeDefinition,
                    IsForward = true,
                    Unfiltered = continuationPoint.TargetAttributesRequired,
                });
            }

            // Only branches and items have children; property nodes end after their type
            // definition reference.
            switch (managerHandle.NodeKind)
            {
                case NodeKind.Branch:
                case NodeKind.Item:
                    {
                        var node = managerHandle.Node;

                        if (MeetsFilter(continuationPoint, ReferenceTypeIds.Organizes, false))
                        {
                            // Each child gets a full handle and metadata, so browsing an
                            // item-heavy branch calls FindItem and the property lookups once per
                            // child.
                            var childReferences = browser.GetNodeChildren(node)
                                .Cast<object>()
                                .Select(childNode =>
                                {
                                    var childHandle = GetItemOrBranchHandle(childNode);
                                    var metadata = GetNodeMetadata(context, childHandle, resultMask);
                                    return new ReferenceDescription
                                    {
                                        NodeId = (ExpandedNodeId)metadata.NodeId,
                                        NodeClass = metadata.NodeClass,
                                        BrowseName = metadata.BrowseName,
                                        DisplayName = metadata.DisplayName,
                                        TypeDefinition = metadata.TypeDefinition,
                                        ReferenceTypeId = ReferenceTypeIds.Organizes,
                                        IsForward = true,
                                    };
                                });
                            references.AddRange(childReferences);
                        }

                        // DA properties and the UA properties derived from them are listed only
                        // under items, never under branches.
                        if (MeetsFilter(continuationPoint, ReferenceTypeIds.HasProperty, false) &&
                            managerHandle.NodeKind == NodeKind.Item)
                        {
                            //adding DA properties
                            var properties = browser.GetItemProperties(node);
                            // DA property NodeIds are "fullName:propertyId", which ParseNodeId
                            // later splits at the last colon.
                            var childReferences = properties.Select(property =>
                            {
                                var propertyHandle = GetPropertyHandle(node, property);
                                var metadata = GetNodeMetadata(context, propertyHandle, resultMask);
                                return new ReferenceDescription
                                {
                                    NodeId = metadata.NodeId,
                                    NodeClass = metadata.NodeClass,
                                    BrowseName = metadata.BrowseName,
                                    DisplayName = metadata.DisplayName,
                                    TypeDefinition = metadata.TypeDefinition,
                                    ReferenceTypeId = ReferenceTypeIds.HasProperty,
                                    IsForward = true,
                                };
                            });
                            references.AddRange(childReferences);

                            //adding UA properties
                            var uaChildReferences = properties
                                .Select(property =>
                                {
                                    // Only the DA ids listed in GetUaPropertyForDaProperty yield a
                                    // UA property; others return null and are filtered out below.
                                    var uaPropertyName = GetUaPropertyForDaProperty(property.PropertyId);
                                    if (uaPropertyName == null) return null;
                                    var propertyHandle = GetUaPropertyHandle(node, uaPropertyName);
                                    var metadata = GetNodeMetadata(context, propertyHandle, resultMask);
                                    return new ReferenceDescription
                                    {
                                        NodeId = metadata.NodeId,
                                        NodeClass = metadata.NodeClass,
                                        BrowseName = metadata.BrowseName,
                                        DisplayName = metadata.DisplayName,
                                        TypeDefinition = metadata.TypeDefinition,
                                        ReferenceTypeId = ReferenceTypeIds.HasProperty,
                                        IsForward = true,
                                    };
                                })
                                .Where(r => r != null);
                            references.AddRange(uaChildReferences);
                        }
                    }

                    break;
            }
        }

        // Null tells the SDK that no continuation point is held, so no further BrowseNext is
        // expected.
        continuationPoint = null;
    }

    /// <summary>
    /// Decides whether a reference of the given type and direction passes the browse request:
    /// direction first, then the type check in IsTypeOf. Here isInverse is always passed as false,
    /// so a request for Inverse direction rejects everything and Forward or Both accept.
    /// </summary>
    private bool MeetsFilter(ContinuationPoint continuationPoint, NodeId referenceTypeId, bool isInverse)
    {
        if (isInverse)
        {
            if (continuationPoint.BrowseDirection == BrowseDirection.Forward) return false;
        }
        else
        {
            if (continuationPoint.BrowseDirection == BrowseDirection.Inverse) return false;
        }

        // A request without a reference type accepts all types; see IsTypeOf.
        return IsTypeOf(referenceTypeId, continuationPoint.ReferenceTypeId, continuationPoint.IncludeSubtypes);
    }


    /// <summary>
    /// A null supertype matches everything; with includeSubtypes the server type tree is asked,
    /// otherwise only the exact id matches, so Organizes fails an exact HierarchicalReferences
    /// filter but passes it with subtypes.
    /// </summary>
    private bool IsTypeOf(NodeId subTypeId, NodeId superTypeId, bool includeSubtypes)
    {
        if (NodeId.IsNull(superTypeId)) return true;
        if (includeSubtypes)
            return server.TypeTree.IsTypeOf(subTypeId, superTypeId);
        return subTypeId == superTypeId;
    }


    public void Call(
        OperationContext context,
        IList<CallMethodRequest> methodsToCall,
        IList<CallMethodResult> results,
        IList<ServiceResult> errors)
    {
        // Method calls, condition refresh, event subscription, transfer, history update and
        // reference deletion are not implemented and throw NotSupportedException to the server
        // stack.
        throw new NotSupportedException();
    }

    public ServiceResult ConditionRefresh(OperationContext context, IList<IEventMonitoredItem> monitoredItems)
    {
        throw new NotSupportedException();
    }

    public void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences)
    {
        // Creates no nodes in memory; nodes exist only as handles built on demand from the
        // browser.
        Trace("CreateAddressSpace");

        //makes add of "root node" to ObjectsFolder
        var references = externalReferences.FindObject(ObjectIds.ObjectsFolder);
        // Another manager may already have registered references from ObjectsFolder, so the list
        // is reused when present.
        if (references == null)
        {
            externalReferences[ObjectIds.ObjectsFolder] = references = new List<IReference>();
        }

        // This single forward Organizes reference from ObjectsFolder to "$Root" is what makes the
        // whole tree reachable from the standard Objects folder.
        references.Add(new ReferenceNode
        {
            ReferenceTypeId = ReferenceTypeIds.Organizes,
            TargetId = (ExpandedNodeId)GetNodeId(GetItemOrBranchHandle(rootNode)),
            IsInverse = false,
        });
    }

    public void CreateMonitoredItems(
        OperationContext context,
        uint subscriptionId,
        double publishingInterval,
        TimestampsToReturn timestampsToReturn,
        IList<MonitoredItemCreateRequest> itemsToCreate,
        IList<ServiceResult> errors,
        IList<MonitoringFilterResult> filterErrors,
        IList<IMonitoredItem> monitoredItems,
        ref long globalIdCounter)
    {
        // Requests for other namespaces or already processed by another manager are left untouched
        // for other node managers.
        Trace("CreateMonitoredItems ({0} items)", itemsToCreate.Count);
        for (var i = 0; i < itemsToCreate.Count; i++)
        {
            var createItem = itemsToCreate[i];
            if (createItem.Processed) continue;
            if (createItem.ItemToMonitor.NodeId.NamespaceIndex != namespaceIndex) continue;
            // The item is claimed before creation, so an exception below reports BadInternalError
            // for it here instead of letting another manager try it.
            createItem.Processed = true;
            try
            {
                // errors[i] and monitoredItems[i] are written at the request's own index, keeping
                // results aligned with itemsToCreate.
                errors[i] = CreateMonitoredItem(
                    context, subscriptionId, publishingInterval, timestampsToReturn, createItem, ref globalIdCounter, out var monitoredItem);
                monitoredItems[i] = monitoredItem;
            }
            catch (Exception e)
            {
                TraceHlp2.WriteException(e);
                errors[i] = new ServiceResult(StatusCodes.BadInternalError, e);
            }
        }
    }

    private ServiceResult CreateMonitoredItem(
        OperationContext context,
        uint subscriptionId,
        double publishingInterval,
        TimestampsToReturn timestampsToReturn,
        MonitoredItemCreateRequest itemToCreate,
        ref long globalIdCounter,
        out IMonitoredItem monitoredItem)
    {
        // Any filter that does not decode to a MonitoringFilter becomes null and takes the DA
        // branch with no filter.
        var filter = ExtensionObject.ToEncodeable(itemToCreate.RequestedParameters.Filter) as MonitoringFilter;
        // An AggregateFilter selects history monitoring; its StartTime becomes the start of the
        // HDA data stream.
        if (filter is AggregateFilter aggregateFilter) //HDA
        {
            var nodeId = itemToCreate.ItemToMonitor.NodeId;
            // Both branches resolve the NodeId the same way; a bad or unknown id is returned as
            // the item's error and no monitored item is created.
            var managerHandle = ParseNodeId(nodeId, out var error);
            if (error != null)
            {
                monitoredItem = null;
                return error;
            }
            return CreateHdaMonitoredItem(context, subscriptionId, timestampsToReturn, itemToCreate, publishingInterval, ref globalIdCounter,
                aggregateFilter.StartTime, managerHandle.NodeFullName, managerHandle.ItemHandle, managerHandle.Node, out monitoredItem);
        }
        else //DA
        {
            var nodeId = itemToCreate.ItemToMonitor.NodeId;
            var managerHandle = ParseNodeId(nodeId, out var error);
            if (error != null)
            {
                monitoredItem = null;
                return error;
            }
            return CreateDaMonitoredItem(context, subscriptionId, timestampsToReturn, itemToCreate, publishingInterval, filter, ref globalIdCounter,
                managerHandle.NodeFullName, managerHandle.ItemHandle, managerHandle.Node, out monitoredItem);
        }
    }

    /// <summary>
    /// Builds a UaHdaMonitoredItem bound to the session's HdaServerState and advises it unless it
    /// starts disabled. The requested sampling interval is used directly as the update rate, e.g.
    /// 1000 gives one second, and the queue size is cast to int.
    /// </summary>
    private ServiceResult CreateHdaMonitoredItem(
        OperationContext context,
        uint subscriptionId,
        TimestampsToReturn timestampsToReturn,
        MonitoredItemCreateRequest itemToCreate,
        double publishingInterval,
        ref long globalIdCounter,
        DateTime startTime,
        string itemId,
        object itemHandle,
        object node,
        out IMonitoredItem monitoredItem)
    {
        var clientHandle = itemToCreate.RequestedParameters.ClientHandle;
        var updateRate = TimeSpan.FromMilliseconds(itemToCreate.RequestedParameters.SamplingInterval);

        // The HDA state is per session, so advising lives and ends with the CustomSession that
        // created it.
        var hdaServerState = GetHdaServerState(context);
        var hdaServerItem = HdaServerItem.GetHdaServerItem(0, itemHandle, itemId, dataSource);
        var uaMonitoredItem = new UaHdaMonitoredItem(Utils.IncrementIdentifier(ref globalIdCounter), itemToCreate.RequestedParameters.ClientHandle, timestampsToReturn,
            itemToCreate.MonitoringMode, hdaServerState, hdaServerItem, startTime, updateRate, (int)itemToCreate.RequestedParameters.QueueSize, itemToCreate.RequestedParameters.DiscardOldest);

        // Disabled items are created but not advised; SetMonitoringMode advises them later when
        // they leave Disabled.
        if (uaMonitoredItem.MonitoringMode != MonitoringMode.Disabled)
        {
            hdaServerState.Advise(uaMonitoredItem);
        }

        monitoredItem = uaMonitoredItem;
        return null;
    }

    /// <summary>
    /// Creates an SDK MonitoredItem and attaches it to a DA group through a fresh SourceHandle. The
    /// filter is passed both as the original and the revised filter, and the same update rate is
    /// passed as the sampling interval and as the last argument.
    /// </summary>
    private ServiceResult CreateDaMonitoredItem(
        OperationContext context,
        uint subscriptionId,
        TimestampsToReturn timestampsToReturn,
        MonitoredItemCreateRequest itemToCreate,
        double publishingInterval,
        MonitoringFilter filter,
        ref long globalIdCounter,
        string itemId,
        object itemHandle,
        object node,
        out IMonitoredItem monitoredItem)
    {
        var clientHandle = itemToCreate.RequestedParameters.ClientHandle;
        // A negative sampling interval is replaced by the subscription's publishing interval, e.g.
        // -1 with a 500 ms publishing interval gives 500 ms; zero and positive values stay as
        // requested.
        var updateRate = itemToCreate.RequestedParameters.SamplingInterval.SafeGet(interval => interval < 0 ? publishingInterval : interval);
        TimeSpan.FromMilliseconds(updateRate);
        // The handle starts empty; SynchronizeDaAdvising fills in its DaItem, and until then its
        // Kind getter throws.
        var managerHandle = new SourceHandle();
        var item = new MonitoredItem(
            server,
            this,
            managerHandle,
            subscriptionId,
            Utils.IncrementIdentifier(ref globalIdCounter),
            context.Session,
            itemToCreate.ItemToMonitor,
            context.DiagnosticsMask,
            timestampsToReturn,
            itemToCreate.MonitoringMode,
            itemToCreate.RequestedParameters.ClientHandle,
            filter,
            filter,
            new Range(),
            updateRate,
            itemToCreate.RequestedParameters.QueueSize,
            itemToCreate.RequestedParameters.DiscardOldest,
            updateRate);

        var serverState = GetDaServerState(context);
        // Group membership follows item.SamplingInterval, the value the SDK keeps after creation,
        // not the requested one.
        SynchronizeDaAdvising(item, itemToCreate.RequestedParameters.ClientHandle, serverState, itemHandle, itemId);
        monitoredItem = item;
        return null;
    }

    /// <summary>
    /// Makes the DA item match the monitored item's current interval, mode and client handle. On
    /// first call it creates the DaItem; when the interval's group name changes it moves the item,
    /// reusing the old item id and handle, so later callers may pass null for itemHandle and
    /// itemId. clientHandle must be non-null whenever an item is created or moved.
    /// </summary>
    private void SynchronizeDaAdvising(MonitoredItem monitoredItem, uint? clientHandle, DaServerState serverState, object itemHandle, string itemId)
    {
        var updateRate = TimeSpan.FromMilliseconds(monitoredItem.SamplingInterval);
        var handle = (SourceHandle)monitoredItem.ManagerHandle;
        // The per-handle lock keeps create, modify and mode changes for the same monitored item
        // from building two DaItems or moving it twice.
        lock (handle.Locker)
        {
            var daItem = handle.DaItem;

            if (daItem == null)
            {
                daItem = AddDaItemToGroup(serverState, clientHandle.Value, itemId, itemHandle, updateRate, monitoredItem);
            }
            // Compared by name: DaGroupState raises rates under a second, so its UpdateRate can
            // differ from the interval the group was made for.
            else if (daItem.Group.Name != GroupName(updateRate))
            {
                RemoveDaItemFromGroup(serverState, daItem);
                daItem = AddDaItemToGroup(serverState, clientHandle.Value, daItem.ItemId, daItem.ItemHandle, updateRate, monitoredItem);
            }

            // Disabled mode deactivates the DA item in place; Sampling and Reporting both keep it
            // active.
            daItem.IsActive = monitoredItem.MonitoringMode != MonitoringMode.Disabled;
            if (clientHandle != null)
            {
                // A null clientHandle, as passed by SetMonitoringMode, keeps the handle already
                // stored on the DaItem.
                daItem.ClientHandle = GetIntHandle(clientHandle.Value);
            }

            // Stored last so the handle always refers to the item that is in a group, even after a
            // move.
            handle.DaItem = daItem;
        }
    }

    /// <summary>
    /// DA groups are per session and rate: a session's monitored items with the same sampling
    /// interval land in one DaGroupState of its DaServerState, created on first use, so they live
    /// and die with that session. The lookup runs under daGroups_locker, and Advise runs after
    /// that lock is released.
    /// </summary>
    private static string GroupName(TimeSpan updateRate) => string.Format("Ua group {0}", updateRate);

    /// <summary>
    /// Adds one DaItem to the session group for this rate, creating the group if needed, then
    /// advises the data source for the item. The group's rate is the interval in whole
    /// milliseconds, e.g. 250.7 ms becomes 250.
    /// </summary>
    private DaItem AddDaItemToGroup(DaServerState serverState, uint clientHandle, string itemId, object itemHandle, TimeSpan updateRate, MonitoredItem monitoredItem)
    {
        DaItem item;
        lock (daGroups_locker)
        {
            var name = GroupName(updateRate);
            // Groups are found by name, so two intervals that format to the same TimeSpan text
            // share a group.
            var group = serverState.Groups.FirstOrDefault(g => g.Name == name);
            if (group == null)
            {
                group = new DaGroupState(serverState, dataSource, name,
                    (int)updateRate.TotalMilliseconds, true, 0, 0L, 0f, 0);
                // The group is added to the server state before any item, so a concurrent lookup
                // under the same lock finds it.
                serverState.AddGroup(group);
            }

            // The UA client handle is stored as an int through GetIntHandle, and the monitored
            // item travels with the DA item as its AdviseHandle.
            item = new DaItem(group, GetIntHandle(clientHandle), itemId, itemHandle, DaItemImpl) { AdviseHandle = monitoredItem };
            group.AddServerItem(item);
        }

        // When the source cannot advise, the item is still in the group but no Advise call is made
        // for it.
        if (dataSource.CanAdvise)
        {
            dataSource.Advise(itemHandle, item);
        }

        return item;
    }

    /// <summary>
    /// Unadvise happens before removal from the group. When the last item leaves, the group is
    /// dropped from the session's server state, so the next item at that rate creates a fresh
    /// group.
    /// </summary>
    private void RemoveDaItemFromGroup(DaServerState serverState, DaItem item)
    {
        // Unadvising is keyed by the data-source item handle, so it runs outside the group lock
        // just as Advise does.
        if (dataSource.CanAdvise)
        {
            dataSource.Unadvise(item.ItemHandle);
        }

        lock (daGroups_locker)
        {
            var group = item.Group;
            // Removal is by the item's ServerHandle within its own group, not by the session
            // lookup.
            group.RemoveServerItem(item.ServerHandle);
            if (group.Items.Length == 0)
            {
                serverState.RemoveGroup(group.ServerHandle);
            }
        }
    }

    public void DeleteAddressSpace()
    {
        // Holds no per-node state, so tearing down the address space only writes a trace.
        Trace("DeleteAddressSpace");
    }

    public void DeleteMonitoredItems(
        OperationContext context,
        IList<IMonitoredItem> monitoredItems,
        IList<bool> processedItems,
        IList<ServiceResult> errors)
    {
        // Each deletion is matched by index with processedItems and errors, and entries already
        // handled by another manager are skipped.
        for (var i = 0; i < monitoredItems.Count; i++)
        {
            if (processedItems[i]) continue;
            // HDA items are taken even when their NodeManager is not this manager; any other item
            // must belong here.
            if (monitoredItems[i].NodeManager != this && monitoredItems[i] is not UaHdaMonitoredItem) continue;
            var monitoredItem = monitoredItems[i];
            Trace("DeleteMonitoredItems {0}", monitoredItem);
            if (monitoredItem is UaHdaMonitoredItem)
            {
                var hdaMonitoredItem = (UaHdaMonitoredItem)monitoredItems[i];
                // HDA cancellation runs under the session's HdaServerState_Locker, the same lock
                // SetMonitoringMode uses around Advise and CancelAdvise.
                lock (GetSession(context).HdaServerState_Locker)
                {
                    GetHdaServerState(context).CancelAdvise(hdaMonitoredItem.CancelHandle);
                }
            }
            // An item whose ManagerHandle is not a SourceHandle stops here without being marked
            // processed.
            if (monitoredItem.ManagerHandle is not SourceHandle hdl) continue;
            processedItems[i] = true;
            switch (hdl.Kind)
            {
                // DA deletion unadvises the item and removes it from its group, dropping the group
                // when it becomes empty.
                case ItemKind.Da:
                    {
                        var state = GetDaServerState(context);
                        RemoveDaItemFromGroup(state, hdl.DaItem);
                        break;
                    }
                case ItemKind.Hda:
                    {
                        var state = GetHdaServerState(context);
                        // HDA advising through a SourceHandle is cancelled by the monitored item's
                        // id converted with GetIntHandle.
                        state.CancelAdvise(GetCancelId(monitoredItem));
                        break;
                    }
            }
        }
    }

    public void TransferMonitoredItems(
        OperationContext context,
        bool sendInitialValues,
        IList<IMonitoredItem> monitoredItems,
        IList<bool> processedItems,
        IList<ServiceResult> errors)
    {
        throw new NotSupportedException();
    }

    public ServiceResult DeleteReference(
        object sourceHandle,
        NodeId referenceTypeId,
        bool isInverse,
        ExpandedNodeId targetId,
        bool deleteBidirectional)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Returns the parsed handle or null; both an invalid NodeId and an exception during lookup
    /// give null, which the server treats as a node this manager does not own.
    /// </summary>
    public object GetManagerHandle(NodeId nodeId)
    {
        Trace("GetManagerHandle {0}", nodeId);
        try
        {
            var managerHandle = ParseNodeId(nodeId, out _);
            return managerHandle;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds node attributes from the handle kind: the root is a Folder object named "Root", other
    /// branches are Folder objects, items are Variables with a type chosen from their properties,
    /// and DA and UA properties are PropertyType Variables. Non-ManagerHandle targets give null; an
    /// unknown kind throws.
    /// </summary>
    public NodeMetadata GetNodeMetadata(OperationContext context, object targetHandle, BrowseResultMask resultMask)
    {
        Trace("GetNodeMetadata {0}", targetHandle);

        var managerHandle = targetHandle as ManagerHandle;
        if (managerHandle == null) return null;

        // Computed for every kind, so branches and the root also report whatever GetSourceDataType
        // returns for them, which is Unknown.
        var dataType = GetSourceDataType(managerHandle);
        switch (managerHandle.NodeKind)
        {
            case NodeKind.Branch:
            case NodeKind.Item:
                {
                    var node = managerHandle.Node;
                    // The root is matched by reference, so its name comes from here and not from
                    // the browser.
                    if (node == rootNode)
                    {
                        return new NodeMetadata(managerHandle, GetNodeId(managerHandle))
                        {
                            BrowseName = "Root",
                            DisplayName = "Root",
                            NodeClass = NodeClass.Object,
                            TypeDefinition = ObjectTypeIds.FolderType,
                            DataType = dataType.DataTypeId,
                            ValueRank = dataType.ValueRank,
                            AccessLevel = AccessLevels.None,
                            WriteMask = AttributeWriteMask.None
                        };
                    }

                    var isItem = managerHandle.NodeKind == NodeKind.Item;

                    // Items take their access from the DA access-rights property; branches are
                    // never readable.
                    var accessLevel = isItem
                        ? GetDaItemAccessLevel(node)
                        : AccessLevels.None;

                    // Any current-readable item is also marked history-readable, which is what the
                    // Historizing attribute reports. Access rights 3 give CurrentRead,
                    // CurrentWrite and HistoryRead; rights 2 give CurrentWrite only.
                    if ((accessLevel & AccessLevels.CurrentRead) > 0)
                        accessLevel |= AccessLevels.HistoryRead;

                    return new NodeMetadata(managerHandle, GetNodeId(managerHandle))
                    {
                        BrowseName = browser.GetNodeName(node),
                        DisplayName = browser.GetNodeName(node),
                        NodeClass = isItem ? NodeClass.Variable : NodeClass.Object,
                        TypeDefinition = isItem ? GetItemTypeDefinition(node) : ObjectTypeIds.FolderType,
                        DataType = dataType.DataTypeId,
                        ValueRank = dataType.ValueRank,
                        AccessLevel = accessLevel,
                        WriteMask = AttributeWriteMask.None,
                    };
                }

            case NodeKind.Property:
                {
                    var node = managerHandle.Node;
                    var property = managerHandle.Property;
                    // A DA property can stand for another browser node; when it does, that node's
                    // access rights apply, otherwise the property is read-only.
                    var nodeForProperty = browser.GetNodeForProperty(node, property);
                    var accessLevelForProperty = nodeForProperty != null ? GetDaItemAccessLevel(nodeForProperty) : AccessLevels.CurrentRead;

                    return new NodeMetadata(managerHandle, GetNodeId(managerHandle))
                    {
                        NodeClass = NodeClass.Variable,
                        BrowseName = property.Name,
                        DisplayName = property.Name,
                        TypeDefinition = VariableTypeIds.PropertyType,
                        DataType = dataType.DataTypeId,
                        ValueRank = dataType.ValueRank,
                        AccessLevel = accessLevelForProperty,
                        WriteMask = AttributeWriteMask.None
                    };
                }

            case NodeKind.UaProperty:
                {
                    // UA properties are derived read-only values; Write rejects them as well.
                    var propertyName = managerHandle.UaPropertyName;
                    return new NodeMetadata(managerHandle, GetNodeId(managerHandle))
                    {
                        NodeClass = NodeClass.Variable,
                        BrowseName = propertyName,
                        DisplayName = propertyName,
                        TypeDefinition = VariableTypeIds.PropertyType,
                        DataType = dataType.DataTypeId,
                        ValueRank = dataType.ValueRank,
                        AccessLevel = AccessLevels.CurrentRead,
                        WriteMask = AttributeWriteMask.None
                    };
                }
            default:
                throw new Exception("Неожиданный NodeKind = " + managerHandle.NodeKind);
        }
    }

    /// <summary>
    /// Picks the variable type from the item's DA properties: an enumeration-strings property wins
    /// and gives MultiStateDiscreteType, any EU range, instrument range or engineering-units
    /// property gives AnalogItemType, otherwise BaseDataVariableType.
    /// </summary>
    private NodeId GetItemTypeDefinition(object node)
    {
        var properties = browser.GetItemProperties(node);
        // Duplicate property ids keep only the first property, so ToDictionary cannot fail on
        // repeats.
        var propertyIds = properties.GroupBy(p => p.PropertyId).ToDictionary(group => group.Key, group => group.First());

        if (DaPropertyIds_EnumStrings.Any(id => propertyIds.ContainsKey(id)))
            return VariableTypeIds.MultiStateDiscreteType;

        if (DaPropertyIds_EURange.Any(id => propertyIds.ContainsKey(id)) ||
            DaPropertyIds_InstrumentRange.Any(id => propertyIds.ContainsKey(id)) ||
            DaPropertyIds_EngineeringUnits.Any(id => propertyIds.ContainsKey(id)))
            return VariableTypeIds.AnalogItemType;

        return VariableTypeIds.BaseDataVariableType;
    }

    /// <summary>
    /// Maps DA access-rights bits to UA access levels: bit 1 gives CurrentRead and bit 2 gives
    /// CurrentWrite. A missing property or a non-int value falls back to CurrentRead; an int with
    /// neither bit gives no access.
    /// </summary>
    private byte GetDaItemAccessLevel(object node)
    {
        var accessLevelProperty = browser.FindProperty(node, DaAccessRights);
        if (accessLevelProperty != null)
        {
            var accessLevel = accessLevelProperty.Value as int?;
            if (accessLevel != null)
            {
                byte ua_access_level = 0;
                if ((accessLevel.Value & DaAccessRead) != 0) ua_access_level |= AccessLevels.CurrentRead;
                if ((accessLevel.Value & DaAccessWrite) != 0) ua_access_level |= AccessLevels.CurrentWrite;
                return ua_access_level;
            }
        }

        return AccessLevels.CurrentRead;
    }

    public void HistoryRead(
        OperationContext context,
        HistoryReadDetails details,
        TimestampsToReturn timestampsToReturn,
        bool releaseContinuationPoints,
        IList<HistoryReadValueId> nodesToRead,
        IList<HistoryReadResult> results,
        IList<ServiceResult> errors)
    {
        // Requests are claimed first and read together afterwards, so one failing node does not
        // stop the others.
        var indexesToRead = new List<int>();

        for (var i = 0; i < nodesToRead.Count; i++)
        {
            var nodeToRead = nodesToRead[i];
            if (!nodeToRead.Processed && nodeToRead.NodeId.NamespaceIndex == namespaceIndex)
            {
                nodeToRead.Processed = true;
                indexesToRead.Add(i);
            }
        }

        if (indexesToRead.Count > 0)
        {
            // Only raw history reads are supported; the exception is thrown after the nodes were
            // marked processed and ends the whole call.
            if (details is not ReadRawModifiedDetails readRawDetails)
            {
                throw new NotSupportedException("Поддерживается только ReadRawModifiedDetails");
            }

            if (readRawDetails.IsReadModified)
            {
                throw new NotSupportedException("ReadModified не поддерживается");
            }
            TraceHlp2.AddMessage("=== HR {0} {1} {2}", indexesToRead, readRawDetails, nodesToRead);
            ReadHdaItems(indexesToRead, readRawDetails, nodesToRead, results, errors);
        }
    }

    /// <summary>
    /// Starts one asynchronous history read per claimed node and blocks until every callback or
    /// failure has counted down. The request range is normalised, e.g. start 10:00 and end 09:00
    /// reads 09:00 to 10:00, while PrepareValues still receives the original start, end and
    /// ReturnBounds.
    /// </summary>
    private void ReadHdaItems(
        List<int> indexes,
        ReadRawModifiedDetails readRawDetails,
        IList<HistoryReadValueId> nodesToRead,
        IList<HistoryReadResult> results,
        IList<ServiceResult> errors)
    {
        // Countdown of outstanding reads; each node decrements it exactly once, on error, in the
        // callback, or in the catch.
        var waitCount = indexes.Count;
        var locker = new Monitor();
        foreach (var i in indexes)
        {
            try
            {
                var managerHandle = ParseNodeId(nodesToRead[i].NodeId, out var error);
                if (error != null)
                {
                    errors[i] = error;
                    // Synchronous failures decrement without Pulse; the final loop checks the
                    // count under the same lock before waiting, so no wake-up is lost.
                    lock (locker)
                    {
                        waitCount--;
                    }
                    continue;
                }

                var startTime = DateTimeHlp.Min(readRawDetails.StartTime, readRawDetails.EndTime);
                var endTime = DateTimeHlp.Max(readRawDetails.StartTime, readRawDetails.EndTime);

                TraceHlp2.AddMessage("== RHI {0}", indexes);

                // The callback may run on another thread; it writes only entry i of results and
                // errors, so callbacks for different nodes do not overlap.
                dataSource.AsyncReadHistory(managerHandle.ItemHandle, startTime, endTime,
                    delegate(OpcValue[] opcValues, Exception error)
                    {
                        opcValues = OpcHlp.PrepareValues(opcValues, readRawDetails.StartTime, readRawDetails.EndTime,
                            readRawDetails.ReturnBounds);
                        var now = DateTime.UtcNow;
                        // OrEmpty turns a null value array into an empty history result instead of
                        // failing.
                        var uaValues = opcValues.OrEmpty().Select(opcValue => ComUtils.ConvertToDataValue(opcValue, now)).ToArray();
                        var historyData = new HistoryData();
                        historyData.DataValues.AddRange(uaValues);

                        if (error != null)
                        {
                            errors[i] = new ServiceResult(error);
                        }

                        // A result is stored even when the source reports an error, with the
                        // error's status code and whatever values came back.
                        results[i] = new HistoryReadResult
                        {
                            HistoryData = new ExtensionObject(historyData),
                            StatusCode = errors[i] != null ? errors[i].StatusCode : StatusCodes.Good
                        };

                        lock (locker)
                        {
                            waitCount--;
                            // Pulse wakes the waiting request thread, which rechecks the count.
                            System.Threading.Monitor.Pulse(locker);
                        }
                    });
            }
            catch (Exception e)
            {
                TraceHlp2.WriteException(e);
                errors[i] = new ServiceResult(StatusCodes.BadInternalError, e);
                // A failure to start the read still gives the node a result carrying
                // BadInternalError.
                results[i] = new HistoryReadResult { StatusCode = errors[i].StatusCode };
                lock (locker)
                {
                    waitCount--;
                }
            }
        }

        lock (locker)
        {
            // Each Wait restarts the 20-minute limit, so the total may exceed it while callbacks
            // keep arriving; a wait with no callback at all throws to the caller.
            while (waitCount > 0)
            {
                if (!System.Threading.Monitor.Wait(locker, TimeSpan.FromMinutes(20)))
                {
                    throw new Exception("Истек таймаут на выполнение операции");
                }
            }
        }
    }

    public void HistoryUpdate(
        OperationContext context,
        Type detailsType,
        IList<HistoryUpdateDetails> nodesToUpdate,
        IList<HistoryUpdateResult> results,
        IList<ServiceResult> errors)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Applies modified parameters by index: HDA items get a new client handle, rate, queue size
    /// and discard policy with their current mode, and DA items go through the SDK's
    /// ModifyAttributes and are then regrouped if their interval changed.
    /// </summary>
    public void ModifyMonitoredItems(
        OperationContext context,
        TimestampsToReturn timestampsToReturn,
        IList<IMonitoredItem> monitoredItems,
        IList<MonitoredItemModifyRequest> itemsToModify,
        IList<ServiceResult> errors,
        IList<MonitoringFilterResult> filterErrors)
    {
        Trace("ModifyMonitoredItems ({0} items)", itemsToModify.Count);
        for (var i = 0; i < itemsToModify.Count; i++)
        {
            var modifyItem = itemsToModify[i];
            if (modifyItem.Processed) continue;
            // Ownership is tested as in DeleteMonitoredItems: HDA items always, others only when
            // this manager created them.
            if (monitoredItems[i].NodeManager != this && monitoredItems[i] is not UaHdaMonitoredItem) continue;
            modifyItem.Processed = true;
            try
            {
                if (monitoredItems[i] is UaHdaMonitoredItem)
                {
                    var item = (UaHdaMonitoredItem)monitoredItems[i];
                    // The HDA update rate takes the requested interval as milliseconds with no
                    // substitution for negative values.
                    var updateRate = TimeSpan.FromMilliseconds(modifyItem.RequestedParameters.SamplingInterval);
                    item.Modify(modifyItem.RequestedParameters.ClientHandle, timestampsToReturn, item.MonitoringMode, updateRate,
                        (int)modifyItem.RequestedParameters.QueueSize, modifyItem.RequestedParameters.DiscardOldest);
                    continue;
                }

                //Its DA MonitoredItem
                var monitoredItem = (MonitoredItem)monitoredItems[i];
                var handle = monitoredItem.ManagerHandle as SourceHandle;

                // A DA item without a SourceHandle was not created here and is reported as an
                // invalid id.
                if (handle == null)
                {
                    errors[i] = StatusCodes.BadMonitoredItemIdInvalid;
                    continue;
                }

                if (handle.Kind != ItemKind.Da)
                {
                    errors[i] = StatusCodes.BadNotSupported;
                    continue;
                }

                var filter = ExtensionObject.ToEncodeable(modifyItem.RequestedParameters.Filter) as MonitoringFilter;

                // The filter is passed twice as in CreateDaMonitoredItem, and the SDK may revise
                // the sampling interval, which SynchronizeDaAdvising reads back.
                errors[i] = monitoredItem.ModifyAttributes(
                    context.DiagnosticsMask,
                    timestampsToReturn,
                    modifyItem.RequestedParameters.ClientHandle,
                    filter,
                    filter,
                    null,
                    modifyItem.RequestedParameters.SamplingInterval,
                    modifyItem.RequestedParameters.QueueSize,
                    modifyItem.RequestedParameters.DiscardOldest);

                // On a bad result the DA group is left as it was.
                if (ServiceResult.IsBad(errors[i])) continue;

                var serverState = GetDaServerState(context);
                // Null item handle and id rely on the existing DaItem, from which a move copies
                // both.
                SynchronizeDaAdvising(monitoredItem, modifyItem.RequestedParameters.ClientHandle, serverState, null, null);
            }
            catch (Exception e)
            {
                TraceHlp2.WriteException(e);
                errors[i] = new ServiceResult(StatusCodes.BadInternalError, e);
            }
        }
    }

    public IEnumerable<string> NamespaceUris => new[] { namespaceUri };

    /// <summary>
    /// Claims matching nodes, answers metadata attributes, property values and UA property values
    /// at once, and collects item values into one asynchronous batch read at the end.
    /// </summary>
    public void Read(OperationContext context, double maxAge, IList<ReadValueId> nodesToRead, IList<DataValue> values, IList<ServiceResult> errors)
    {
        var indexesToRead = new List<int>();
        for (var i = 0; i < nodesToRead.Count; i++)
        {
            var nodeToRead = nodesToRead[i];
            if (nodeToRead.Processed) continue;
            if (nodeToRead.NodeId.NamespaceIndex != namespaceIndex) continue;

            nodeToRead.Processed = true;
            // Every claimed index gets a DataValue up front, so an entry that fails below still
            // has a non-null value slot.
            var value = values[i] = new DataValue();
            try
            {
                Trace("Read {0},{1}", nodeToRead.NodeId, Attributes.GetBrowseName(nodeToRead.AttributeId));
                var managerHandle = ParseNodeId(nodeToRead.NodeId, out var error);
                if (error != null)
                {
                    errors[i] = error;
                    continue;
                }
                if (nodeToRead.AttributeId == Attributes.Value)
                {
                    switch (managerHandle.NodeKind)
                    {
                        case NodeKind.Item:
                            // Item values are deferred so all items of the request are read
                            // concurrently in ReadDaItems.
                            indexesToRead.Add(i);
                            break;
                        case NodeKind.Property:
                            {
                                var currentTime = DateTime.UtcNow;
                                // DA property values come from the property object held by the
                                // handle, stamped with the current time as both source and server
                                // timestamp.
                                values[i] = new DataValue(new Variant(managerHandle.Property.Value), StatusCodes.Good, currentTime, currentTime);
                            }
                            break;
                        case NodeKind.UaProperty:
                            values[i] = GetUaPropertyValue(managerHandle.Node, managerHandle.UaPropertyName);
                            break;
                        default:
                            // Branches and the root have no value.
                            errors[i] = new ServiceResult(StatusCodes.BadNotReadable);
                            break;
                    }
                }
                else
                {
                    // Non-value attributes come from ReadMetadata; an attribute it does not handle
                    // gives a null value with no error.
                    var metadataValue = ReadMetadata(context, managerHandle, nodeToRead.AttributeId);
                    values[i] = new DataValue { Value = metadataValue };
                }
            }
            catch (Exception e)
            {
                TraceHlp2.WriteException(e);
                errors[i] = new ServiceResult(StatusCodes.BadInternalError, e);
            }
        }

        if (indexesToRead.Count > 0)
        {
            ReadDaItems(indexesToRead, nodesToRead, values, errors);
        }
    }

    /// <summary>
    /// Reads item values concurrently and waits for all callbacks, using the same countdown and
    /// 20-minute wait as ReadHdaItems.
    /// </summary>
    private void ReadDaItems(
        IList<int> indexes,
        IList<ReadValueId> nodesToRead,
        IList<DataValue> values,
        IList<ServiceResult> errors)
    {
        var waitCount = indexes.Count;
        var locker = new Monitor();
        foreach (var i in indexes)
        {
            try
            {
                var managerHandle = ParseNodeId(nodesToRead[i].NodeId, out var error);
                if (error != null)
                {
                    errors[i] = error;
                    lock (locker)
                    {
                        waitCount--;
                    }
                    continue;
                }

                dataSource.AsyncRead(managerHandle.ItemHandle,
                    delegate(OpcValue opcValue, Exception error)
                    {
                        // The value is stored even when the source reports an error, so a failed
                        // read keeps whatever conversion of opcValue produced.
                        values[i] = ComUtils.ConvertToDataValue(opcValue, DateTime.UtcNow);
                        if (error != null)
                        {
                            errors[i] = new ServiceResult(error);
                        }

                        lock (locker)
                        {
                            waitCount--;
                            System.Threading.Monitor.Pulse(locker);
                        }
                    });
            }
            catch (Exception e)
            {
                TraceHlp2.WriteException(e);
                errors[i] = new ServiceResult(StatusCodes.BadInternalError, e);
                lock (locker)
                {
                    waitCount--;
                }
            }
        }

        lock (locker)
        {
            while (waitCount > 0)
            {
                if (!System.Threading.Monitor.Wait(locker, TimeSpan.FromMinutes(20)))
                {
                    throw new Exception("Истек таймаут на выполнение операции");
                }
            }
        }
    }

    /// <summary>
    /// Builds a UA property value from the DA properties listed for its name, read in that list's
    /// order. EURange takes High from id 102 and Low from id 103, e.g. 100 and 0 give the range 0
    /// to 100; an unknown name returns null.
    /// </summary>
    private DataValue GetUaPropertyValue(object node, string uaPropertyName)
    {
        var daPropertyIds = GetDaPropertiesForUaProperty(uaPropertyName);
        if (daPropertyIds == null) return null;

        var properties = browser.GetItemProperties(node).GroupBy(p => p.PropertyId).ToDictionary(group => group.Key, group => group.First());
        // A missing DA property gives a null value, which makes the casts below fail.
        var values = daPropertyIds.Select(propertyId => properties.FindObject(propertyId).SafeGet(p => p.Value)).ToArray();

        var value = new DataValue();

        try
        {
            switch (uaPropertyName)
            {
                case "EURange":
                case "InstrumentRange":
                    {
                        value.Value = new Range { High = (double)values[0], Low = (double)values[1] };
                        break;
                    }
                case "FalseState":
                case "TrueState":
                    {
                        value.Value = new LocalizedText((string)values[0]);
                        break;
                    }
                case "EnumStrings":
                    {
                        value.Value = null;
                        // A null enumeration-strings array leaves the value null instead of
                        // failing.
                        var array = (string[])values[0];
                        if (array != null)
                        {
                            var l_array = new LocalizedText[array.Length];
                            for (var j = 0; j < array.Length; j++)
                            {
                                l_array[j] = new LocalizedText(array[j]);
                            }

                            value.Value = l_array;
                        }

                        break;
                    }
                case "EngineeringUnits":
                    {
                        // Only the display text of the units is known, so UnitId is -1 and the
                        // namespace is this manager's.
                        value.Value = new EUInformation
                        {
                            NamespaceUri = namespaceUri,
                            UnitId = -1,
                            DisplayName = new LocalizedText((string)values[0])
                        };
                        break;
                    }
                case "LocalTime":
                    {
                        var tz = new TimeZoneDataType
                        {
                            Offset = (short)(int)values[0],
                            DaylightSavingInOffset = false
                        };
                        value.Value = new ExtensionObject(tz);
                        break;
                    }
            }
        }
        catch (Exception e)
        {
            // Any cast or conversion failure, including a missing DA property, is reported as
            // BadTypeMismatch to the caller.
            throw new ServiceResultException(e, StatusCodes.BadTypeMismatch);
        }

        value.SourceTimestamp = value.ServerTimestamp = DateTime.UtcNow;

        return value;
    }

    /// <summary>
    /// Lists the DA property ids a UA property is built from; the order matters to
    /// GetUaPropertyValue, for example high before low for the ranges. Unknown names give null.
    /// </summary>
    private static int[] GetDaPropertiesForUaProperty(string propertyName)
    {
        switch (propertyName)
        {
            case "EURange":
                return DaPropertyIds_EURange;
            case "FalseState":
                return DaPropertyIds_FalseState;
            case "TrueState":
                return DaPropertyIds_TrueState;
            case "EnumStrings":
                return DaPropertyIds_EnumStrings;
            case "EngineeringUnits":
                return DaPropertyIds_EngineeringUnits;
            case "InstrumentRange":
                return DaPropertyIds_InstrumentRange;
            case "LocalTime":
                return DaPropertyIds_TimeZone;
            default:
                return null;
        }
    }

    /// <summary>
    /// Reverse of GetDaPropertiesForUaProperty, used by Browse: only the high end of a range maps,
    /// so an item with both high and low EU properties shows EURange once.
    /// </summary>
    private static string GetUaPropertyForDaProperty(int daPropertyId)
    {
        switch (daPropertyId)
        {
            case DaHighEU:
                return "EURange";
            case DaHighInstrumentRange:
                return "InstrumentRange";
            case DaEngineeringUnits:
                return "EngineeringUnits";
            case DaTimeZone:
                return "LocalTime";
            case DaOpenLabel:
                return "FalseState";
            case DaCloseLabel:
                return "TrueState";
            case DaEuInfo:
                return "EnumStrings";
            default:
                return null;
        }
    }

    /// <summary>
    /// DA property ids as reported by browser.GetItemProperties and FindProperty; these values also
    /// appear in DA property NodeIds.
    /// </summary>
    private const int DaDataType = 1;
    private const int DaAccessRights = 5;
    private const int DaScanRate = 6;
    private const int DaEuInfo = 8;
    private const int DaEngineeringUnits = 100;
    private const int DaDescription = 101;
    private const int DaHighEU = 102;
    private const int DaLowEU = 103;
    private const int DaHighInstrumentRange = 104;
    private const int DaLowInstrumentRange = 105;
    private const int DaCloseLabel = 106;
    private const int DaOpenLabel = 107;
    private const int DaTimeZone = 108;

    /// <summary>
    /// Bit flags in the DA access-rights property value, tested by GetDaItemAccessLevel.
    /// </summary>
    private const int DaAccessRead = 1;
    private const int DaAccessWrite = 2;

    /// <summary>
    /// One shared instance handed to every DaItem created here.
    /// </summary>
    private static readonly UaDaItemImpl DaItemImpl = new UaDaItemImpl();

    /// <summary>
    /// Each array lists the DA ids behind one UA property, in the order GetUaPropertyValue indexes
    /// them.
    /// </summary>
    private static readonly int[] DaPropertyIds_EURange = new[] { DaHighEU, DaLowEU };
    private static readonly int[] DaPropertyIds_FalseState = new[] { DaOpenLabel };
    private static readonly int[] DaPropertyIds_TrueState = new[] { DaCloseLabel };
    private static readonly int[] DaPropertyIds_EnumStrings = new[] { DaEuInfo };
    private static readonly int[] DaPropertyIds_EngineeringUnits = new[] { DaEngineeringUnits };
    private static readonly int[] DaPropertyIds_InstrumentRange = new[] { DaHighInstrumentRange, DaLowInstrumentRange };
    private static readonly int[] DaPropertyIds_TimeZone = new[] { DaTimeZone };
    private static readonly int[] DaPropertyIds_DataType = new[] { DaDataType };
    private static readonly int[] DaPropertyIds_Description = new[] { DaDescription };
    private static readonly int[] DaPropertyIds_AccessLevel = new[] { DaAccessRights };
    private static readonly int[] DaPropertyIds_MinimumSamplingInterval = new[] { DaScanRate };

    /// <summary>
    /// Answers a non-value attribute from freshly built metadata. User variants return the same
    /// values as their plain forms, and Historizing is true exactly when HistoryRead is set, which
    /// GetNodeMetadata adds for every current-readable item. Unlisted attributes give null.
    /// </summary>
    private object ReadMetadata(OperationContext context, ManagerHandle managerHandle, uint attrId)
    {
        var nodeMetadata = GetNodeMetadata(context, managerHandle, BrowseResultMask.All);
        switch (attrId)
        {
            case Attributes.NodeId: return nodeMetadata.NodeId;
            case Attributes.NodeClass: return nodeMetadata.NodeClass;
            case Attributes.UserWriteMask:
            case Attributes.WriteMask: return (uint)nodeMetadata.WriteMask;
            case Attributes.UserAccessLevel:
            case Attributes.AccessLevel: return nodeMetadata.AccessLevel;
            case Attributes.BrowseName: return nodeMetadata.BrowseName;
            case Attributes.DataType: return nodeMetadata.DataType;
            case Attributes.ArrayDimensions: return nodeMetadata.ArrayDimensions;
            case Attributes.ValueRank: return nodeMetadata.ValueRank;
            case Attributes.DisplayName: return nodeMetadata.DisplayName;
            case Attributes.EventNotifier: return nodeMetadata.EventNotifier;
            case Attributes.Executable:
            case Attributes.UserExecutable: return nodeMetadata.Executable;
            case Attributes.Historizing: return (nodeMetadata.AccessLevel & AccessLevels.HistoryRead) != 0;
        }

        return null;
    }

    /// <summary>
    /// Changes monitoring mode by index. HDA items advise or cancel only on a transition into or
    /// out of Disabled, e.g. Reporting to Sampling does neither; DA items change mode in the SDK
    /// and then set the DaItem's active flag.
    /// </summary>
    public void SetMonitoringMode(
        OperationContext context,
        MonitoringMode monitoringMode,
        IList<IMonitoredItem> monitoredItems,
        IList<bool> processedItems,
        IList<ServiceResult> errors)
    {
        Trace("SetMonitoringMode ({0} items)", monitoredItems.Count);
        for (var i = 0; i < monitoredItems.Count; i++)
        {
            if (processedItems[i]) continue;
            if (monitoredItems[i].NodeManager != this && monitoredItems[i] is not UaHdaMonitoredItem) continue;
            processedItems[i] = true;
            try
            {
                if (monitoredItems[i] is UaHdaMonitoredItem)
                {
                    var item = (UaHdaMonitoredItem)monitoredItems[i];
                    // Reading the previous mode and advising or cancelling happen under one
                    // session lock, so two concurrent calls cannot both advise the same item.
                    lock (GetSession(context).HdaServerState_Locker)
                    {
                        var prevMonitoringMode = item.SetMonitoringMode(monitoringMode);
                        var hdaServerState = GetHdaServerState(context);
                        if (monitoringMode == MonitoringMode.Disabled && prevMonitoringMode != MonitoringMode.Disabled)
                        {
                            hdaServerState.CancelAdvise(item.CancelHandle);
                        }
                        else if (monitoringMode != MonitoringMode.Disabled && prevMonitoringMode == MonitoringMode.Disabled)
                        {
                            hdaServerState.Advise(item);
                        }
                    }
                    continue;
                }

                //Its DA MonitoredItem
                var monitoredItem = (MonitoredItem)monitoredItems[i];
                var handle = monitoredItem.ManagerHandle as SourceHandle;

                if (handle == null)
                {
                    errors[i] = StatusCodes.BadMonitoredItemIdInvalid;
                    continue;
                }

                if (handle.Kind != ItemKind.Da)
                {
                    errors[i] = StatusCodes.BadNotSupported;
                    continue;
                }

                monitoredItem.SetMonitoringMode(monitoringMode);
                var serverState = GetDaServerState(context);
                // The sampling interval is unchanged here, so the item stays in its group and only
                // its active flag and stored state are refreshed.
                SynchronizeDaAdvising(monitoredItem, null, serverState, null, null);
            }
            catch (Exception e)
            {
                TraceHlp2.WriteException(e);
                errors[i] = new ServiceResult(StatusCodes.BadInternalError, e);
            }
        }
    }

    public ServiceResult SubscribeToAllEvents(
        OperationContext context,
        uint subscriptionId,
        IEventMonitoredItem monitoredItem,
        bool unsubscribe)
    {
        // Event subscriptions are accepted with a success result but no events are ever produced.
        TraceHlp2.AddMessage("SubscribeToAll {0} {1} {2}", subscriptionId, monitoredItem, unsubscribe);
        return null;
    }

    public ServiceResult SubscribeToEvents(
        OperationContext context,
        object sourceId,
        uint subscriptionId,
        IEventMonitoredItem monitoredItem,
        bool unsubscribe)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Resolves one browse-path step by child name. Only forward Organizes hops resolve, or a type
    /// that Organizes matches through IsTypeOf, and the target's name is looked up without its
    /// namespace index; all other steps add nothing.
    /// </summary>
    public void TranslateBrowsePath(
        OperationContext context,
        object sourceHandle,
        RelativePathElement relativePath,
        IList<ExpandedNodeId> targetIds,
        IList<NodeId> unresolvedTargetIds)
    {
        var managerHandle = sourceHandle as ManagerHandle;
        if (managerHandle == null) return;

        Trace("TranslateBrowsePath({4} from {0}, {1}{2}{3})", managerHandle.ToString(),
        relativePath.IsInverse ? "inverse " : "", relativePath.ReferenceTypeId.ToString(),
        relativePath.IncludeSubtypes ? " + subtypes" : "", relativePath.TargetName.ToString());

        if (!relativePath.IsInverse && IsTypeOf(ReferenceTypeIds.Organizes, relativePath.ReferenceTypeId, relativePath.IncludeSubtypes))
        {
            // A missing child adds nothing, so the step stays unresolved.
            var node = browser.FindChildNode(managerHandle.Node, relativePath.TargetName.Name);
            if (node != null)
            {
                targetIds.Add((ExpandedNodeId)GetNodeId(GetItemOrBranchHandle(node)));
            }
        }
    }


    /// <summary>
    /// Claims matching nodes, rejects everything except Value on items and on properties that stand
    /// for a node, and sends accepted values to the data source as one concurrent batch.
    /// </summary>
    public void Write(OperationContext context, IList<WriteValue> nodesToWrite, IList<ServiceResult> errors)
    {
        var indexesToWrite = new List<ItemHandleWithIndex>();
        for (var i = 0; i < nodesToWrite.Count; i++)
        {
            var nodeToWrite = nodesToWrite[i];
            if (nodeToWrite.Processed) continue;
            if (nodeToWrite.NodeId.NamespaceIndex != namespaceIndex) continue;
            nodeToWrite.Processed = true;
            try
            {
                Trace("Write {0},{1}", nodeToWrite.NodeId, Attributes.GetBrowseName(nodeToWrite.AttributeId));
                var managerHandle = ParseNodeId(nodeToWrite.NodeId, out var error);
                if (error != null)
                {
                    errors[i] = error;
                    continue;
                }

                if (nodeToWrite.AttributeId == Attributes.Value)
                {
                    switch (managerHandle.NodeKind)
                    {
                        case NodeKind.Item:
                            // The index travels with the item handle so WriteDaItems can report a
                            // failure at the right position.
                            indexesToWrite.Add(new ItemHandleWithIndex(managerHandle.ItemHandle, i));
                            break;
                        case NodeKind.Property:
                            {
                                // Writing a DA property writes the browser node it stands for,
                                // located again through its full name.
                                var node = browser.GetNodeForProperty(managerHandle.Node, managerHandle.Property);
                                if (node == null)
                                {
                                    errors[i] = new ServiceResult(StatusCodes.BadNotWritable);
                                    break;
                                }

                                var fullName = browser.GetNodeFullName(node);
                                var nodeHandle = dataSource.FindItem(fullName);
                                indexesToWrite.Add(new ItemHandleWithIndex(nodeHandle, i));
                            }
                            break;
                        default:
                            errors[i] = new ServiceResult(StatusCodes.BadNotWritable);
                            break;
                    }
                }
                else
                    errors[i] = new ServiceResult(StatusCodes.BadNotWritable);
            }
            catch (Exception e)
            {
                TraceHlp2.WriteException(e);
                errors[i] = new ServiceResult(StatusCodes.BadInternalError, e);
            }
        }

        if (indexesToWrite.Count > 0)
        {
            WriteDaItems(indexesToWrite, nodesToWrite, errors);
        }
    }

    private void WriteDaItems(
        IList<ItemHandleWithIndex> itemsToWrite,
        IList<WriteValue> nodesToWrite,
        IList<ServiceResult> errors)
    {
        // Same countdown and wait as ReadDaItems, with errors only reported for failed writes.
        var waitCount = itemsToWrite.Count;
        var locker = new Monitor();
        foreach (var entry in itemsToWrite)
        {
            var i = entry.Index;
            var itemHandle = entry.ItemHandle;
            try
            {
                // The raw Variant content is passed unchanged; any type conversion is left to the
                // data source.
                var value = nodesToWrite[i].Value.Value;

                dataSource.AsyncWrite(itemHandle, value,
                    delegate(Exception error)
                    {
                        if (error != null)
                        {
                            errors[i] = new ServiceResult(error);
                        }

                        lock (locker)
                        {
                            waitCount--;
                            System.Threading.Monitor.Pulse(locker);
                        }
                    });
            }
            catch (Exception e)
            {
                TraceHlp2.WriteException(e);
                errors[i] = new ServiceResult(StatusCodes.BadInternalError, e);
                lock (locker)
                {
                    waitCount--;
                }
            }
        }

        lock (locker)
        {
            while (waitCount > 0)
            {
                if (!System.Threading.Monitor.Wait(locker, TimeSpan.FromMinutes(20)))
                {
                    throw new Exception("Истек таймаут на выполнение операции");
                }
            }
        }
    }

    /// <summary>
    /// Gives the UA data type of a node: items use the DA data-type property as a variant-type
    /// code, DA properties map their .NET value type, and UA properties have fixed types, with
    /// EnumStrings as an array. Items lacking that property, branches and unknown UA names give
    /// Unknown.
    /// </summary>
    private SourceDataType GetSourceDataType(ManagerHandle managerHandle)
    {
        switch (managerHandle.NodeKind)
        {
            case NodeKind.Item:
                var prop = browser.FindProperty(managerHandle.Node, DaDataType);
                if (prop != null)
                {
                    // The property value must unbox to short or this throws.
                    return new SourceDataType((short)prop.Value);
                }

                break;
            case NodeKind.Property:
                var valueType = managerHandle.Property.ValueType;
                // A property with no value type gets variant type 0.
                return new SourceDataType(valueType != null ? (short)OpcHlp.Type2VarType(valueType) : (short)0);
            case NodeKind.UaProperty:
                switch (managerHandle.UaPropertyName)
                {
                    case "EURange":
                    case "InstrumentRange":
                        return new SourceDataType(DataTypeIds.Range, false, SourceDataType.DefaultEncodings);
                    case "EngineeringUnits":
                        return new SourceDataType(DataTypeIds.EUInformation, false, SourceDataType.DefaultEncodings);
                    case "TrueState":
                    case "FalseState":
                        return new SourceDataType(DataTypeIds.LocalizedText, false);
                    case "EnumStrings":
                        return new SourceDataType(DataTypeIds.LocalizedText, true);
                    case "LocalTime":
                        return new SourceDataType(DataTypeIds.TimeZoneDataType, false);
                }
                break;
        }
        return SourceDataType.Unknown;
    }

    /// <summary>
    /// Wraps a browser node in a branch or item handle; items also get their data-source handle
    /// from FindItem on every call, so repeated browsing repeats that lookup.
    /// </summary>
    private ManagerHandle GetItemOrBranchHandle(object node)
    {
        if (node == rootNode)
        {
            // The root is named "$Root" instead of its full name, which is what ParseNodeId checks
            // first.
            return ManagerHandle.CreateHandleForBranch("$Root", node);
        }

        var fullName = browser.GetNodeFullName(node);
        if (browser.IsItem(node))
        {
            var nodeHandle = dataSource.FindItem(fullName);
            return ManagerHandle.CreateHandleForItem(fullName, node, nodeHandle);

        }
        else
        {
            return ManagerHandle.CreateHandleForBranch(fullName, node);
        }
    }

    private ManagerHandle GetPropertyHandle(object node, ItemProperty property)
    {
        var fullName = browser.GetNodeFullName(node);
        return ManagerHandle.CreateHandleForProperty(node, fullName, property);
    }

    private ManagerHandle GetUaPropertyHandle(object node, string uaPropertyName)
    {
        var fullName = browser.GetNodeFullName(node);
        return ManagerHandle.CreateHandleForUaProperty(node, fullName, uaPropertyName);
    }

    /// <summary>
    /// Builds the string NodeId for a handle: "A.B" for a branch or item named A.B, "A.B:102" for
    /// its DA property 102, and "A.B:uEURange" for a UA property; ParseNodeId reverses each form.
    /// </summary>
    private NodeId GetNodeId(ManagerHandle handle)
    {
        switch (handle.NodeKind)
        {
            case NodeKind.Branch:
            case NodeKind.Item:
                return new NodeId(handle.NodeFullName, namespaceIndex);
            case NodeKind.Property:
                return new NodeId($"{handle.NodeFullName}:{handle.Property.PropertyId}", namespaceIndex);
            case NodeKind.UaProperty:
                return new NodeId($"{handle.NodeFullName}:u{handle.UaPropertyName}", namespaceIndex);
            default:
                throw new Exception("Неожиданный NodeKind = " + handle.NodeKind);
        }
    }

    /// <summary>
    /// Reverses GetNodeId. The whole string is first tried as a node name, so full names with
    /// colons still work; otherwise it is split at the last colon. "A.B:102" finds node A.B and DA
    /// property 102, and "A.B:uEURange" gives a UA property without checking the name. A bad format
    /// gives BadNodeIdInvalid and a missing node or property BadNodeIdUnknown.
    /// </summary>
    private ManagerHandle ParseNodeId(NodeId nodeId, out ServiceResult error)
    {
        error = null;
        // NodeIds of other namespaces or non-string identifiers are never accepted here.
        if (NodeId.IsNull(nodeId) || nodeId.NamespaceIndex != namespaceIndex)
        {
            error = new ServiceResult(StatusCodes.BadNodeIdInvalid);
            return null;
        }

        var nodeIdString = nodeId.Identifier as string;
        if (string.IsNullOrEmpty(nodeIdString))
        {
            error = new ServiceResult(StatusCodes.BadNodeIdInvalid);
            return null;
        }

        if (nodeIdString == "$Root")
        {
            return GetItemOrBranchHandle(rootNode);
        }

        var node = browser.FindNode(nodeIdString);

        if (node != null)
        {
            return GetItemOrBranchHandle(node);
        }

        var colonIndex = nodeIdString.LastIndexOf(':');
        if (colonIndex == -1)
        {
            error = new ServiceResult(StatusCodes.BadNodeIdInvalid);
            return null;
        }

        var branchPath = nodeIdString.Substring(0, colonIndex);
        node = browser.FindNode(branchPath);
        if (node == null)
        {
            error = new ServiceResult(StatusCodes.BadNodeIdUnknown);
            return null;
        }

        // A 'u' right after the colon marks a UA property; anything else must parse as an integer
        // DA property id.
        if (colonIndex + 1 < nodeIdString.Length && nodeIdString[colonIndex + 1] == 'u')
        {
            //UA property
            var uaPropertyName = nodeIdString.Substring(colonIndex + 2);
            return GetUaPropertyHandle(node, uaPropertyName);
        }
        else
        {
            //DA property
            var propertyId = ConvertHlp.ToTypeOrDefault<int?>(nodeIdString.Substring(colonIndex + 1));
            if (propertyId == null)
            {
                error = new ServiceResult(StatusCodes.BadNodeIdInvalid);
                return null;
            }

            var property = browser.FindProperty(node, propertyId.Value);
            if (property == null)
            {
                error = new ServiceResult(StatusCodes.BadNodeIdUnknown);
                return null;
            }

            return GetPropertyHandle(node, property);
        }
    }

    private static int GetCancelId(IMonitoredItem monitoredItem)
    {
        return GetIntHandle(monitoredItem.Id);
    }

    /// <summary>
    /// Unchecked narrowing keeps the bits, so in an unchecked context 4294967295 becomes -1; client
    /// handles and monitored item ids above int.MaxValue turn negative.
    /// </summary>
    private static int GetIntHandle(uint handle)
    {
        return (int)handle;
    }

    /// <summary>
    /// Every session reaching this manager must be a CustomSession, or these casts throw
    /// InvalidCastException.
    /// </summary>
    private CustomSession GetSession(OperationContext context)
    {
        return (CustomSession)context.Session;
    }

    private HdaServerState GetHdaServerState(OperationContext context)
    {
        return ((CustomSession)context.Session).HdaServerState;
    }

    private DaServerState GetDaServerState(OperationContext context)
    {
        return ((CustomSession)context.Session).DaServerState;
    }

    /// <summary>
    /// Identifies one node for the services: the kind says which fields are set, Branch and Item
    /// always carry Node and NodeFullName, Item adds ItemHandle, Property adds Property and
    /// UaProperty adds UaPropertyName. The private constructor forces the factories below.
    /// </summary>
    private sealed class ManagerHandle
    {
        public NodeKind NodeKind;
        public object Node;
        public object ItemHandle;
        public string NodeFullName;
        public ItemProperty Property;
        public string UaPropertyName;

        private ManagerHandle()
        {
        }

        public static ManagerHandle CreateHandleForBranch(string nodeFullName, object node)
        {
            return new ManagerHandle
            {
                NodeKind = NodeKind.Branch,
                Node = node,
                NodeFullName = nodeFullName
            };
        }

        public static ManagerHandle CreateHandleForItem(string fullName, object node, object itemHandle)
        {
            return new ManagerHandle
            {
                NodeKind = NodeKind.Item,
                Node = node,
                ItemHandle = itemHandle,
                NodeFullName = fullName
            };
        }

        public static ManagerHandle CreateHandleForProperty(object node, string nodeFullName, ItemProperty property)
        {
            return new ManagerHandle
            {
                NodeKind = NodeKind.Property,
                Node = node,
                NodeFullName = nodeFullName,
                Property = property
            };
        }

        public static ManagerHandle CreateHandleForUaProperty(object node, string nodeFullName, string uaPropertyName)
        {
            return new ManagerHandle
            {
                NodeKind = NodeKind.UaProperty,
                Node = node,
                NodeFullName = nodeFullName,
                UaPropertyName = uaPropertyName
            };
        }

        /// <summary>
        /// Trace form of the handle; property forms mirror the NodeId layout without the 'u'
        /// marker.
        /// </summary>
        public override string ToString()
        {
            switch (NodeKind)
            {
                case NodeKind.Property:
                    return $"{NodeKind}:{NodeFullName}:{Property.PropertyId}";
                case NodeKind.UaProperty:
                    return $"{NodeKind}:{NodeFullName}:{UaPropertyName}";
                case NodeKind.Branch:
                case NodeKind.Item:
                default:
                    return $"{NodeKind}:{NodeFullName}";
            }
        }
    }

    /// <summary>
    /// ManagerHandle of DA monitored items, linking the SDK item to its DaItem or HDA advising. One
    /// field holds either kind, so setting one replaces the other.
    /// </summary>
    private sealed class SourceHandle
    {
        private object item;

        /// <summary>
        /// Throws while neither kind is set, which is the state of a new handle before
        /// SynchronizeDaAdvising runs.
        /// </summary>
        public ItemKind Kind
        {
            get
            {
                if (DaItem != null) return ItemKind.Da;
                if (HdaItem != null) return ItemKind.Hda;
                throw new Exception("Неожиданный NodeKind (ни Da, ни Hda)");
            }
        }
        public DaItem DaItem
        {
            get { return item as DaItem; }
            set { item = value; }
        }
        public HdaItemAdvising HdaItem
        {
            get { return item as HdaItemAdvising; }
            set { item = value; }
        }

        /// <summary>
        /// Per-handle lock taken by SynchronizeDaAdvising.
        /// </summary>
        public readonly Monitor Locker = new Monitor();
    }

    /// <summary>
    /// Pairs a data-source item handle with the index of its write request.
    /// </summary>
    private struct ItemHandleWithIndex
    {
        public object ItemHandle;
        public int Index;

        public ItemHandleWithIndex(object itemHandle, int index)
        {
            ItemHandle = itemHandle;
            Index = index;
        }
    }

    /// <summary>
    /// Kinds of address-space nodes; the kind decides the NodeId format, metadata and which read
    /// and write paths apply.
    /// </summary>
    private enum NodeKind
    {
        Branch,
        Item,
        Property,
        UaProperty
    }

    /// <summary>
    /// Kind of monitoring a SourceHandle carries, derived from which item it holds.
    /// </summary>
    private enum ItemKind
    {
        Da,
        Hda
    }
}
