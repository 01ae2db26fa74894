/*
 * Shared OPC building blocks. OpcValue pairs a timestamp, a value and a quality. OpcProperties
 * builds ItemProperty descriptors for common item attributes, using OpcHlp.Type2VarType to encode
 * a CLR type as a VARIANT type code. OpcHlp converts between CLR types and VarEnum codes in both
 * directions, maps exceptions and lists of error codes to HRESULTs, and trims time-ordered value
 * arrays to a requested interval. The internal extension _Safe runs an action and logs any
 * exception instead of throwing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using TorteBex.Library;
using VarEnum = System.Runtime.InteropServices.VarEnum;

namespace Dormevan.Opc
{
    /// <summary>
    /// Значение 
    /// </summary>
    public class OpcValue
    {
        public readonly DateTime TimeStamp;
        public readonly object Value;
        /// <summary>
        /// Quality travels with the value; PrepareValues and BadOpcValue use a null value with
        /// OpcQuality.Bad to mark a point that has no data.
        /// </summary>
        public readonly OpcQuality Quality;

        public OpcValue(DateTime timestamp, object value, OpcQuality quality)
        {
            this.TimeStamp = timestamp;
            this.Value = value;
            this.Quality = quality;
        }
    }

    /// <summary>
    /// Основные константы OPC
    /// </summary>
    public static class OpcProperties
    {
        public static ItemProperty DataType(Type dataType)
        {
            // A null type yields a property with a null value instead of calling Type2VarType;
            // otherwise the VarEnum code is narrowed to short to match the declared property type.
            return new ItemProperty((int)OpcProperty.DATA_TYPE, 1, "Data Type", "Тип данных",
                dataType != null ? (short?)OpcHlp.Type2VarType(dataType) : null, typeof(short));
        }

        public static ItemProperty EngUnits(string measuringUnit)
        {
            return new ItemProperty((int)OpcProperty.EU_UNITS, 3, "Eng Units", "Единица измерения",
                measuringUnit, typeof(string));
        }

        public static ItemProperty Description(string description)
        {
            return new ItemProperty((int)OpcProperty.DESCRIPTION, 2, "Description", "Описание",
                description, typeof(string));
        }

        public static ItemProperty AccessRights(bool writable)
        {
            return new ItemProperty(5, 0, "Access Rights", "Права на доступ",
                writable ? 0x03 /*OPC_READABLE | OPC_WRITEABLE*/ : 0x01 /*OPC_READABLE*/, typeof(int));
        }

        /// <summary>
        /// Тип значений (e.g. float - analog, string[] - enumerated, и т.п.)
        /// </summary>
        public static ItemProperty EuType(OpcRcw.Da.OPCEUTYPE euType)
        {
            // The enum value is stored as it is, while the declared value type is int.
            return new ItemProperty((int)OpcProperty.EU_TYPE, 0, "EU Type", "Вид значения", euType, typeof(int));
        }

        /// <summary>
        /// Имена состояний (требуется для перечислений, если тип значения не строка)
        /// </summary>
        public static ItemProperty EuInfo(params string[] stateNames)
        {
            // params lets callers list state names inline; the resulting array itself becomes the
            // property value.
            return new ItemProperty((int)OpcProperty.EU_INFO, 0, "EU Info", "Имена состояний", stateNames, typeof(string[]));
        }

    }

    /// <summary>
    /// Основные функции OPC
    /// </summary>
    public static class OpcHlp
    {
        /// <summary>
        /// Array types are encoded as the VT_ARRAY flag combined with the element code, e.g. int[]
        /// gives VT_ARRAY | VT_I4; a jagged int[][] has element type int[], which maps to VT_EMPTY.
        /// </summary>
        public static VarEnum Type2VarType(Type type)
        {
            if (type.IsArray)
            {
                return VarEnum.VT_ARRAY | SingleType2VarType(type.GetElementType());
            }
            else
            {
                return SingleType2VarType(type);
            }
        }

        /// <summary>
        /// Only exact type matches count; any other type, such as decimal, char, object or an enum,
        /// falls through to VT_EMPTY.
        /// </summary>
        private static VarEnum SingleType2VarType(Type type)
        {
            if (type == typeof(short))
            {
                return VarEnum.VT_I2;
            }
            if (type == typeof(int))
            {
                return VarEnum.VT_I4;
            }
            if (type == typeof(float))
            {
                return VarEnum.VT_R4;
            }
            if (type == typeof(double))
            {
                return VarEnum.VT_R8;
            }
            if (type == typeof(DateTime))
            {
                return VarEnum.VT_DATE;
            }
            if (type == typeof(string))
            {
                return VarEnum.VT_BSTR;
            }
            if (type == typeof(bool))
            {
                return VarEnum.VT_BOOL;
            }
            if (type == typeof(sbyte))
            {
                return VarEnum.VT_I1;
            }
            if (type == typeof(byte))
            {
                return VarEnum.VT_UI1;
            }
            if (type == typeof(ushort))
            {
                return VarEnum.VT_UI2;
            }
            if (type == typeof(uint))
            {
                return VarEnum.VT_UI4;
            }
            if (type == typeof(long))
            {
                return VarEnum.VT_I8;
            }
            if (type == typeof(ulong))
            {
                return VarEnum.VT_UI8;
            }
            return VarEnum.VT_EMPTY;
        }

        public static Type VarType2Type(VarEnum varType)
        {
            // The VT_ARRAY flag is masked off, the remaining code is converted and then wrapped
            // with MakeArrayType, so VT_ARRAY | VT_R8 gives double[] and VT_ARRAY | VT_EMPTY gives
            // object[].
            if ((varType & VarEnum.VT_ARRAY) != 0)
            {
                return SimpleVarType2Type(varType & (VarEnum)(~(int)VarEnum.VT_ARRAY)).MakeArrayType();
            }
            else
            {
                return SimpleVarType2Type(varType);
            }
        }

        private static Type SimpleVarType2Type(VarEnum varType)
        {
            switch (varType)
            {
                case VarEnum.VT_BOOL: return typeof(bool);
                case VarEnum.VT_DATE: return typeof(DateTime);
                case VarEnum.VT_R8: return typeof(double);
                case VarEnum.VT_EMPTY: return typeof(object);
                case VarEnum.VT_R4: return typeof(float);
                case VarEnum.VT_I1: return typeof(sbyte);
                case VarEnum.VT_I2: return typeof(short);
                case VarEnum.VT_I4: return typeof(int);
                case VarEnum.VT_I8: return typeof(long);
                case VarEnum.VT_BSTR: return typeof(string);
                case VarEnum.VT_UI1: return typeof(byte);
                case VarEnum.VT_UI2: return typeof(ushort);
                case VarEnum.VT_UI4: return typeof(uint);
                case VarEnum.VT_UI8: return typeof(ulong);
            }
            // Codes not listed, including ones carrying other flag bits, map to object, the same
            // as VT_EMPTY; since object maps back to VT_EMPTY, the listed types round-trip through
            // Type2VarType.
            return typeof(object);
        }

        /// <summary>
        /// Преобразует исключение в код ошибки. Null преобразуется в S_OK
        /// </summary>
        public static int GetHRForException(Exception exc)
        {
            // A COMException from OpcExceptions carries its OPC error code as its HResult, so that
            // code is what the caller receives.
            return exc == null ? HResults.S_OK : Marshal.GetHRForException(exc);
        }

        /// <summary>
        /// Reduces per-item results to one call result: S_FALSE as soon as any code counts as
        /// failed, otherwise S_OK, which includes an empty sequence.
        /// </summary>
        public static int GetSuccessHResult(IEnumerable<int> errors)
        {
            foreach (int error in errors)
            {
                if (HResults.Failed(error))
                {
                    return HResults.S_FALSE;
                }
            }
            return HResults.S_OK;
        }

        /// <summary>
        /// Expects values sorted by ascending timestamp and returns the part that covers the
        /// interval between startTime and endTime; a null or empty array is returned as it is. When
        /// startTime is after endTime, the interval is read backwards and the result comes out in
        /// descending time order. Without bounds, only values inside the interval are kept. With
        /// bounds, the nearest value on or beyond each edge is kept too, and a Bad placeholder with
        /// a null value is added at any edge that no stored value reaches.
        /// </summary>
        public static OpcValue[] PrepareValues(OpcValue[] values, DateTime startTime, DateTime endTime, bool withBounds)
        {
            if (values == null || values.Length == 0)
            {
                return values;
            }

            var result = new List<OpcValue>(values.Length);
            if (startTime <= endTime)
            {
                if (withBounds)
                {
                    int i1 = Array.FindIndex(values, value => value.TimeStamp > startTime);//первый элемент, таймштамп которого больше startTime
                    // i1 ends as the last value at or before startTime: one before the first later
                    // value, or the last element when none is later; -1 means even the first value
                    // is after startTime.
                    if (i1 == -1)
                    {
                        i1 = values.Length - 1;
                    }
                    else
                    {
                        i1--;
                    }
                    int i2 = Array.FindLastIndex(values, value => value.TimeStamp < endTime);//последний элемент, таймштамп которого меньше endTime
                    // i2 ends as the first value at or after endTime; it equals values.Length when
                    // every value is before endTime, and 0 when none is.
                    if (i2 == -1)
                    {
                        i2 = 0;
                    }
                    else
                    {
                        i2++;
                    }

                    // Example with timestamps 10, 20, 30: start 15 and end 25 give i1 = 0 and i2 =
                    // 2, so 10, 20 and 30 are returned, with 10 and 30 acting as bounds; start 5
                    // and end 35 give i1 = -1 and i2 = 3, so Bad points at 5 and at 35 wrap all
                    // three values.
                    bool adhocStart = false;
                    if (i1 == -1)
                    {
                        adhocStart = true;
                        i1 = 0;
                    }

                    bool adhocEnd = false;
                    if (i2 == values.Length)
                    {
                        adhocEnd = true;
                        i2 = values.Length - 1;
                    }

                    if (adhocStart)
                    {
                        result.Add(new OpcValue(startTime, null, OpcQuality.Bad));
                    }

                    if (i1 <= i2)
                    {
                        result.AddRange(values.GetRange(i1, i2 - i1 + 1));
                    }

                    if (adhocEnd)
                    {
                        result.Add(new OpcValue(endTime, null, OpcQuality.Bad));
                    }
                }
                else
                {
                    // Without bounds, the kept values satisfy startTime <= timestamp < endTime;
                    // e.g. 10, 20, 30 with start 10 and end 30 keep 10 and 20, and i1 > i2 leaves
                    // the result empty.
                    int i1 = Array.FindIndex(values, value => value.TimeStamp >= startTime);
                    if (i1 == -1)
                    {
                        i1 = values.Length;
                    }
                    int i2 = Array.FindLastIndex(values, value => value.TimeStamp < endTime);
                    if (i2 == -1)
                    {
                        i2 = -1;
                    }
                    if (i1 <= i2)
                    {
                        result.AddRange(values.GetRange(i1, i2 - i1 + 1));
                    }
                }
            }
            else
            {
                if (withBounds)
                {
                    int i1 = Array.FindIndex(values, value => value.TimeStamp > endTime);//первый элемент, таймштамп которого больше endTime
                    if (i1 == -1)
                    {
                        i1 = values.Length - 1;
                    }
                    else
                    {
                        i1--;
                    }
                    int i2 = Array.FindLastIndex(values, value => value.TimeStamp < startTime);
                    if (i2 == -1)
                    {
                        i2 = 0;
                    }
                    else
                    {
                        i2++;
                    }

                    // Here index -1 lies at the endTime edge, so it sets adhocEnd; endTime's
                    // placeholder is added first and startTime's last, which the final Reverse
                    // puts at the end and the start respectively.
                    bool adhocEnd = false;
                    if (i1 == -1)
                    {
                        adhocEnd = true;
                        i1 = 0;
                    }

                    bool adhocStart = false;
                    if (i2 == values.Length)
                    {
                        adhocStart = true;
                        i2 = values.Length - 1;
                    }

                    if (adhocEnd)
                    {
                        result.Add(new OpcValue(endTime, null, OpcQuality.Bad));
                    }

                    if (i1 <= i2)
                    {
                        result.AddRange(values.GetRange(i1, i2 - i1 + 1));
                    }

                    if (adhocStart)
                    {
                        result.Add(new OpcValue(startTime, null, OpcQuality.Bad));
                    }
                }
                else
                {
                    // The kept values satisfy endTime < timestamp <= startTime, mirroring the
                    // forward rule of inclusive at startTime and exclusive at endTime; e.g. 10,
                    // 20, 30 with start 30 and end 10 keep 20 and 30, reversed to 30, 20.
                    int i1 = Array.FindIndex(values, value => value.TimeStamp > endTime);
                    if (i1 == -1)
                    {
                        i1 = values.Length;
                    }
                    int i2 = Array.FindLastIndex(values, value => value.TimeStamp <= startTime);
                    if (i2 == -1)
                    {
                        i2 = -1;
                    }
                    if (i1 <= i2)
                    {
                        result.AddRange(values.GetRange(i1, i2 - i1 + 1));
                    }
                }

                // Reversal turns the ascending slice into the descending order that a reversed
                // interval asks for.
                result.Reverse();
            }

            return result.ToArray();
        }

        /// <summary>
        /// Extension for best-effort actions: nothing runs for a null target, and any exception
        /// from the action is logged through TraceHlp2 and swallowed, so the caller never sees the
        /// failure.
        /// </summary>
        internal static void _Safe<T>(this T obj, Action<T> action)
        {
            try
            {
                if (obj != null)
                {
                    action(obj);
                }
            }
            catch (Exception exc)
            {
                TraceHlp2.WriteException(exc);
            }
        }

        /// <summary>
        /// Shared placeholder with a null value and Bad quality, timestamped at file time zero in
        /// UTC.
        /// </summary>
        public static OpcValue BadOpcValue = new OpcValue(DateTime.FromFileTimeUtc(0), null, OpcQuality.Bad);
    }
}
