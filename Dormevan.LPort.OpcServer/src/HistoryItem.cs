/*
 * Pairs a name with a Historizer and serializes every call to it under one lock, since the
 * Historizer does not lock itself; the name-and-size constructor keeps raw values, at most
 * maxValueCount before trimming.
 */
using System;
using System.Linq;
using Dormevan.Opc;
using Dormevan.LPort.Trf;

namespace Dormevan.LPort.OpcServer
{
    class HistoryItem
    {
        private Historizer historizer;
        public readonly string Name;

        private object locker = new object();

        public HistoryItem(string name, int maxValueCount)
        {
            Name = name;
            historizer = new Historizer(Aggregate.NoAggregate, TimeSpan.Zero, DateTime.MinValue, maxValueCount);
        }

        public HistoryItem(string name, Historizer historizer)
        {
            Name = name;
            this.historizer = historizer;
        }

        public OpcValue[] Values
        {
            // Copies the list while still locked, so callers get a snapshot.
            get { lock (locker) return historizer.GetAggregatedValues(DateTime.UtcNow).ToArray(); }
        }

        public OpcValue LastValue
        {
            get { lock (locker) return historizer.GetAggregatedValues(DateTime.UtcNow).LastOrDefault(); }
        }

        public void AddValue(OpcValue value)
        {
            lock (locker)
                historizer.AddValue(value);
        }
    }
}
