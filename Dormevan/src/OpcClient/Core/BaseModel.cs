/*
 * Subscription request and data messages matched by SubscriptionId, with untyped payloads.
 */
using System;

namespace Dormevan.OpcClient.Core
{
    public class SubscriptionRequest
    {
        public Guid SubscriptionId;
        public TimeSpan InactivityTimeout;
        public object RequestData;
    }

    public class SubscriptionData
    {
        public Guid SubscriptionId;
        public object Data;
    }
}
