/*
 * Serializable data contracts for a grinder. ObjectInfo pairs an object id with a Guid marker and
 * an array of optional start times. ParamAggr keys a parameter id with an optional aggregate id,
 * and DataUnit carries one value for a ParamAggr at a UTC time with a quality code.
 * GrinderException is the base error type, and WrongMarkerException reports a marker that is not
 * current for an object.
 */
using System;
using System.Collections.Generic;


namespace Dormevan.Grinder
{
    [Serializable]
    public class ObjectInfo
    {
        public readonly Guid ObjectMarker;
        public readonly int ObjectId;
        public readonly DateTime?[] StartTimes;

        public ObjectInfo(int objectId, Guid marker, DateTime?[] startTimes)
        {
            ObjectId = objectId;
            ObjectMarker = marker;
            StartTimes = startTimes;
        }
    }


    [Serializable]
    public class ParamAggr
    {
        public int ParamId;
        public int? AggrId;

        public ParamAggr(int parId, int? aggrId)
        {
            ParamId = parId;
            AggrId = aggrId;
        }

        public ParamAggr()
        {
        }

        public override int GetHashCode()
        {
            // The hash is the sum of both ids, and a null AggrId adds 0, so it agrees with Equals;
            // 5/3 and 3/5 both hash to 8 but are still unequal under Equals.
            return ParamId.GetHashCode() + ((AggrId != null) ? AggrId.GetHashCode() : 0);
        }

        public override bool Equals(object obj)
        {
            // Null or any other type is unequal, and the lifted == makes a null AggrId equal only
            // to another null.
            if (!(obj is ParamAggr)) return false;
            ParamAggr other = (ParamAggr) obj;
            return (ParamId == other.ParamId) && (AggrId == other.AggrId);
        }

        public override string ToString()
        {
            // A null AggrId prints as nothing, e.g. "5/".
            return $"{ParamId}/{AggrId}";
        }

        public static int GetParId(ParamAggr paramAggr)
        {
            return paramAggr.ParamId;
        }

        public static int GetAgrId(ParamAggr paramAggr)
        {
            // Throws InvalidOperationException when AggrId is null, so call it only for aggregated
            // keys.
            return paramAggr.AggrId.Value;
        }
    }


    [Serializable]
    public class DataUnit
    {
        public ParamAggr ParamAggregate;
        public object Value;
        public DateTime TimeStampUTC;
        public DateTime UpdateTimeUTC;
        public int QualityCode;

        public DataUnit()
        {
        }

        /// <summary>
        /// UpdateTimeUTC is not assigned here and stays at default(DateTime), which is
        /// DateTime.MinValue.
        /// </summary>
        public DataUnit(ParamAggr parAggr, object Value, DateTime timeStampUtc, int quality)
        {
            ParamAggregate = parAggr;
            this.Value = Value;
            TimeStampUTC = timeStampUtc;
            QualityCode = quality;
        }

        /// <summary>
        /// Both timestamps are cut to whole seconds before comparing, so times of .300 and .900
        /// within the same second match. Value, quality and update time are ignored, and a null
        /// ParamAggregate on either side throws.
        /// </summary>
        public bool HasSameIndex(DataUnit other)
        {
            return (ParamAggregate.ParamId == other.ParamAggregate.ParamId) &&
                   (ParamAggregate.AggrId == other.ParamAggregate.AggrId) &&
                   (TimeStampUTC.AddTicks(-(TimeStampUTC.Ticks % TimeSpan.TicksPerSecond)) ==
                    other.TimeStampUTC.AddTicks(-(other.TimeStampUTC.Ticks % TimeSpan.TicksPerSecond)));
        }

        /// <summary>
        /// Shared comparer that orders units by TimeStampUTC alone.
        /// </summary>
        public static IComparer<DataUnit> DefaultComparer = new Comparer();

        public class Comparer : IComparer<DataUnit>
        {
            public int Compare(DataUnit x, DataUnit y)
            {
                return CompareByTime(x, y);
            }
        }

        public static int CompareByTime(DataUnit unit1, DataUnit unit2)
        {
            return unit1.TimeStampUTC.CompareTo(unit2.TimeStampUTC);
        }

        public override string ToString()
        {
            // The time format drops fractions of a second, so units that HasSameIndex treats as
            // equal print the same time.
            return $"{ParamAggregate} {TimeStampUTC:dd.MM.yyyy HH:mm:ss}: '{Value}' ({QualityCode})";
        }

        public static ParamAggr GetParamAggr(DataUnit unit)
        {
            return unit.ParamAggregate;
        }

        public static DateTime GetUtcTime(DataUnit unit)
        {
            return unit.TimeStampUTC;
        }
    }

    /// <summary>
    /// Base type for grinder errors, and it carries only a message.
    /// </summary>
    public class GrinderException : Exception
    {
        public GrinderException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Описывает ситуацию, когда маркер не является актуальным для объекта
    /// </summary>
    public class WrongMarkerException : GrinderException
    {
        public WrongMarkerException(object marker, int objId)
            : base($"Маркер {marker} не является актуальным для объекта {objId}")
        {
        }
    }
}
