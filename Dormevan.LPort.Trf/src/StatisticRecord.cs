/*
 * Decodes one statistics record whose field layout is driven by the device item's aggregate flags
 * and event infos, and maps aggregate requests onto the decoded fields. Read must consume fields
 * in exactly the order the flags enable them, since nothing in the data marks where a field
 * starts. Event aggregates also take an index into EventData, which lines up with the item's
 * EventInfos.
 */
using System;
using System.Collections;
using System.IO;
using TorteBex.Library;

namespace Dormevan.LPort.Trf;

internal class StatisticRecord
{
    const Aggregate ProcessPoints = Aggregate.Total_Hist;
    /// <summary>
    /// These are aggregate id ranges for per-event values. GetAggregateValue tests them in the
    /// order state, total duration, local duration, counter, so an id in two ranges takes the first
    /// match.
    /// </summary>
    const int EventStateFirst = (int)Aggregate.CustomFunctionForEuTypeReal_TimeInStateGood;
    const int EventStateLast = (int)Aggregate.CustomFunctionForEuTypeReal_TimeInStateGoodHigh;
    const int EventDurationTotalFirst = (int)Aggregate.CumulativeTimeInStateBase;
    const int EventDurationTotalLast = 5519;
    const int EventCounterFirst = (int)Aggregate.CumulativeCountInStateBase;
    const int EventCounterLast = 5539;
    const int EventDurationLocalFirst = (int)Aggregate.TimeInStateBase;
    const int EventDurationLocalLast = 5559;

    public DateTime Time;
    public int PointCount;
    public object? Total;
    public object? Mean;
    public object? StdDev;
    public object? Max;
    public DateTime MaxTime;
    public object? Min;
    public DateTime MinTime;

    public class TEventData
    {
        public uint TotalTime;
        public uint Counter;
        public uint LocalTime;
    }
    public TEventData[] EventData = Array.Empty<TEventData>();

    /// <summary>
    /// Aggregate.Total returns the Mean field, while the Total_Hist alias returns Total. Event
    /// aggregates index EventData directly, so an eventIndex beyond the item's event count throws
    /// IndexOutOfRangeException; unknown ids throw.
    /// </summary>
    public object? GetAggregateValue(Aggregate aggregate, int eventIndex) => aggregate switch
    {
        Aggregate.Total => Mean,
        Aggregate.Stdev => StdDev,
        Aggregate.Maximum => Max,
        Aggregate.MaximumActualTime => MaxTime,
        Aggregate.Minimum => Min,
        Aggregate.MinimumActualTime => MinTime,
        Aggregate.Count or Aggregate.DurationGood => PointCount,
        Aggregate.Average => ConvertToMean(),
        ProcessPoints => Total,
        _ when EventStateFirst <= (int)aggregate && (int)aggregate <= EventStateLast => EventData[eventIndex].TotalTime,
        _ => aggregate switch {
            _ when EventDurationTotalFirst <= (int)aggregate && (int)aggregate <= EventDurationTotalLast => EventData[eventIndex].TotalTime,
            _ when EventDurationLocalFirst <= (int)aggregate && (int)aggregate <= EventDurationLocalLast => EventData[eventIndex].LocalTime,
            _ when EventCounterFirst <= (int)aggregate && (int)aggregate <= EventCounterLast => EventData[eventIndex].Counter,
            _ => throw new Exception($"Неправильный aggregateId - '{aggregate}'"),
        },
    };

    /// <summary>
    /// Returns null when Mean is missing; any conversion or division failure is logged and also
    /// gives null.
    /// </summary>
    private object? ConvertToMean()
    {
        try
        {
            if (Mean != null)
                return Convert.ToDouble(Mean) / MathHlp.NotNull(PointCount);
        }
        catch (Exception ex)
        {
            TraceHlp2.WriteException(ex);
        }

        return null;
    }

    public bool IsAggregateValueGood(Aggregate aggregate) => IsAggregateValueGood(aggregate, PointCount);

    /// <summary>
    /// Average, Stdev and the minimum and maximum values and times need at least one point; every
    /// other aggregate counts as good. With pointCount 0, Maximum is bad while Count is good.
    /// </summary>
    public static bool IsAggregateValueGood(Aggregate aggregate, int pointCount)
    {
        switch (aggregate)
        {
            case Aggregate.Total:
            case Aggregate.TimeAverage:
            case Aggregate.Count:
            case Aggregate.DurationGood:
                break;
            case Aggregate.Average:
            case Aggregate.Stdev:
            case Aggregate.MinimumActualTime:
            case Aggregate.Minimum:
            case Aggregate.MaximumActualTime:
            case Aggregate.Maximum:
                return pointCount > 0;
        }

        return true;
    }

    public static StatisticRecord Read(BinaryReader reader, TItemsExc.Item deviceItem, TimeSpan timeOffset)
    {
        var record = new StatisticRecord();

        // Time is absolute seconds since 1980, shifted by timeOffset; MaxTime and MinTime are
        // measured back from it.
        record.Time = TrfReader.ReadTime(reader)
            .Add(-timeOffset);

        // Items sampled over 65535 seconds carry an extra flags byte whose bits 0, 1 and 2 add bit
        // 16 to the point count, max time and min time. It is read only when the item has
        // aggregates; otherwise the bits stay 0.
        var isBigItem = deviceItem.SamplingPeriod > TimeSpan.FromSeconds(65535);

        int flags = 0;
        if (deviceItem.IsAnyAggregate)
        {
            int pointCount = reader.ReadInt32();
            if (isBigItem)
            {
                flags = reader.ReadByte();
                pointCount += (flags & 0x01) << 16;
            }
            record.PointCount = pointCount;
        }

        // Float items store each value as a 4-byte single widened to double. Otherwise, total and
        // standard deviation are 64-bit, mean is 32-bit and max and min are 16-bit unsigned.
        if (deviceItem.AggregateFlags.IsTotal)
        {
            if (deviceItem.AggregateFlags.IsFloat)
                record.Total = (double)reader.ReadSingle();
            else
                record.Total = reader.ReadUInt64();
        }

        if (deviceItem.AggregateFlags.IsMean)
        {
            if (deviceItem.AggregateFlags.IsFloat)
                record.Mean = (double)reader.ReadSingle();
            else
                record.Mean = reader.ReadUInt32();

            // Standard deviation is present only together with the mean.
            if (deviceItem.AggregateFlags.IsStdDev)
            {
                if (deviceItem.AggregateFlags.IsFloat)
                    record.StdDev = (double)reader.ReadSingle();
                else
                    record.StdDev = reader.ReadUInt64();
            }
        }

        if (deviceItem.AggregateFlags.IsMax)
        {
            if (deviceItem.AggregateFlags.IsFloat)
                record.Max = (double)reader.ReadSingle();
            else
                record.Max = reader.ReadUInt16();

            if (deviceItem.AggregateFlags.IsMaxTime)
            {
                int second = reader.ReadUInt16();
                if (isBigItem)
                    second += TestBit(flags, 1) << 16;
                // Stored as seconds before the record time: a stored 16 with flag bit 1 set on a
                // big item means 65552 s earlier.
                record.MaxTime = record.Time - TimeSpan.FromSeconds(second);
            }
        }

        if (deviceItem.AggregateFlags.IsMin)
        {
            if (deviceItem.AggregateFlags.IsFloat)
                record.Min = (double)reader.ReadSingle();
            else
                record.Min = reader.ReadUInt16();

            if (deviceItem.AggregateFlags.IsMinTime)
            {
                int second = reader.ReadUInt16();
                if (isBigItem)
                    second += TestBit(flags, 2) << 16;
                record.MinTime = record.Time - TimeSpan.FromSeconds(second);
            }
        }

        ArrayList list = new();
        // There is one EventData per EventInfo, even with no fields enabled, so indexes match
        // EventInfos. Each present field is a 32-bit value in the order total, counter, local, and
        // absent ones stay 0.
        foreach (var ei in deviceItem.EventInfos)
        {
            TEventData eventData = new();
            if (ei.IsTotalTime)
                eventData.TotalTime = reader.ReadUInt32();
            if (ei.IsCounter)
                eventData.Counter = reader.ReadUInt32();
            if (ei.IsLocalTime)
            {
                eventData.LocalTime = 0;
                eventData.LocalTime = reader.ReadUInt32();
            }
            list.Add(eventData);
        }
        record.EventData = (TEventData[])list.ToArray(typeof(TEventData));

        return record;

        static int TestBit(int value, int bitNumber) =>
            (value >> bitNumber) & 1;
    }
}
