/*
 * Queues requests under a group key and priority and lets consumers take a whole group at once,
 * with at most one consumer holding a given group. Enqueue adds a token to both the priority queue
 * and the group's list and pulses a waiter; DequeueGroupCaptureOrWait captures the first
 * uncaptured group in queue order; the capture's DequeueRequests takes all queued requests of that
 * group, and disposing it frees the group. Removing a request only marks its token, which stays in
 * the lists until the queue head is trimmed or the group's list is dropped. All state is guarded
 * by one lock, and cached queue positions are cleared on every change.
 */
using System.Collections.Generic;
using TorteBex.Library;
using Dormevan.Opc.Util;
using System.IO;
using System.Linq;
using System;
using System.Threading;

namespace Dormevan.LPort.OpcServer.Util
{
    class GroupingQueue<TRequest, TGroupKey, TPriority>
    {
        private BalancingPriorityQueue<RequestToken, TPriority> waitingQueue;
        /// <summary>
        /// Every token per group key in enqueue order, queued or not, until DequeueRequests drops
        /// the group.
        /// </summary>
        private Dictionary<TGroupKey, List<RequestToken>> requestGroups = new Dictionary<TGroupKey, List<RequestToken>>();
        /// <summary>
        /// The token through which each group is captured; a key is present only while a consumer
        /// holds that group.
        /// </summary>
        private Dictionary<TGroupKey, RequestToken> groupCaptures = new Dictionary<TGroupKey, RequestToken>();
        /// <summary>
        /// Read outside the lock by GetAllQueuePositions, hence volatile; null means it must be
        /// recomputed.
        /// </summary>
        private volatile Dictionary<TGroupKey, int> queuePositionCache;

        private object locker = new object();

        public GroupingQueue(Balancer<TPriority> balancer)
        {
            // The filter given to the balancing queue is true for a group's capturing token, for
            // dequeued tokens, and for queued tokens of uncaptured groups.
            waitingQueue = new BalancingPriorityQueue<RequestToken, TPriority>(balancer,
                token => token == groupCaptures.FindObject(token.GroupKey) || token.State == RequestState.Dequeued || token.State == RequestState.Queued && groupCaptures.FindObject(token.GroupKey) == null);
        }

        public IRequestToken Enqueue(TGroupKey groupKey, TRequest request, TPriority priority)
        {
            var token = new RequestToken(groupKey, request);
            lock (locker)
            {
                requestGroups.AddToGroupedDict(groupKey, token);

                waitingQueue.Enqueue(token, priority);
                ResetQueuePositionCache();
                // Wakes one consumer blocked in DequeueGroupCaptureOrWait so it rescans.
                Monitor.Pulse(locker);
            }

            return token;
        }

        public KeyValuePair<TGroupKey, TRequest[]> DequeueGroupOrWait()
        {
            // With an infinite timeout the capture is never null; disposing it releases the group
            // after its requests are taken.
            using (IGroupCapture<TGroupKey, TRequest> capture = DequeueGroupCaptureOrWait(Timeout.InfiniteTimeSpan))
            {
                var requests = capture.DequeueRequests();
                return new KeyValuePair<TGroupKey, TRequest[]>(capture.GroupKey, requests);
            }
        }

        public IGroupCapture<TGroupKey, TRequest> DequeueGroupCaptureOrWait(TimeSpan timeout)
        {
            lock (locker)
            {
                while (true)
                {
                    // Drops finished tokens from the head only; ones further back stay and are
                    // skipped by the scan below.
                    while (waitingQueue.Count > 0 && waitingQueue.First().State != RequestState.Queued)
                    {
                        waitingQueue.Dequeue();
                        ResetQueuePositionCache();
                    }

                    foreach (RequestToken token in waitingQueue)
                    {
                        if (token.State != RequestState.Queued)
                            continue;

                        TGroupKey groupKey = token.GroupKey;
                        if (!groupCaptures.ContainsKey(groupKey))
                        {
                            groupCaptures.Add(groupKey, token);
                            ResetQueuePositionCache();
                            return new GroupCapture(this, groupKey);
                        }
                    }

                    // Wait releases the lock until a pulse or timeout; each pass waits the full
                    // timeout again, so a pulse that finds no free group restarts the wait.
                    if (!Monitor.Wait(locker, timeout))
                        return null;
                }
            }
        }

        private TRequest[] DequeueRequests(TGroupKey groupKey)
        {
            lock (locker)
            {
                // Lazy sequence: ToArray copies the requests before RemoveRequests marks the same
                // tokens Removed, after which it would yield nothing.
                IEnumerable<RequestToken> 
                    groupTokens = requestGroups.FindObject(groupKey).OrEmpty().Where(token => token.State == RequestState.Queued);
                TRequest[] 
                    requests = groupTokens.Select(token => token.Request).ToArray();
                // RemoveRequests takes the lock again, which the reentrant monitor allows.
                RemoveRequests(groupTokens.OfType<IRequestToken>());

                // Requests enqueued for this key later start a new list.
                requestGroups.Remove(groupKey);
                return requests;
            }
        }

        private void ReleaseGroupCapture(TGroupKey groupKey)
        {
            lock (locker)
            {
                RequestToken capturingToken = groupCaptures.FindObject(groupKey);
                if (capturingToken != null)
                {
                    // A capturing token whose request was taken becomes Dequeued; one still
                    // Queued, as when the capture is disposed without taking requests, stays
                    // eligible so another consumer can capture the group.
                    if (capturingToken.State == RequestState.Removed)
                        capturingToken.State = RequestState.Dequeued;

                    groupCaptures.Remove(groupKey);                    
                    ResetQueuePositionCache();
                    // Wakes one waiting consumer so it rescans the now free group.
                    Monitor.Pulse(locker);
                }
            }
        }

        private void LogQueue(IEnumerable<RequestToken> queue)
        {
            try
            {
                File.WriteAllText(ApplicationHlp.MapPath("queue.log"), ConvertToTextInternal(queue));
            }
            catch (Exception err)
            {
                TraceHlp.WriteException(err);
            }
        }

        public string ConvertToText()
        {
            lock (locker)
            {
                return ConvertToTextInternal(waitingQueue);
            }
        }

        private string ConvertToTextInternal(IEnumerable<RequestToken> queue)
        {
            // One line per token, with its 1-based index right-aligned to three places.
            return string.Join("\r\n", queue.Select((token, i) => string.Format("{0,3} | {1}", i + 1, GetInfoStringInternal(token))).ToArray());
        }

        private IEnumerable<RequestToken> GroupQueue
        {
            get
            {
                Dictionary<TGroupKey, bool> groups = new Dictionary<TGroupKey, bool>();
                foreach (RequestToken token in waitingQueue)
                {
                    // Yields the first queued token of each group not currently captured, in queue
                    // order.
                    if (token.State == RequestState.Queued && !groupCaptures.ContainsKey(token.GroupKey) && !groups.ContainsKey(token.GroupKey))
                    {
                        groups.Add(token.GroupKey, true);
                        yield return token;
                    }
                }
            }
        }

        private string GetInfoStringInternal(RequestToken token)
        {
            // Group key in quotes padded to 50, state padded to 8, and Cap when the group is
            // captured.
            return string.Format("{0,-50} | {1,-8} | {2,-3} | {3}",
                string.Format("'{0}'", token.GroupKey), token.State, 
                groupCaptures.ContainsKey(token.GroupKey) ? "Cap" : "", 
                token.Request);
        }

        public int? GetQueuePosition(TGroupKey groupKey)
        {
            return GetAllQueuePositions().FindValue(groupKey);
        }

        public Dictionary<TGroupKey, int> GetAllQueuePositions()
        {
            // Double-checked: a cached map is returned without locking, and only a miss computes
            // it under the lock; callers share the cached dictionary.
            var cache = queuePositionCache;
            if (cache != null)
                return cache;

            lock (locker)
            {
                if (queuePositionCache == null)
                    queuePositionCache = CalcQueuePositions(waitingQueue, groupCaptures);
                return queuePositionCache;
            }
        }

        private static Dictionary<TGroupKey, int> CalcQueuePositions(IEnumerable<RequestToken> queue, IDictionary<TGroupKey, RequestToken> groupCaptures)
        {
            Dictionary<TGroupKey, int> queuePositions = new Dictionary<TGroupKey, int>();
            int position = 0;
            foreach (RequestToken token in queue)
            {
                // Only state is checked, so a captured group whose token is still queued keeps a
                // position. Example: tokens A, B(Removed), A, C give A 0 and C 1.
                if (token.State == RequestState.Queued && !queuePositions.ContainsKey(token.GroupKey))
                {
                    queuePositions.Add(token.GroupKey, position++);
                }
            }
            return queuePositions;
        }

        private void ResetQueuePositionCache()
        {
            queuePositionCache = null;
        }

        public void RemoveRequests(IEnumerable<IRequestToken> tokens)
        {
            // An empty sequence returns without taking the lock; any token that is not this
            // class's RequestToken makes the cast in GetToken throw.
            if (!tokens.Any())
                return;

            lock (locker)
            {
                foreach (IRequestToken token in tokens)
                    GetToken(token).State = RequestState.Removed;
                ResetQueuePositionCache();
            }
        }

        public TGroupKey GetGroupKey(IRequestToken token)
        {
            return GetToken(token).GroupKey;
        }

        public TRequest GetRequest(IRequestToken token)
        {
            return GetToken(token).Request;
        }

        private static RequestToken GetToken(IRequestToken token)
        {
            return (RequestToken)token;
        }

        private int GetRequestCount(TGroupKey groupKey)
        {
            lock (locker)
            {
                // Counts only queued tokens; an unknown group gives 0.
                return requestGroups.FindObject(groupKey).OrEmpty()
                    .Count(token => token.State == RequestState.Queued);
            }
        }

        class RequestToken : IRequestToken
        {
            public readonly TGroupKey GroupKey;
            public readonly TRequest Request;
            /// <summary>
            /// Starts as Queued, the enum's zero value.
            /// </summary>
            public RequestState State;

            public RequestToken(TGroupKey groupKey, TRequest request)
            {
                GroupKey = groupKey;
                Request = request;
            }
        }

        class GroupCapture : IGroupCapture<TGroupKey, TRequest>
        {
            private GroupingQueue<TRequest, TGroupKey, TPriority> queue;
            private TGroupKey groupKey;

            public GroupCapture(GroupingQueue<TRequest, TGroupKey, TPriority> queue, TGroupKey groupKey)
            {
                this.queue = queue;
                this.groupKey = groupKey;
            }

            public TGroupKey GroupKey
            {
                get { return groupKey; }
            }

            public int RequestCount
            {
                get { return queue.GetRequestCount(groupKey); }
            }

            public TRequest[] DequeueRequests()
            {
                return queue.DequeueRequests(groupKey);
            }

            /// <summary>
            /// Frees the group for other consumers and wakes one of them.
            /// </summary>
            public void Dispose()
            {
                queue.ReleaseGroupCapture(groupKey);
            }
        }

        enum RequestState
        {
            Queued,
            Dequeued,
            Removed
        }
    }
}
