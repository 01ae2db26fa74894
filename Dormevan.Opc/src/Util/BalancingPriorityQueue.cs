/*
 * Keeps one FIFO deque per priority and lets a Balancer decide which priority is served next.
 * Enqueue appends to the deque for the priority, creating it on first use. Dequeue asks the
 * balancer for a priority that still has a deque and takes from its front. After each item,
 * isMoveBalancer decides whether the next call consults the balancer again or stays on the same
 * priority. The enumerator replays this selection on a cloned balancer without removing anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TorteBex.Library;
using Wintellect.PowerCollections;
using Nito.Collections;

namespace Dormevan.Opc.Util
{
    public class BalancingPriorityQueue<TItem, TPriority> : IEnumerable<TItem>
    {
        private Balancer<TPriority> balancer;
        private Dictionary<TPriority, Deque<TItem>> queues = new Dictionary<TPriority, Deque<TItem>>();
        /// <summary>
        /// Returning false for an item keeps the next Dequeue on the same priority while that
        /// priority still has items.
        /// </summary>
        private Predicate<TItem> isMoveBalancer;

        private TPriority currentPriority;
        /// <summary>
        /// Starts true so the first Dequeue always asks the balancer, since currentPriority still
        /// holds its default.
        /// </summary>
        private bool isBalancerMoveNeeded = true;

        public BalancingPriorityQueue(Balancer<TPriority> balancer)
            : this(balancer, null)
        {
        }

        public BalancingPriorityQueue(Balancer<TPriority> balancer, Predicate<TItem> isMoveBalancer)
        {
            this.balancer = balancer;
            this.isMoveBalancer = isMoveBalancer ?? (_ => true);//по умолчанию будем двигать на каждом элементе
        }

        public void Enqueue(TItem item, TPriority priority)
        {
            Deque<TItem> queue;
            if (!queues.TryGetValue(priority, out queue))
            {
                queue = new Deque<TItem>();
                queues[priority] = queue;
            }
            queue.AddToBack(item);
        }

        public TItem Dequeue()
        {
            // Deques stay in the field once created, even when empty; the loop works on a copy so
            // it can drop empty priorities from the balancer's choice without changing the stored
            // dictionary.
            var queues = new Dictionary<TPriority, Deque<TItem>>(this.queues);
            while (queues.Count > 0)
            {
                if (isBalancerMoveNeeded || !queues.ContainsKey(currentPriority))
                {
                    // Each draw advances the balancer, even one that lands on an empty priority,
                    // and a priority the balancer never returns cannot be served.
                    currentPriority = balancer.GetNext(p => queues.ContainsKey(p));
                }
                Deque<TItem> queue = DictionaryHlp.GetValueOrDefault(queues, currentPriority);
                if (queue != null && queue.Count > 0)
                {
                    TItem item = queue.RemoveFromFront();
                    isBalancerMoveNeeded = isMoveBalancer(item);
                    return item;
                }
                else
                {
                    // An empty priority is dropped from the local copy; once none remain,
                    // InvalidOperationException is thrown.
                    queues.Remove(currentPriority);
                }
            }
            throw new InvalidOperationException("В очереди нет элементов");
        }

        /// <summary>
        /// Removes at most one matching occurrence from each priority's deque and returns true if
        /// any deque contained the item.
        /// </summary>
        public bool Remove(TItem item)
        {
            bool isFound = false;
            foreach (Deque<TItem> queue in queues.Values)
            {
                if (queue.Remove(item))
                {
                    isFound = true;
                }
            }
            return isFound;
        }

        public int Count
        {
            get
            {
                // Sums the deque sizes; empty deques left behind by Dequeue count as zero.
                return queues.Values.Convert(queue => queue.Count).Sum().GetValueOrDefault();
            }
        }

        public IEnumerator<TItem> GetEnumerator()
        {
            // Being an iterator, nothing here runs until the first MoveNext; the balancer is then
            // cloned and the cursor fields are copied into locals, so enumeration repeats the
            // Dequeue selection steps while leaving the queue's own state unchanged.
            var queueEnumerators = new Dictionary<TPriority, IEnumerator<TItem>>();
            foreach (var pair in queues)
            {
                queueEnumerators[pair.Key] = pair.Value.GetEnumerator();
            }

            Balancer<TPriority> balancer = this.balancer.Clone();
            TPriority currentPriority = this.currentPriority;
            bool isBalancerMoveNeeded = this.isBalancerMoveNeeded;

            while (queueEnumerators.Count > 0)
            {
                if (isBalancerMoveNeeded || !queueEnumerators.ContainsKey(currentPriority))
                {
                    currentPriority = balancer.GetNext(p => queueEnumerators.ContainsKey(p));
                }
                IEnumerator<TItem> queueEnumerator = DictionaryHlp.GetValueOrDefault(queueEnumerators, currentPriority);
                if (queueEnumerator != null && queueEnumerator.MoveNext())
                {
                    isBalancerMoveNeeded = isMoveBalancer(queueEnumerator.Current);
                    yield return queueEnumerator.Current;
                }
                else
                {
                    // An exhausted deque enumerator is dropped, the counterpart of removing an
                    // empty deque in Dequeue.
                    queueEnumerators.Remove(currentPriority);
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
