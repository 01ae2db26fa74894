// Stand-in for the OPC Foundation UA .NET stack (Opc.Ua id tables and enums), which is not served here.
// Only the ids the project uses, with the numbers of the UA specification.
namespace Opc.Ua;

public enum NodeClass { Unspecified = 0, Object = 1, Variable = 2, Method = 4, ObjectType = 8, VariableType = 16, ReferenceType = 32, DataType = 64, View = 128 }
public enum BrowseDirection { Forward = 0, Inverse = 1, Both = 2 }
[Flags] public enum BrowseResultMask : uint { None = 0, ReferenceTypeId = 1, IsForward = 2, NodeClass = 4, BrowseName = 8, DisplayName = 16, TypeDefinition = 32, All = 63 }
[Flags] public enum AttributeWriteMask : uint { None = 0 }
public enum TimestampsToReturn { Source = 0, Server = 1, Both = 2, Neither = 3 }
public enum MonitoringMode { Disabled = 0, Sampling = 1, Reporting = 2 }
public enum ApplicationType { Server = 0, Client = 1, ClientAndServer = 2, DiscoveryServer = 3 }
public enum BuiltInType
{
    Null = 0, Boolean = 1, SByte = 2, Byte = 3, Int16 = 4, UInt16 = 5, Int32 = 6, UInt32 = 7, Int64 = 8, UInt64 = 9, Float = 10,
    Double = 11, String = 12, DateTime = 13, Guid = 14, ByteString = 15, XmlElement = 16, NodeId = 17, ExpandedNodeId = 18,
    StatusCode = 19, QualifiedName = 20, LocalizedText = 21, ExtensionObject = 22, DataValue = 23, Variant = 24, DiagnosticInfo = 25
}

public static class Attributes
{
    public const uint NodeId = 1, NodeClass = 2, BrowseName = 3, DisplayName = 4, Description = 5, WriteMask = 6, UserWriteMask = 7,
        EventNotifier = 12, Value = 13, DataType = 14, ValueRank = 15, ArrayDimensions = 16, AccessLevel = 17, UserAccessLevel = 18,
        MinimumSamplingInterval = 19, Historizing = 20, Executable = 21, UserExecutable = 22;
    public static string GetBrowseName(uint id) =>
        typeof(Attributes).GetFields().FirstOrDefault(f => f.IsLiteral && (uint)f.GetRawConstantValue() == id)?.Name ?? id.ToString();
}

public static class AccessLevels
{
    public const byte None = 0, CurrentRead = 1, CurrentWrite = 2, HistoryRead = 4;
}

public static class ValueRanks
{
    public const int Scalar = -1, OneOrMoreDimensions = 0, OneDimension = 1;
}

public static class BrowseNames
{
    public const string DefaultXml = "Default XML", DefaultBinary = "Default Binary";
}

public static class DataTypeIds
{
    public static readonly NodeId Boolean = new NodeId(1), SByte = new NodeId(2), Byte = new NodeId(3), Int16 = new NodeId(4),
        UInt16 = new NodeId(5), Int32 = new NodeId(6), UInt32 = new NodeId(7), Int64 = new NodeId(8), UInt64 = new NodeId(9),
        Float = new NodeId(10), Double = new NodeId(11), String = new NodeId(12), DateTime = new NodeId(13), LocalizedText = new NodeId(21),
        BaseDataType = new NodeId(24), Range = new NodeId(884), EUInformation = new NodeId(887), TimeZoneDataType = new NodeId(8912);
}

public static class ObjectIds
{
    public static readonly NodeId ObjectsFolder = new NodeId(85), Server = new NodeId(2253);
}

public static class ObjectTypeIds
{
    public static readonly NodeId BaseObjectType = new NodeId(58), FolderType = new NodeId(61);
}

public static class VariableTypeIds
{
    public static readonly NodeId BaseDataVariableType = new NodeId(63), PropertyType = new NodeId(68),
        ServerStatusType = new NodeId(2138), AnalogItemType = new NodeId(2368), MultiStateDiscreteType = new NodeId(2376);
}

public static class VariableIds
{
    public static readonly NodeId Server_NamespaceArray = new NodeId(2255), Server_ServerStatus = new NodeId(2256),
        Server_ServerStatus_CurrentTime = new NodeId(2258);
}

public static class ReferenceTypeIds
{
    public static readonly NodeId References = new NodeId(31), NonHierarchicalReferences = new NodeId(32),
        HierarchicalReferences = new NodeId(33), HasChild = new NodeId(34), Organizes = new NodeId(35), HasEventSource = new NodeId(36),
        HasModellingRule = new NodeId(37), HasEncoding = new NodeId(38), HasTypeDefinition = new NodeId(40), GeneratesEvent = new NodeId(41),
        Aggregates = new NodeId(44), HasSubtype = new NodeId(45), HasProperty = new NodeId(46), HasComponent = new NodeId(47);

    /// <summary>The reference type hierarchy (subtype to supertype).</summary>
    internal static readonly Dictionary<NodeId, NodeId> Supertypes = new()
    {
        [NonHierarchicalReferences] = References, [HierarchicalReferences] = References,
        [HasChild] = HierarchicalReferences, [Organizes] = HierarchicalReferences, [HasEventSource] = HierarchicalReferences,
        [Aggregates] = HasChild, [HasSubtype] = HasChild, [HasProperty] = Aggregates, [HasComponent] = Aggregates,
        [HasModellingRule] = NonHierarchicalReferences, [HasEncoding] = NonHierarchicalReferences,
        [HasTypeDefinition] = NonHierarchicalReferences, [GeneratesEvent] = NonHierarchicalReferences,
    };

    internal static bool IsTypeOf(NodeId subType, NodeId superType)
    {
        for (var t = subType; t != null; Supertypes.TryGetValue(t, out t))
            if (t == superType) return true;
        return false;
    }
}

public static class ReferenceTypes
{
    public static string GetBrowseName(uint id) =>
        typeof(ReferenceTypeIds).GetFields().FirstOrDefault(f => f.IsStatic && f.GetValue(null) is NodeId n && n == new NodeId(id))?.Name;
}
