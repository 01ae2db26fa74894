/*
 * Exposes the LPort device tree to an OPC server as a browsable namespace. LPortDataSource2
 * implements the browser and data-source interfaces by casting the opaque node objects it is given
 * back to BaseNode, treating null as the root LPortDeviceListNode, and passing each call on to
 * that node. Names leaving the class go through the name encoder and names arriving are decoded,
 * so clients only see encoded forms. Group nodes have static children fixed at construction and
 * dynamic children fetched from LPortDataSource or LPortDeviceState on each call. Reads and writes
 * on protocol items go to the device's core, while local history and statistics nodes answer from
 * in-memory values.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TorteBex.Library;
using Dormevan.LPort.OpcServer.Util.NameEncoders;
using Dormevan.Opc;

namespace Dormevan.LPort.OpcServer
{
    /// <summary>
    /// Adapter between the OPC interfaces and the BaseNode tree; it keeps no per-node state, so
    /// every node object handed in must be one it produced earlier, or null, or the BaseNode cast
    /// throws.
    /// </summary>
    class LPortDataSource2 : IOpcBrowser, IOpcBrowser_FindChildNode, IOpcDataSource2, IOpcDataSource2_GetItemId
    {
        LPortDataSource core;
        BaseNode root;
        /// <summary>
        /// Joins and splits the Id segments of full item ids in GetNodeFullName and FindNode.
        /// </summary>
        char pathSeparator;
        INameEncoder nameEncoder;
        
        public LPortDataSource2(LPortDataSource core, char pathSeparator, INameEncoder nameEncoder)
        {
            this.core = core;
            // The root is built once, but its device children are read from core again on every
            // browse, so devices added later still appear.
            root = new LPortDeviceListNode(core);
            this.pathSeparator = pathSeparator;
            // A null encoder falls back to the identity encoder, so later code never checks
            // nameEncoder for null.
            this.nameEncoder = nameEncoder ?? IdentityNameEncoder.Instance;
        }

        #region IOpcBrowser Members

        public ICollection GetNodeChildren(object node)
        {
            // Null stands for the root in every method here, which is how the OPC side asks for
            // the top level.
            if (node == null) node = root;
            return ((BaseNode) node).GetChildren();
        }

        public string GetNodeName(object node)
        {
            if (node == null) node = root;
            string name = ((BaseNode) node).Name;
            // The display name is encoded from Name, while full ids are built from Id; for every
            // node type shown, Id returns Name.
            return nameEncoder.EncodeName(name);
        }

        #endregion

        #region IOpcBrowser_FindChildNode Members

        public object FindChildNode(object node, string childName)
        {
            if (node == null) node = root;
            // Clients send encoded names, so the name is decoded before it is compared with the
            // raw node names.
            string name = nameEncoder.DecodeName(childName);
            return ((BaseNode) node).FindChildByName(name);
        }

        #endregion

        #region IOpcBrowser_IsItem Members

        public bool IsItem(object node)
        {
            if (node == null) node = root;
            return ((BaseNode) node).IsItem;
        }

        /// <summary>
        /// Builds the id from the node upward: it starts with the encoded Id, then prepends each
        /// IdContext's encoded Id plus the separator until it reaches a null context or the root,
        /// which adds nothing. With '.' as separator, an item Flow whose parent is device node Pump
        /// yields Pump.Flow, because LPortDeviceNode has no IdContext and the walk stops there.
        /// </summary>
        public string GetNodeFullName(object node)
        {
            if (node == null) node = root;
            BaseNode baseNode = (BaseNode) node;
            string name = nameEncoder.EncodeName(baseNode.Id);
            for (var context = baseNode.IdContext; context != null && context != root; context = context.IdContext)
                name = nameEncoder.EncodeName(context.Id) + pathSeparator + name;
            return name;
        }

        /// <summary>
        /// Reverses GetNodeFullName. A null or empty id means the root; otherwise each segment
        /// between separators is decoded and resolved with FindDescendantById from the previous
        /// node. Pump.Flow resolves Pump under the root, then Flow under Pump; the first segment
        /// that cannot be found makes the result null.
        /// </summary>
        public object FindNode(string fullName)
        {
            if (StringHlp3.IsNullOrEmpty(fullName)) return root;
            string[] nodePath = fullName.Split(pathSeparator);
            var node = root;
            foreach (string encodedNodeId in nodePath)
            {
                string nodeId = nameEncoder.DecodeName(encodedNodeId);
                var childNode = node.FindDescendantById(nodeId);
                if (childNode == null) return null;
                node = childNode;
            }
            return node;
        }

        #endregion

        #region IOpcBrowser_GetItemProperties Members

        /// <summary>
        /// Returns new property objects with Name and Description encoded; ids, value and value
        /// type pass through unchanged.
        /// </summary>
        public ItemProperty[] GetItemProperties(object item)
        {
            if (item == null) item = root;
            return System.Array.ConvertAll(((BaseNode) item).ItemProperties,
                property => new ItemProperty(
                    property.PropertyId,
                    property.HdaAttributeId,
                    nameEncoder.EncodeName(property.Name),
                    nameEncoder.EncodeName(property.Description),
                    property.Value,
                    property.ValueType));
        }

        public object GetNodeForProperty(object item, ItemProperty property)
        {
            if (item == null) item = root;
            return ((BaseNode) item).GetNodeForProperty(property);
        }

        #endregion

        #region IOpcBrowser_FindItem Members

        /// <summary>
        /// Item ids and full node names share one format, so looking up an item is just FindNode.
        /// </summary>
        public object FindItem(string itemId)
        {
            return FindNode(itemId);
        }

        #endregion

        #region IOpcDataSource Members

        /// <summary>
        /// Read, history and write requests go straight to the node; node types that do not
        /// override these methods ignore the request and never invoke the callback.
        /// </summary>
        public void AsyncRead(object item, AsyncReadCallback callback)
        {
            if (item == null) item = root;
            ((BaseNode) item).AsyncRead(callback);
        }

        public void AsyncReadHistory(object item, System.DateTime startTime, System.DateTime endTime, AsyncReadHistoryCallback callback)
        {
            if (item == null) item = root;
            ((BaseNode) item).AsyncReadHistory(startTime, endTime, callback);
        }

        public void AsyncWrite(object item, object value, AsyncWriteCallback callback)
        {
            if (item == null) item = root;
            ((BaseNode) item).AsyncWrite(value, callback);
        }

        #endregion

        #region IOpcDataSource2 Members

        public bool CanAdvise
        {
            get { return true; }
        }

        public void Advise(object item, IOpcDaServerItem serverItem)
        {
            // обновления от сервера не передаются
        }

        public void Unadvise(object item)
        {
            // обновления от сервера не передаются
        }

        #endregion

        #region IOpcDataSource2_GetItemId members

		/// <summary>
		/// Returns the same string that FindItem accepts, so an id reported here can be resolved
		/// back to the node.
		/// </summary>
		public string GetItemId(object item)
		{
            return GetNodeFullName(item);
		}
        #endregion
    }

    /// <summary>
    /// Default node: empty Name and Id, no IdContext, no children, not an item, no properties, and
    /// I/O methods that do nothing. Subclasses override only what they support.
    /// </summary>
    class BaseNode
    {
        public virtual string Name
        {
            get { return ""; }
        }
        
        /// <summary>
        /// Parent used to build full ids; a null value ends the upward walk in GetNodeFullName.
        /// </summary>
        public virtual BaseNode IdContext
        {
            get { return null; }
        }
        
        public virtual string Id
        {
            get { return ""; }
        }

        public virtual BaseNode[] GetChildren()
        {
            return Array<BaseNode>.Empty;
        }

        public virtual BaseNode FindChildByName(string name)
        {
            return null;
        }

        /// <summary>
        /// Resolves one decoded segment of a full id. FindNode calls this, while browsing by
        /// display name goes through FindChildByName.
        /// </summary>
        public virtual BaseNode FindDescendantById(string id)
        {
            return null;
        }

        public virtual bool IsItem
        {
            get { return false; }
        }

        public virtual ItemProperty[] ItemProperties
        {
            get { return Array<ItemProperty>.Empty; }
        }

        public virtual BaseNode GetNodeForProperty(ItemProperty property)
        {
            return null;
        }

        public virtual void AsyncRead(AsyncReadCallback callback)
        {
            
        }

        public virtual void AsyncReadHistory(System.DateTime startTime, System.DateTime endTime, AsyncReadHistoryCallback callback)
        {
        }

        public virtual void AsyncWrite(object value, AsyncWriteCallback callback)
        {
        }
    }

    /// <summary>
    /// Group whose children are a fixed array assigned through StaticChildren, plus children
    /// computed on demand through the overridable dynamic hooks. Dynamic children are listed first
    /// and take precedence in lookups over a static child with the same name.
    /// </summary>
    class BaseGroupNode : BaseNode
    {
        BaseNode[] staticChildren;
        Dictionary<string, BaseNode> staticChildrenByName;
        
        public BaseNode[] StaticChildren
        {
            get { return staticChildren; }
            set
            {
                staticChildren = value;
                // The name index is rebuilt each time the array is assigned. ToDictionary throws
                // on two children with the same Name, so static siblings need distinct names.
                // Until StaticChildren is assigned, both the array and the index are null.
                staticChildrenByName = staticChildren.ToDictionary(child => child.Name);
            }
        }

        protected virtual IEnumerable<BaseNode> GetDynamicChildren()
        {
            return Array<BaseNode>.Empty;
        }

        protected virtual BaseNode FindDynamicChildByName(string name)
        {
            return null;
        }

        /// <summary>
        /// By default an id is looked up as a name, which works because these nodes use Name as Id.
        /// </summary>
        protected virtual BaseNode FindDynamicDescendantById(string id)
        {
            return FindDynamicChildByName(id);
        }

        public override BaseNode[] GetChildren()
        {
            IEnumerable<BaseNode> dynamicChildren = GetDynamicChildren();
            // When there are no dynamic children, the static array itself is returned rather than
            // a copy.
            if (dynamicChildren == Array<BaseNode>.Empty || dynamicChildren == null || !dynamicChildren.Any())
                return staticChildren;
            // Dynamic children come before static ones; for the root this lists devices before the
            // device-list history node.
            return dynamicChildren.Concat(staticChildren).ToArray();
        }

        public override BaseNode FindChildByName(string name)
        {
            BaseNode node = FindDynamicChildByName(name);
            if (node != null)
                return node;
            // Static children are consulted only when the dynamic lookup returns null.
            node = staticChildrenByName.FindObject(name);
            return node;
        }

        public override BaseNode FindDescendantById(string id)
        {
            BaseNode node = FindDynamicDescendantById(id);
            if (node != null)
                return node;
            node = staticChildrenByName.FindObject(id);
            return node;
        }
    }

    /// <summary>
    /// Named folder whose Id equals its Name and whose IdContext is the parent passed in, so it
    /// appears as one segment in the full ids below it.
    /// </summary>
    class StaticGroupNode : BaseGroupNode
    {
        string name;
        BaseNode parentNode;

        public StaticGroupNode(string name, BaseNode parentNode)
        {
            this.name = name;
            this.parentNode = parentNode;
        }

        public override string Name
        {
            get { return name; }
        }
        
        public override BaseNode IdContext
        {
            get { return parentNode; }
        }
        
        public override string Id
        {
            get { return Name; }
        }
    }

    /// <summary>
    /// Presents several nodes as one. Its children are those of mainNode followed by each extra
    /// node's children in order. Lookups return the first hit, trying mainNode and then the extras.
    /// Identity, properties and I/O come from mainNode alone.
    /// </summary>
    class CombiningNode : BaseNode
    {
        BaseNode mainNode;
        BaseNode[] nodes;

        public CombiningNode(BaseNode mainNode, params BaseNode[] nodes)
        {
            this.mainNode = mainNode;
            this.nodes = nodes;
        }

        public override string Name
        {
            get { return mainNode.Name; }
        }

        public override BaseNode IdContext
        {
            get { return mainNode.IdContext; }
        }

        public override string Id
        {
            get { return mainNode.Id; }
        }

        public override BaseNode[] GetChildren()
        {
            return mainNode.GetChildren().Concat(nodes.SelectMany(node => node.GetChildren())).ToArray();
        }

        public override BaseNode FindChildByName(string name)
        {
            BaseNode node = mainNode.FindChildByName(name);
            if (node != null) return node;
            foreach (BaseNode nd in nodes)
            {
                node = nd.FindChildByName(name);
                if (node != null) return node;
            }
            return null;
        }

        public override BaseNode FindDescendantById(string id)
        {
            BaseNode node = mainNode.FindDescendantById(id);
            if (node != null) return node;
            foreach (BaseNode nd in nodes)
            {
                node = nd.FindDescendantById(id);
                if (node != null) return node;
            }
            return null;
        }

        public override bool IsItem
        {
            get { return mainNode.IsItem; }
        }

        public override ItemProperty[] ItemProperties
        {
            get { return mainNode.ItemProperties; }
        }

        public override BaseNode GetNodeForProperty(ItemProperty property)
        {
            return mainNode.GetNodeForProperty(property);
        }

        public override void AsyncRead(AsyncReadCallback callback)
        {
            mainNode.AsyncRead(callback);
        }

        public override void AsyncReadHistory(System.DateTime startTime, System.DateTime endTime, AsyncReadHistoryCallback callback)
        {
            mainNode.AsyncReadHistory(startTime, endTime, callback);
        }

        public override void AsyncWrite(object value, AsyncWriteCallback callback)
        {
            mainNode.AsyncWrite(value, callback);
        }
    }

    /// <summary>
    /// Root of the tree. Its dynamic children are the Node of each device state in core, and its
    /// single static child is the device-list change history. As the root, it never adds a segment
    /// to full ids.
    /// </summary>
    class LPortDeviceListNode : BaseGroupNode
    {
        LPortDataSource core;

        public LPortDeviceListNode(LPortDataSource core)
        {
            this.core = core;
            StaticChildren = new BaseNode[]
                {
                    new LPortLocalHistoryItemNode(core.deviceListChangedHistory, this)
                };
        }

        protected override IEnumerable<BaseNode> GetDynamicChildren()
        {
            return core.DeviceStates.Select(device => device.Node);
        }

        /// <summary>
        /// Device lookup by name is delegated to core; a null result falls through to the static
        /// history child.
        /// </summary>
        protected override BaseNode FindDynamicChildByName(string name)
        {
            LPortDeviceState device = core.FindDeviceByName(name);
            if (device != null)
                return device.Node;
            return null;
        }
    }

    /// <summary>
    /// Folder for one device. Its static children are the link-statistics group and the
    /// config-change and call-result histories; its dynamic children are the device's top-level
    /// protocol items, filtered and wrapped on every call. It leaves IdContext null, so full ids of
    /// the nodes beneath it start with the device name.
    /// </summary>
    class LPortDeviceNode : BaseGroupNode
    {
        internal readonly LPortDeviceState device;

        public LPortDeviceNode(LPortDeviceState device)
        {
            this.device = device;
            StaticChildren = new BaseNode[]
                {
                    GetDeviceLinkGroup(device, this),
                    new LPortLocalHistoryItemNode(device.ConfigChangeJournal, this),
                    new LPortLocalHistoryItemNode(device.CallResults, this)
                };
        }

        private static BaseNode GetDeviceLinkGroup(LPortDeviceState device, BaseNode parent)
        {
            // Builds the link group: one statistics folder for each counter item, one for the URL
            // item, and the request-results history as the last child.
            var linkNode = new StaticGroupNode("$Связь", parent);
            linkNode.StaticChildren =
                new Util.SimpleDataItem<LPortDeviceState, int>[]
                    {
                        LPortDeviceState.TotalCallsCountItem,
                        LPortDeviceState.GoodCallsCountItem,
                        LPortDeviceState.SentBytesItem,
                        LPortDeviceState.ReceivedBytesItem
                    }
                    .Select(item => GetDeviceStatGroupItem(device, item, linkNode))
                    .Concat(new BaseNode[] {GetDeviceStatGroupItem(device, LPortDeviceState.UrlItem, linkNode)})
                    .Concat(new LPortLocalHistoryItemNode[] {new LPortLocalHistoryItemNode(device.RequestResults, linkNode)})
                    .ToArray();
            return linkNode;
        }

        /// <summary>
        /// Each statistic becomes a folder holding a current-value node with a fixed display name,
        /// followed by one node for each history the device keeps for that item.
        /// </summary>
        static BaseNode GetDeviceStatGroupItem(LPortDeviceState device, Util.IDataItem item, BaseNode parent)
        {
            var groupNode = new StaticGroupNode(item.Name, parent);
            groupNode.StaticChildren =
                new BaseNode[] {new LPortLocalDataItemNode(device, item, "Текущие данные", groupNode)}
                .Concat(device.GetHistoryItems(item).Select(historyItem => (BaseNode) new LPortLocalHistoryItemNode(historyItem, groupNode)))
                .ToArray();
            return groupNode;
        }

        public override string Name
        {
            get { return device.Name; }
        }

        public override string Id
        {
            get { return Name; }
        }

        protected override IEnumerable<BaseNode> GetDynamicChildren()
        {
            // New LPortItemNode wrappers are created on each call, so repeated browses yield
            // different objects for the same item.
            return LPortDataSource.FilterItems(device.GetItemChildren(null)).Select(item => new LPortItemNode(device, item, this));
        }

        protected override BaseNode FindDynamicChildByName(string name)
        {
            // A name made of the prefix followed by an integer addresses a property: prefix plus 5
            // looks up the property with id 5 and, if it maps to an item, returns that item's
            // node. If any of these steps fails, the name is looked up as an ordinary item name
            // instead.
            if (name.StartsWith(LPortDataSource.PropertyNamePrefix))
            {
                int? propertyId = ConvertHlp.ToTypeOrDefault<int?>(name.Substring(LPortDataSource.PropertyNamePrefix.Length));
                if (propertyId != null)
                {
                    var property = ItemProperties.FirstOrDefault(p => p.PropertyId == propertyId);
                    if (property != null)
                    {
                        BaseNode node = GetNodeForProperty(property);
                        if (node != null)
                            return node;
                    }
                }
            }
            // A null parent asks for the device's top-level items.
            Dormevan.LPort.Protocol.IItem item = device.FindItemByName(null, name);
            if (item != null)
                return new LPortItemNode(device, item, this);
            return null;
        }

        public override ItemProperty[] ItemProperties
        {
            get { return LPortDataSource.GetItemProperties(device, null); }
        }

        public override BaseNode GetNodeForProperty(ItemProperty property)
        {
            Dormevan.LPort.Protocol.IItem item = LPortDataSource.GetItemForProperty(device, null, property);
            if (item == null) return null;
            return new LPortItemNode(device, item, this);
        }
    }

    /// <summary>
    /// Wraps one protocol item of a device. Its children and property targets are fetched from the
    /// device on each request, and reads and writes are forwarded to the device's core together
    /// with the device and the item.
    /// </summary>
    class LPortItemNode : BaseNode
    {
        internal readonly LPortDeviceState device;
        internal readonly Dormevan.LPort.Protocol.IItem item;
        BaseNode parentNode;

        public LPortItemNode(LPortDeviceState device, Dormevan.LPort.Protocol.IItem item, BaseNode parentNode)
        {
            this.device = device;
            this.item = item;
            this.parentNode = parentNode;
        }

        public override string Name
        {
            get { return LPortDataSource.GetOpcItemName(item); }
        }

        public override BaseNode IdContext
        {
            get { return parentNode; }
        }

        public override string Id
        {
            get { return Name; }
        }

        /// <summary>
        /// Ids and names coincide for items, so a descendant search is a single-level child search.
        /// </summary>
        public override BaseNode FindDescendantById(string id)
        {
            return FindChildByName(id);
        }

        public override BaseNode[] GetChildren()
        {
            return LPortDataSource.FilterItems(device.GetItemChildren(item)).Select(child => new LPortItemNode(device, child, this)).ToArray();
        }

        public override BaseNode FindChildByName(string name)
        {
            // Same property-name handling as in LPortDeviceNode, with this item as the owner of
            // the properties.
            if (name.StartsWith(LPortDataSource.PropertyNamePrefix))
            {
                int? propertyId = ConvertHlp.ToTypeOrDefault<int?>(name.Substring(LPortDataSource.PropertyNamePrefix.Length));
                if (propertyId != null)
                {
                    var property = ItemProperties.FirstOrDefault(p => p.PropertyId == propertyId);
                    if (property != null)
                    {
                        BaseNode node = GetNodeForProperty(property);
                        if (node != null)
                            return node;
                    }
                }
            }
            Dormevan.LPort.Protocol.IItem child = device.FindItemByName(item, name);
            if (child == null)
                return null;
            return new LPortItemNode(device, child, this);
        }

        public override bool IsItem
        {
            get { return LPortDataSource.IsItem(item); }
        }

        public override ItemProperty[] ItemProperties
        {
            get { return LPortDataSource.GetItemProperties(device, item); }
        }

        public override BaseNode GetNodeForProperty(ItemProperty property)
        {
            // The local variable shadows the field; this.item is the owner passed to
            // GetItemForProperty.
            Dormevan.LPort.Protocol.IItem item = LPortDataSource.GetItemForProperty(device, this.item, property);
            if (item == null) return null;
            return new LPortItemNode(device, item, this);
        }

        public override void AsyncRead(AsyncReadCallback callback)
        {
            // Reads, history reads and writes all go through device.Core with this device and
            // item.
            device.Core.AsyncRead(device, item, callback);
        }

        public override void AsyncReadHistory(System.DateTime startTime, System.DateTime endTime, AsyncReadHistoryCallback callback)
        {
            device.Core.AsyncReadHistory(device, item, startTime, endTime, callback);
        }

        public override void AsyncWrite(object value, AsyncWriteCallback callback)
        {
            device.Core.AsyncWrite(device, item, value, callback);
        }
    }

    /// <summary>
    /// Leaf backed by an in-memory history. It is always an item, answers reads with its last value
    /// and answers history requests with its stored values; writes fall back to the empty base
    /// method.
    /// </summary>
    class LPortLocalHistoryItemNode : BaseNode
    {
        internal readonly HistoryItem item;
        BaseNode parentNode;

        public LPortLocalHistoryItemNode(HistoryItem item, BaseNode parentNode)
        {
            this.item = item;
            this.parentNode = parentNode;
        }

        public override string Name
        {
            get { return item.Name; }
        }

        public override BaseNode IdContext
        {
            get { return parentNode; }
        }

        public override string Id
        {
            get { return Name; }
        }

        public override bool IsItem
        {
            get { return true; }
        }

        public override void AsyncRead(AsyncReadCallback callback)
        {
            // Before any value has been recorded, a read still answers: a null value with
            // BadOutOfService quality, stamped with the current UTC time.
            callback(item.LastValue ?? new OpcValue(System.DateTime.UtcNow, null, OpcQuality.BadOutOfService), null);
        }

        public override void AsyncReadHistory(System.DateTime startTime, System.DateTime endTime, AsyncReadHistoryCallback callback)
        {
            // The stored values are handed over with a null second argument.
            callback(item.Values, null);
        }
    }

    /// <summary>
    /// Leaf that computes a device statistic on each read. A non-null nameOverride replaces the
    /// item's own name, as for the current-value nodes in the statistics folders.
    /// </summary>
    class LPortLocalDataItemNode : BaseNode
    {
        internal readonly LPortDeviceState device;
        internal readonly Util.IDataItem item;
        string nameOverride;
        BaseNode parentNode;

        public LPortLocalDataItemNode(LPortDeviceState device, Util.IDataItem item, string nameOverride, BaseNode parentNode)
        {
            this.device = device;
            this.item = item;
            this.nameOverride = nameOverride;
            this.parentNode = parentNode;
        }

        public override string Name
        {
            get { return nameOverride ?? item.Name; }
        }

        public override BaseNode IdContext
        {
            get { return parentNode; }
        }

        public override string Id
        {
            get { return Name; }
        }

        public override bool IsItem
        {
            get { return true; }
        }

        public override ItemProperty[] ItemProperties
        {
            get { return item.GetProperties(device); }
        }

        public override void AsyncRead(AsyncReadCallback callback)
        {
            // The value is computed for the current UTC moment, so each read reflects the counters
            // at the time of the read.
            var now = System.DateTime.UtcNow;
            OpcValue value = item.GetCurrentValue(device, now);
            callback(value, null);
        }
    }
}
