/*
 * Plain object model of a DA server instance. An instance holds groups, and a group holds item
 * subscriptions and pending read or write requests. Each per-item entry carries an item handle and
 * a completion or data-change method whose body is empty. The arrays and events are declared, but
 * nothing here fills or raises them.
 */
using System;

namespace Dormevan.Opc.Da;

public class DaServerInstance
{
    public DaGroup[] Groups;
    public event EventHandler GroupAdded;
    public event EventHandler GroupRemoved;
}

public class DaGroup
{
    public DaItemSubscription[] ItemSubscriptions;
    public TimeSpan? UpdateRate;
    public event EventHandler ItemSubscriptionAdded;
    public event EventHandler ItemSubscriptionRemoved;

    public DaRequest[] Requests;
    public event EventHandler RequestAdded;
    public event EventHandler RequestCanceled;
}

public class DaItemSubscription
{
    public object ItemHandle;
    public void OnDataChange(OpcValue value, Exception error) { }
}

public class DaRequest
{
}

public class DaReadRequest : DaRequest
{
    public DaItemReadRequest[] ItemRequests;
}

public class DaItemReadRequest
{
    public object ItemHandle;
    public void OnReadComplete(OpcValue value, Exception error) { }
}

public class DaWriteRequest : DaRequest
{
    public DaItemWriteRequest[] ItemRequests;
}

public class DaItemWriteRequest
{
    public object ItemHandle;
    public object ItemValue;
    public void OnWriteComplete(Exception error) { }
}
