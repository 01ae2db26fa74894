// Stand-in for the OPC Foundation UA .NET stack (Opc.Ua built-in types), which is not served here.
// Only the types and members the project calls; plain in-process objects, no binary encoding.
using System.Collections;
using System.Globalization;

namespace Opc.Ua;

public enum IdType { Numeric = 0, String = 1, Guid = 2, Opaque = 3 }

public class NodeId : IEquatable<NodeId>
{
    public static readonly NodeId Null = new NodeId(0u, 0);
    public ushort NamespaceIndex { get; }
    public IdType IdType { get; }
    /// <summary>A boxed uint for numeric ids, a string for string ids, a Guid, or a byte[].</summary>
    public object Identifier { get; }

    public NodeId(uint id, ushort ns = 0) { Identifier = id; NamespaceIndex = ns; IdType = IdType.Numeric; }
    public NodeId(string id, ushort ns) { Identifier = id; NamespaceIndex = ns; IdType = IdType.String; }
    public NodeId(Guid id, ushort ns) { Identifier = id; NamespaceIndex = ns; IdType = IdType.Guid; }
    public NodeId(byte[] id, ushort ns) { Identifier = id; NamespaceIndex = ns; IdType = IdType.Opaque; }

    /// <summary>
    /// Here a string, Guid or opaque id counts as null in any namespace, while the UA stack never
    /// treats an id with a nonzero namespace index as null.
    /// </summary>
    public static bool IsNull(NodeId id) => id is null || id.IdType switch
    {
        IdType.Numeric => (uint)id.Identifier == 0 && id.NamespaceIndex == 0,
        IdType.String => string.IsNullOrEmpty((string)id.Identifier),
        IdType.Guid => (Guid)id.Identifier == Guid.Empty,
        _ => ((byte[])id.Identifier).Length == 0,
    };

    /// <summary>Parses "ns=2;s=Dev:Item", "i=85", "g=...", "b=..." (the form ToString writes).</summary>
    public static NodeId Parse(string text)
    {
        if (string.IsNullOrEmpty(text)) return Null;
        ushort ns = 0;
        var t = text;
        if (t.StartsWith("ns=", StringComparison.Ordinal))
        {
            var semi = t.IndexOf(';');
            if (semi < 0 || !ushort.TryParse(t.AsSpan(3, semi - 3), NumberStyles.None, CultureInfo.InvariantCulture, out ns))
                throw new ServiceResultException(StatusCodes.BadNodeIdInvalid, "Invalid NodeId: " + text);
            t = t.Substring(semi + 1);
        }
        if (t.Length >= 2 && t[1] == '=')
        {
            var body = t.Substring(2);
            switch (t[0])
            {
                case 'i' when uint.TryParse(body, NumberStyles.None, CultureInfo.InvariantCulture, out var n): return new NodeId(n, ns);
                case 's': return new NodeId(body, ns);
                case 'g' when Guid.TryParse(body, out var g): return new NodeId(g, ns);
                case 'b': return new NodeId(Convert.FromBase64String(body), ns);
            }
        }
        throw new ServiceResultException(StatusCodes.BadNodeIdInvalid, "Invalid NodeId: " + text);
    }

    public override string ToString()
    {
        var prefix = NamespaceIndex == 0 ? "" : "ns=" + NamespaceIndex + ";";
        return IdType switch
        {
            IdType.Numeric => prefix + "i=" + Identifier,
            IdType.String => prefix + "s=" + Identifier,
            IdType.Guid => prefix + "g=" + Identifier,
            _ => prefix + "b=" + Convert.ToBase64String((byte[])Identifier),
        };
    }

    public bool Equals(NodeId other) => other is not null && other.NamespaceIndex == NamespaceIndex && other.IdType == IdType &&
        (IdType == IdType.Opaque ? ((byte[])Identifier).AsSpan().SequenceEqual((byte[])other.Identifier) : Identifier.Equals(other.Identifier));
    public override bool Equals(object obj) => Equals(obj as NodeId);
    public override int GetHashCode() => HashCode.Combine(NamespaceIndex, IdType == IdType.Opaque ? ((byte[])Identifier).Length : Identifier.GetHashCode());
    public static bool operator ==(NodeId a, NodeId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(NodeId a, NodeId b) => !(a == b);
    public static implicit operator NodeId(uint id) => new NodeId(id);
}

public class ExpandedNodeId : IEquatable<ExpandedNodeId>
{
    public NodeId InnerNodeId { get; }
    public string NamespaceUri { get; }

    public ExpandedNodeId(NodeId nodeId, string namespaceUri = null) { InnerNodeId = nodeId ?? NodeId.Null; NamespaceUri = namespaceUri; }

    /// <summary>The NodeId in the given table: the namespace URI (if any) is turned into its index.</summary>
    public NodeId ToNodeId(NamespaceTable namespaceTable)
    {
        if (NamespaceUri == null) return InnerNodeId;
        var ns = namespaceTable?.GetIndex(NamespaceUri) ?? -1;
        if (ns < 0) return null;
        var id = InnerNodeId;
        return id.IdType switch
        {
            IdType.Numeric => new NodeId((uint)id.Identifier, (ushort)ns),
            IdType.String => new NodeId((string)id.Identifier, (ushort)ns),
            IdType.Guid => new NodeId((Guid)id.Identifier, (ushort)ns),
            _ => new NodeId((byte[])id.Identifier, (ushort)ns),
        };
    }

    public override string ToString() => NamespaceUri == null ? InnerNodeId.ToString() : "nsu=" + NamespaceUri + ";" + InnerNodeId.ToString();
    public bool Equals(ExpandedNodeId other) => other is not null && other.InnerNodeId == InnerNodeId && other.NamespaceUri == NamespaceUri;
    public override bool Equals(object obj) => Equals(obj as ExpandedNodeId);
    public override int GetHashCode() => InnerNodeId.GetHashCode();
    public static implicit operator ExpandedNodeId(NodeId nodeId) => nodeId is null ? null : new ExpandedNodeId(nodeId);
}

public class QualifiedName
{
    public string Name { get; }
    public ushort NamespaceIndex { get; }
    public QualifiedName(string name, ushort namespaceIndex = 0) { Name = name; NamespaceIndex = namespaceIndex; }
    public override string ToString() => NamespaceIndex == 0 ? Name : NamespaceIndex + ":" + Name;
    public override bool Equals(object obj) => obj is QualifiedName q && q.Name == Name && q.NamespaceIndex == NamespaceIndex;
    public override int GetHashCode() => HashCode.Combine(Name, NamespaceIndex);
    public static bool operator ==(QualifiedName a, QualifiedName b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(QualifiedName a, QualifiedName b) => !(a == b);
    public static implicit operator QualifiedName(string name) => name == null ? null : new QualifiedName(name);
}

public class LocalizedText
{
    public string Locale { get; }
    public string Text { get; }
    public LocalizedText(string text) { Text = text; }
    public LocalizedText(string locale, string text) { Locale = locale; Text = text; }
    public override string ToString() => Text;
    public override bool Equals(object obj) => obj is LocalizedText t && t.Text == Text && t.Locale == Locale;
    public override int GetHashCode() => HashCode.Combine(Text, Locale);
    public static implicit operator LocalizedText(string text) => text == null ? null : new LocalizedText(text);
}

public enum LimitBits { None = 0, Low = 0x100, High = 0x200, Constant = 0x300 }

public struct StatusCode : IEquatable<StatusCode>
{
    public uint Code { get; set; }
    public StatusCode(uint code) { Code = code; }
    public LimitBits LimitBits
    {
        get => (LimitBits)(Code & 0x300);
        set => Code = (Code & ~0x300u) | ((uint)value & 0x300u);
    }
    public static bool IsGood(StatusCode code) => (code.Code & 0xC0000000) == 0;
    public static bool IsBad(StatusCode code) => (code.Code & 0x80000000) != 0;
    public bool Equals(StatusCode other) => other.Code == Code;
    public override bool Equals(object obj) => obj is StatusCode s && s.Code == Code;
    public override int GetHashCode() => (int)Code;
    public override string ToString() => StatusCodes.GetName(Code);
    public static bool operator ==(StatusCode a, StatusCode b) => a.Code == b.Code;
    public static bool operator !=(StatusCode a, StatusCode b) => a.Code != b.Code;
    public static implicit operator StatusCode(uint code) => new StatusCode(code);
}

/// <summary>The codes the project uses, with the values of the UA specification.</summary>
public static class StatusCodes
{
    public const uint Good = 0;
    public const uint GoodLocalOverride = 0x00960000;
    public const uint Uncertain = 0x40000000;
    public const uint UncertainLastUsableValue = 0x40900000;
    public const uint UncertainInitialValue = 0x40920000;
    public const uint UncertainSensorNotAccurate = 0x40930000;
    public const uint UncertainEngineeringUnitsExceeded = 0x40940000;
    public const uint UncertainSubNormal = 0x40950000;
    public const uint Bad = 0x80000000;
    public const uint BadUnexpectedError = 0x80010000;
    public const uint BadInternalError = 0x80020000;
    public const uint BadCommunicationError = 0x80050000;
    public const uint BadServerHalted = 0x800E0000;
    public const uint BadCertificateUntrusted = 0x801A0000;
    public const uint BadSessionIdInvalid = 0x80250000;
    public const uint BadSessionClosed = 0x80260000;
    public const uint BadSubscriptionIdInvalid = 0x80280000;
    public const uint BadNodeIdInvalid = 0x80330000;
    public const uint BadNodeIdUnknown = 0x80340000;
    public const uint BadAttributeIdInvalid = 0x80350000;
    public const uint BadNotReadable = 0x803A0000;
    public const uint BadNotWritable = 0x803B0000;
    public const uint BadNotSupported = 0x803D0000;
    public const uint BadMonitoredItemIdInvalid = 0x80420000;
    public const uint BadTypeMismatch = 0x80740000;
    public const uint BadConfigurationError = 0x80890000;
    public const uint BadNotConnected = 0x808A0000;
    public const uint BadDeviceFailure = 0x808B0000;
    public const uint BadSensorFailure = 0x808C0000;
    public const uint BadOutOfService = 0x808D0000;

    public static string GetName(uint code)
    {
        var f = typeof(StatusCodes).GetFields().FirstOrDefault(x => x.IsLiteral && (uint)x.GetRawConstantValue() == (code & 0xFFFF0000));
        return (f?.Name ?? "0x" + (code & 0xFFFF0000).ToString("X8")) + ((code & 0xFFFF) != 0 ? " [0x" + (code & 0xFFFF).ToString("X4") + "]" : "");
    }
}

/// <summary>A status with an optional message and cause. The project's convention: a null ServiceResult means Good.</summary>
public class ServiceResult
{
    public static readonly ServiceResult Good = new ServiceResult(StatusCodes.Good);
    public StatusCode StatusCode { get; }
    public string LocalizedText { get; }
    public Exception InnerException { get; }

    public ServiceResult(StatusCode code) { StatusCode = code; }
    public ServiceResult(uint code) : this(new StatusCode(code)) { }
    public ServiceResult(StatusCode code, Exception e) { StatusCode = code; InnerException = e; LocalizedText = e?.Message; }
    public ServiceResult(uint code, Exception e) : this(new StatusCode(code), e) { }
    public ServiceResult(uint code, string text) { StatusCode = code; LocalizedText = text; }
    public ServiceResult(Exception e) : this(e is ServiceResultException s ? s.StatusCode : StatusCodes.Bad, e) { }

    public static bool IsGood(ServiceResult r) => r == null || StatusCode.IsGood(r.StatusCode);
    public static bool IsBad(ServiceResult r) => r != null && StatusCode.IsBad(r.StatusCode);
    public override string ToString() => LocalizedText == null ? StatusCode.ToString() : StatusCode + " " + LocalizedText;
    public static implicit operator ServiceResult(uint code) => new ServiceResult(code);
    public static implicit operator ServiceResult(StatusCode code) => new ServiceResult(code);
}

public class ServiceResultException : Exception
{
    public uint StatusCode { get; }
    public ServiceResultException(uint statusCode) : this(statusCode, StatusCodes.GetName(statusCode)) { }
    public ServiceResultException(uint statusCode, string message) : base(message) { StatusCode = statusCode; }
    public ServiceResultException(Exception e, uint defaultCode) : base(e?.Message, e)
    {
        StatusCode = e is ServiceResultException s ? s.StatusCode : defaultCode;
    }
}

public struct Variant
{
    public object Value { get; }
    public Variant(object value) { Value = value; }
    public override string ToString() => Value?.ToString();
}

public class DataValue
{
    public object Value { get; set; }
    public StatusCode StatusCode { get; set; }
    public DateTime SourceTimestamp { get; set; }
    public DateTime ServerTimestamp { get; set; }
    public DataValue() { }
    public DataValue(StatusCode statusCode) { StatusCode = statusCode; }
    public DataValue(Variant value, StatusCode statusCode, DateTime sourceTimestamp, DateTime serverTimestamp)
    {
        Value = value.Value; StatusCode = statusCode; SourceTimestamp = sourceTimestamp; ServerTimestamp = serverTimestamp;
    }
    public DataValue Copy() => (DataValue)MemberwiseClone();
    public override string ToString() => Value + " " + StatusCode + " " + SourceTimestamp.ToString("o");
}

public class DataValueCollection : List<DataValue>
{
    public DataValueCollection() { }
    public DataValueCollection(IEnumerable<DataValue> values) : base(values) { }
}

/// <summary>Marker of the objects that travel in an ExtensionObject.</summary>
public interface IEncodeable { }

public class ExtensionObject
{
    public object Body { get; }
    public ExtensionObject() { }
    public ExtensionObject(object body) { Body = body; }
    public static IEncodeable ToEncodeable(ExtensionObject extension) => extension?.Body as IEncodeable;
    public override string ToString() => Body?.ToString();
}

[Flags]
public enum DiagnosticsMasks : uint { None = 0, All = 0x3FF }

public class DiagnosticInfo { }
public class DiagnosticInfoCollection : List<DiagnosticInfo> { }

public class NamespaceTable
{
    private readonly List<string> uris = new List<string>();
    /// <summary>
    /// Called with no URIs, this table starts empty, while the default table of the UA stack starts
    /// with the standard UA namespace at index 0.
    /// </summary>
    public NamespaceTable(params string[] initial) => uris.AddRange(initial);
    public string GetString(uint index) { lock (uris) return index < uris.Count ? uris[(int)index] : null; }
    public int GetIndex(string uri) { lock (uris) return uris.IndexOf(uri); }
    public ushort GetIndexOrAppend(string uri)
    {
        lock (uris)
        {
            var i = uris.IndexOf(uri);
            if (i >= 0) return (ushort)i;
            uris.Add(uri);
            return (ushort)(uris.Count - 1);
        }
    }
    public string[] ToArray() { lock (uris) return uris.ToArray(); }
}

/// <summary>Response checks of the client stack.</summary>
public static class ClientBase
{
    public static void ValidateResponse(IList response, IList request)
    {
        if (response == null || request == null || response.Count != request.Count)
            throw new ServiceResultException(StatusCodes.BadUnexpectedError, "The server returned a list without the expected number of elements.");
    }
}
