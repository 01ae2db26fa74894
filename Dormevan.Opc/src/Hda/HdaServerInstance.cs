/*
 * Plain object model of an HDA server instance. Subscriptions and read requests are arrays of
 * per-item entries, each with an item handle and an empty completion or data-change method that
 * takes an array of values. Nothing here fills the arrays or raises the events.
 */
using System;

namespace Dormevan.Opc.Hda;

public class HdaServerInstance
{
    public HdaSubscription[] Subscriptions;
    public HdaReadRequest[] Requests;
    public event EventHandler SubscritionAdded;
    public event EventHandler SubscritionCanceled;
    public event EventHandler RequestAdded;
    public event EventHandler RequestCanceled;
}

public class HdaSubscription
{
    public HdaItemSubscription[] ItemSubscriptions;
}

public class HdaItemSubscription
{
    public object ItemHandle;
    public DateTime StartTime;

    public void OnDataChange(OpcValue[] values, Exception error) { }
}

public class HdaReadRequest
{
    public HdaItemReadRequest[] ItemRequests;
}

public class HdaItemReadRequest
{
    public object ItemHandle;

    public void OnReadComplete(OpcValue[] values, Exception error) { }
}
