/*
 * Keeps a bounded history of OPC values, either storing each value as is or grouping values by an
 * Interval grid anchored at ZeroTime and emitting one Average or Last value per closed interval.
 * AddValue and GetAggregatedValues both run Process, which closes the open interval once a later
 * time passes its end. It takes no lock itself, so callers must serialize access.
 */
using System;
using System.Collections.Generic;
using TorteBex.Library;
using TorteBex.Library.Calculations;
using Dormevan.Opc;
using Dormevan.LPort.Trf;

namespace Dormevan.LPort.OpcServer
{
    class Historizer
    {
        public readonly Aggregate Aggregate;
        public readonly TimeSpan Interval;
        public readonly DateTime ZeroTime;
        public readonly int MaxValueCount;
        
        private List<OpcValue> aggregatedValues = new List<OpcValue>();
        /// <summary>
        /// Time of the newest value in the open interval; null means none is open, as always in
        /// NoAggregate mode, where AddValue returns before setting it.
        /// </summary>
        private DateTime? latestTimeStamp;
        private OpcValue lastValue;
        private int count;
        private double? total;

        public Historizer(Aggregate aggregate, TimeSpan interval, DateTime zeroTime, int maxValueCount)
        {
            Aggregate = aggregate;
            Interval = interval;
            ZeroTime = zeroTime;
            MaxValueCount = maxValueCount;
        }

        public void AddValue(OpcValue opcValue)
        {
            if (opcValue == null)
                return;

            if (Aggregate == Aggregate.NoAggregate)
            {
                AddAggregatedValue(opcValue);
                return;
            }

            // Runs before latestTimeStamp moves, so the old interval is judged and emitted before
            // this value starts the next one.
            Process(opcValue.TimeStamp);

            latestTimeStamp = opcValue.TimeStamp;

            switch (Aggregate)
            {
                case Aggregate.NoAggregate:
                case Aggregate.Last:
                    lastValue = opcValue;
                    break;
                case Aggregate.Average:
                    if (opcValue.Quality == OpcQuality.Good)
                    {
                        total = total.OrDefault(0) + opcValue.Value.ToDouble();
                        count++;
                    }
                    break;
            }
        }

        private void Process(DateTime utcNow)
        {
            if (latestTimeStamp == null)
                return;

            // AlignUp places the latest value's offset from ZeroTime on the Interval grid; a time
            // equal to this end still counts as inside the open interval.
            DateTime intervalEnd = ZeroTime + (latestTimeStamp.Value - ZeroTime).AlignUp(Interval);
            if (utcNow <= intervalEnd)
                return;

            var aggregatedValue = GetAggregatedValue(intervalEnd);
            if (aggregatedValue != null)
            {
                AddAggregatedValue(aggregatedValue);
            }

            Reset();
            latestTimeStamp = null;
        }

        private void Reset()
        {
            total = null;
            count = 0;
        }

        private OpcValue GetAggregatedValue(DateTime aggregatedTimeStamp)
        {
            switch (Aggregate)
            {
                case Aggregate.Average:
                    return new OpcValue(aggregatedTimeStamp, total / count, OpcQuality.Good);
                case Aggregate.Last:
                    return new OpcValue(aggregatedTimeStamp, lastValue.Value, lastValue.Quality);
            }
            return null;
        }

        private void AddAggregatedValue(OpcValue value)
        {
            // At capacity the oldest values go until three quarters remain: with MaxValueCount
            // 100, a full list drops 25 to leave 75, then the add makes 76.
            if (aggregatedValues.Count >= MaxValueCount)
                aggregatedValues.RemoveRange(0, aggregatedValues.Count - MaxValueCount * 3 / 4);
            aggregatedValues.Add(value);
        }

        public IList<OpcValue> GetAggregatedValues(DateTime utcNow)
        {
            Process(utcNow);
            return aggregatedValues;
        }
    }
}
