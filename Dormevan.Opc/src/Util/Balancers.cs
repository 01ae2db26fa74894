/*
 * Picks keys in turn according to integer weights. Balancer defines the contract: GetNext returns
 * the next key, GetNext(condition) keeps drawing until a key passes the condition, and Clone
 * copies the current position. WeighingBalancer tracks an offset for each key and always chooses
 * the one with the smallest offset.
 */
using System;
using System.Collections.Generic;
using TorteBex.Library;
using Wintellect.PowerCollections;

namespace Dormevan.Opc.Util
{
    public abstract class Balancer<T> : ICloneable
    {
        public abstract T GetNext();

        public virtual T GetNext(Predicate<T> condition)
        {
            // Gives up after 100000 draws, so a condition no key satisfies ends in an exception
            // rather than an endless loop; rejected draws still advance the balancer.
            for (int i = 0; i < 100000; i++)
            {
                T next = GetNext();
                if (condition(next))
                {
                    return next;
                }
            }
            throw new Exception("Балансировщик зациклился");
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        public abstract Balancer<T> Clone();
    }

    public class WeighingBalancer<T> : Balancer<T>
    {
        public WeighingBalancer(KeyValuePair<T, int>[] weights)
        {
            // An empty set or any non-positive weight is rejected; a key repeated in weights keeps
            // its last weight.
            if (weights.Length == 0)
            {
                throw new ArgumentException("Не заданы веса приоритетов");
            }
            foreach (KeyValuePair<T, int> pair in weights)
            {
                if (pair.Value <= 0)
                {
                    throw new ArgumentException("Веса должны быть положительными");
                }
            }
            var priorities = new List<T>();
            var weightsByPriority = new Dictionary<T, int>();
            foreach (KeyValuePair<T, int> pair in weights)
            {
                priorities.Add(pair.Key);
                weightsByPriority[pair.Key] = pair.Value;
            }
            this.priorities = priorities.ToArray();
            this.weights = weightsByPriority;
            this.totalWeight = weightsByPriority.Values.Sum().GetValueOrDefault();
            var offsets = new Dictionary<T, int>();
            foreach (T p in priorities)
            {
                offsets[p] = 0;
            }
            this.offsets = offsets;
        }

        public override T GetNext()
        {
            // Example with weight 2 for A and 1 for B (total 3), starting from zero offsets:
            // picking A leaves A at 1 and B at -1, B comes next (A -1, B 1), then A, and both
            // return to 0, so each cycle of three picks holds A twice and B once; the offsets
            // always sum to zero.
            T next = Algorithms.Minimum(offsets, (pair1, pair2) => pair1.Value.CompareTo(pair2.Value)).Key;
            offsets[next] += totalWeight;
            foreach (T p in weights.Keys)
            {
                offsets[p] -= weights[p];
            }
            return next;
        }

        public override Balancer<T> Clone()
        {
            // Only the offsets are copied; the clone shares the priorities and weights by
            // reference.
            return new WeighingBalancer<T>(priorities, weights, new Dictionary<T, int>(offsets));
        }

        private WeighingBalancer(T[] priorities, Dictionary<T, int> weights, Dictionary<T, int> offsets)
        {
            this.priorities = priorities;
            this.weights = weights;
            this.offsets = offsets;
            this.totalWeight = weights.Values.Sum().GetValueOrDefault();
        }

        private readonly T[] priorities;
        private readonly Dictionary<T, int> weights;
        private readonly int totalWeight;
        private Dictionary<T, int> offsets;
    }
}
