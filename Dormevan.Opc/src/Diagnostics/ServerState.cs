/*
 * Data classes that describe a diagnostic snapshot of the server for XML serialization. A
 * ServerState holds HDA and DA session lists plus totals; sessions hold items, advisings or
 * groups; and values are reduced to text, timestamp and quality. Arrays tagged XmlElement are
 * written as repeated elements with no wrapper element. Every counts field is created at
 * construction, so it is never null on a new object.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Dormevan.Opc.Diagnostics;

public class ServerState
{
    [XmlElement("HdaSession")]
    public HdaSessionState[] HdaSessions;

    public HdaCounts HdaCurrentTotalCounts = new();

    [XmlElement("DaSession")]
    public DaSessionState[] DaSessions;

    public DaCounts DaCurrentTotalCounts = new();
}

public class CommonSessionState
{
    public string ClientName;
    public int SessionNumber;
    public string SessionId;
    public DateTime SessionStartTime;
}

public class HdaSessionState : CommonSessionState
{
    [XmlElement("Item")]
    public CommonItemState[] Items;

    [XmlElement("HdaAdvising")]
    public HdaAdvisingState[] HdaAdvisings;

    public HdaSessionCounts CurrentCounts = new();
}

public class CommonItemState
{
    public int ServerHandle;
    public int ClientHandle;
    public string ItemId;
}

/// <summary>
/// Total over all HDA sessions: it inherits the three per-session fields and adds SessionCount, so
/// one object carries all four sums.
/// </summary>
public class HdaCounts : HdaSessionCounts
{
    public int SessionCount;
}

public class HdaSessionCounts
{
    public int ItemHandleCount;
    public int AdvisingCount;
    public int NumValuesReturned;
}

public class HdaRequestState
{
    public string TransactionId;
    public string CancelId;
    public DateTime CreateTime;
    public DateTime? LastCallbackTime;
    public int NumValuesReturned;
    public OpcValueState LastReturnedValue;
    public string ItemId;

    [XmlElement("ItemServerHandle")]
    public int[] ItemServerHandles;
}

public class HdaAdvisingState : HdaRequestState
{
    public DateTime StartTime;

    [XmlIgnore]
    public TimeSpan UpdateInterval;

    public int NumValuesInQueue;

    [XmlElement("UpdateInterval")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public string UpdateInterval_ForXml
    {
        get { return UpdateInterval.ToString(); }
        set { UpdateInterval = TimeSpan.Parse(value); }
    }
}

public class HdaReadingState : HdaRequestState
{
    public DateTime StartTime;
    public DateTime EndTime;
    public int NumValues;
    public bool IsWithBounds;
}

public class DaSessionState : CommonSessionState
{
    [XmlElement("DaGroup")]
    public DaGroupState[] DaGroups;

    public DaSessionCounts CurrentCounts = new();
}

/// <summary>
/// DA counts stack by inheritance. DaGroupCounts has ItemHandleCount, DaSessionCounts adds
/// GroupCount, and this class adds SessionCount, so the server total carries all three.
/// </summary>
public class DaCounts : DaSessionCounts
{
    public int SessionCount;
}

public class DaSessionCounts : DaGroupCounts
{
    public int GroupCount;
}

public class DaGroupState
{
    public string Name;
    public int ServerHandle;
    public int ClientHandle;

    /// <summary>
    /// UpdateRate is serialized through UpdateRate_ForXml as TimeSpan.ToString text, for example
    /// 00:00:01 for one second, and is parsed back on load.
    /// </summary>
    [XmlIgnore]
    public TimeSpan UpdateRate;

    public bool IsActive;
    public double Deadband;
    public bool IsEnabled;

    public DateTime CreateTime;
    public DateTime? LastCallbackTime;

    [XmlElement("DaItem")]
    public DaItemState[] DaItems;

    [XmlElement("UpdateRate")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public string UpdateRate_ForXml
    {
        get { return UpdateRate.ToString(); }
        set { UpdateRate = TimeSpan.Parse(value); }
    }

    public DaGroupCounts CurrentCounts = new();
}

public class DaGroupCounts
{
    public int ItemHandleCount;
}

public class DaItemState : CommonItemState
{
    public bool IsActive;
    public OpcValueState LastValue;
}

public class OpcValueState
{
    /// <summary>
    /// Holds the value already converted to text, so a value of any type fits in one XML element.
    /// </summary>
    public string Value;
    public DateTime TimeStamp;
    public OpcQuality Quality;
}
