/*
 * Holds one value of type T together with a UTC timestamp, a UTC update time and an integer
 * quality code, all in read-only fields. The static getters fit use as delegates, TimeComparer
 * sorts by timestamp, and the two conversion operators move values into and out of a
 * DataValue<object>.
 */
using System;
using System.Collections.Generic;

namespace Dormevan
{
    public class DataValue<T>
    {
        public readonly DateTime UtcUpdateTime;
        public readonly DateTime UtcTimeStamp;
        public readonly T Value;
        public readonly int Quality;

        /// <summary>
        /// Quality defaults to 0xc0 when the caller gives none.
        /// </summary>
        public DataValue(DateTime timeStamp, T value, DateTime updateWhen) : this(timeStamp, value, updateWhen, 0xc0)
        {
        }

        public DataValue(DateTime timeStamp, T value, DateTime updateWhen, int quality)
        {
            UtcTimeStamp = timeStamp;
            UtcUpdateTime = updateWhen;
            Value = value;
            Quality = quality;
        }

        public static T GetValue(DataValue<T> value)
        {
            return value.Value;
        }

        public static DateTime GetUtcTime(DataValue<T> value)
        {
            return value.UtcTimeStamp;
        }

        public static DateTime GetUtcUpdateTime(DataValue<T> value)
        {
            return value.UtcUpdateTime;
        }

        private class DataValueComparer<VT> : IComparer<DataValue<VT>>
        {
            public int Compare(DataValue<VT> x, DataValue<VT> y)
            {
                // Only UtcTimeStamp is compared, so two values with equal timestamps compare as 0
                // whatever their Value, Quality or UtcUpdateTime.
                return x.UtcTimeStamp.CompareTo(y.UtcTimeStamp);
            }
        }

        public static IComparer<DataValue<T>> TimeComparer
        {
            // Each access creates a new comparer instance.
            get { return new DataValueComparer<T>(); }
        }

        public static implicit operator DataValue<object>(DataValue<T> value)
        {
            // Always succeeds, because any T boxes to object.
            return new DataValue<object>(value.UtcTimeStamp, value.Value, value.UtcUpdateTime, value.Quality);
        }

        public static explicit operator DataValue<T>(DataValue<object> value)
        {
            // The cast of Value to T throws if the boxed object is not a T, so this conversion is
            // explicit.
            return new DataValue<T>(value.UtcTimeStamp, (T) value.Value, value.UtcUpdateTime, value.Quality);
        }
    }
}
