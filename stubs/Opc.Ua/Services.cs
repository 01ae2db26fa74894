// Stand-in for the OPC Foundation UA .NET stack (Opc.Ua service and data types), which is not served here.
// Plain objects with the members the project and its tests use; nothing is encoded.
namespace Opc.Ua;

public class ReadValueId { public NodeId NodeId { get; set; } public uint AttributeId { get; set; } = Attributes.Value; public bool Processed { get; set; } }
public class WriteValue { public NodeId NodeId { get; set; } public uint AttributeId { get; set; } = Attributes.Value; public DataValue Value { get; set; } public bool Processed { get; set; } }
public class HistoryReadValueId { public NodeId NodeId { get; set; } public bool Processed { get; set; } public byte[] ContinuationPoint { get; set; } }
public class HistoryReadValueIdCollection : List<HistoryReadValueId> { }

public class HistoryReadDetails : IEncodeable { }
public class ReadRawModifiedDetails : HistoryReadDetails
{
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public bool IsReadModified { get; set; }
    public bool ReturnBounds { get; set; }
}

public class HistoryReadResult
{
    public StatusCode StatusCode { get; set; }
    public ExtensionObject HistoryData { get; set; } = new ExtensionObject();
    public byte[] ContinuationPoint { get; set; }
}
public class HistoryReadResultCollection : List<HistoryReadResult>
{
    public HistoryReadResultCollection() { }
    public HistoryReadResultCollection(IEnumerable<HistoryReadResult> results) : base(results) { }
}
public class HistoryData : IEncodeable { public DataValueCollection DataValues { get; set; } = new DataValueCollection(); }

public class HistoryUpdateDetails { }
public class HistoryUpdateResult { }
public class CallMethodRequest { }
public class CallMethodResult { }

public class MonitoringFilter : IEncodeable { }
public class DataChangeFilter : MonitoringFilter { }
/// <summary>The project reads only StartTime (a history subscription from that time on).</summary>
public class AggregateFilter : MonitoringFilter { public DateTime StartTime { get; set; } }
public class MonitoringFilterResult : IEncodeable { }

public class MonitoringParameters
{
    public uint ClientHandle { get; set; }
    public double SamplingInterval { get; set; }
    public ExtensionObject Filter { get; set; }
    public uint QueueSize { get; set; } = 1;
    public bool DiscardOldest { get; set; } = true;
}

public class MonitoredItemCreateRequest
{
    public ReadValueId ItemToMonitor { get; set; }
    public MonitoringMode MonitoringMode { get; set; } = MonitoringMode.Reporting;
    public MonitoringParameters RequestedParameters { get; set; } = new MonitoringParameters();
    public bool Processed { get; set; }
}

public class MonitoredItemModifyRequest
{
    public uint MonitoredItemId { get; set; }
    public MonitoringParameters RequestedParameters { get; set; } = new MonitoringParameters();
    public bool Processed { get; set; }
}

public class MonitoredItemCreateResult
{
    public StatusCode StatusCode { get; set; }
    public uint MonitoredItemId { get; set; }
    public double RevisedSamplingInterval { get; set; }
    public uint RevisedQueueSize { get; set; }
}

public class MonitoredItemModifyResult
{
    public StatusCode StatusCode { get; set; }
    public double RevisedSamplingInterval { get; set; }
    public uint RevisedQueueSize { get; set; }
}

public class MonitoredItemNotification { public uint ClientHandle { get; set; } public DataValue Value { get; set; } }

public class ReferenceDescription
{
    public NodeId ReferenceTypeId { get; set; }
    public bool IsForward { get; set; }
    public ExpandedNodeId NodeId { get; set; }
    public QualifiedName BrowseName { get; set; }
    public LocalizedText DisplayName { get; set; }
    public NodeClass NodeClass { get; set; }
    public ExpandedNodeId TypeDefinition { get; set; }
    /// <summary>Set by a node manager when the target's attributes are still to be filled in.</summary>
    public bool Unfiltered { get; set; }
    public override string ToString() => DisplayName + " " + NodeId;
}
public class ReferenceDescriptionCollection : List<ReferenceDescription> { }

public class RelativePathElement
{
    public NodeId ReferenceTypeId { get; set; }
    public bool IsInverse { get; set; }
    public bool IncludeSubtypes { get; set; } = true;
    public QualifiedName TargetName { get; set; }
}

public interface IReference { NodeId ReferenceTypeId { get; } bool IsInverse { get; } ExpandedNodeId TargetId { get; } }
public class ReferenceNode : IReference
{
    public NodeId ReferenceTypeId { get; set; }
    public bool IsInverse { get; set; }
    public ExpandedNodeId TargetId { get; set; }
}

public class Range : IEncodeable { public double High { get; set; } public double Low { get; set; } public Range() { } }
public class EUInformation : IEncodeable
{
    public string NamespaceUri { get; set; }
    public int UnitId { get; set; }
    public LocalizedText DisplayName { get; set; }
    public override string ToString() => DisplayName?.ToString();
}
public class TimeZoneDataType : IEncodeable { public short Offset { get; set; } public bool DaylightSavingInOffset { get; set; } }
public class ServerStatusDataType : IEncodeable { public DateTime StartTime { get; set; } public DateTime CurrentTime { get; set; } }

public class ApplicationDescription
{
    public LocalizedText ApplicationName { get; set; }
    public string ApplicationUri { get; set; }
    public ApplicationType ApplicationType { get; set; }
}
public class EndpointDescription { public string EndpointUrl { get; set; } public ApplicationDescription Server { get; set; } }
public class EndpointConfiguration
{
    public static EndpointConfiguration Create(ApplicationConfiguration configuration) => new EndpointConfiguration();
}
public class ConfiguredEndpoint
{
    public EndpointDescription Description { get; }
    public EndpointConfiguration Configuration { get; }
    public ConfiguredEndpoint(object collection, EndpointDescription description, EndpointConfiguration configuration)
    {
        Description = description; Configuration = configuration ?? new EndpointConfiguration();
    }
    public Uri EndpointUrl => new Uri(Description.EndpointUrl);
}

public interface IUserIdentity { string DisplayName { get; } }
/// <summary>The anonymous user.</summary>
public class UserIdentity : IUserIdentity { public string DisplayName => "Anonymous"; }

public class RequestHeader { public DateTime Timestamp { get; set; } = DateTime.UtcNow; }
public class ResponseHeader { public DateTime Timestamp { get; set; } = DateTime.UtcNow; public StatusCode ServiceResult { get; set; } }

/// <summary>A node read by the client (Session.ReadNodes).</summary>
public class Node
{
    public NodeId NodeId { get; set; }
    public NodeClass NodeClass { get; set; }
    public QualifiedName BrowseName { get; set; }
    public LocalizedText DisplayName { get; set; }
    public override string ToString() => DisplayName?.ToString() ?? NodeId?.ToString();
}

/// <summary>A Variable node read by the client, with its data type and access level.</summary>
public class VariableNode : Node
{
    public NodeId DataType { get; set; }
    public byte AccessLevel { get; set; }
}
