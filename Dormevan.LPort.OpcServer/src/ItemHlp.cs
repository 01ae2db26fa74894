/*
 * Converts item values between their string form and typed values, using type names such as "int",
 * "double[]" or "dateTime". ParseValue picks a parser by that name and uses invariant culture. It
 * traces any failure and returns null instead of throwing. GetValueType maps the same names to a
 * Type and throws on an unknown name. ConvertValue goes the other way and writes strings in the
 * formats ParseValue reads back. ParseValue<T> chains ParseValue with ToTypeOrDefault.
 */
using System;
using System.Linq;
using Dormevan.LPort.Protocol;
using System.Globalization;
using TorteBex.Library;

namespace Dormevan.LPort.OpcServer
{
    /// <summary>
    /// Методы расширения для Item'а и т.п.
    /// </summary>
    static public class ItemHlp
    {
		/// <summary>
		/// Парсит объект
		/// </summary>
        public static object ParseValue(this string valueString, string valueType)
        {
            // Every failure is caught here, including an unsupported type name thrown from the
            // default branch. It is traced with the string and the type name and then returned as
            // null, so a caller cannot tell bad input from a null input.
            try
            {
                if (valueString == null)
                    return null;

                // The type names are case-sensitive and must match those in GetValueType. Adding a
                // type means changing both switches and ConvertValue.
                switch (valueType)
                {
                    case "int": return int.Parse(valueString, CultureInfo.InvariantCulture);
                    case "uint": return uint.Parse(valueString, CultureInfo.InvariantCulture);
                    case "long": return long.Parse(valueString, CultureInfo.InvariantCulture);
                    case "ulong": return ulong.Parse(valueString, CultureInfo.InvariantCulture);
                    case "float": return float.Parse(valueString, CultureInfo.InvariantCulture);
                    case "double": return double.Parse(valueString, CultureInfo.InvariantCulture);
                    case "string": return valueString;
                    case "bool": return bool.Parse(valueString);
                    // ConvertValue writes dates in the "s" format, which has no offset, so a
                    // parsed value does not keep its original DateTimeKind.
                    case "dateTime": return DateTime.Parse(valueString, CultureInfo.InvariantCulture);
                    case "timeSpan": return TimeSpan.Parse(valueString);
                    case "byte[]": return Convert.FromBase64String(valueString);
                    // Array values are separated by ';'. For example, "1.5;2;-3" gives {1.5f, 2f,
                    // -3f}. An empty string splits into one empty part, which fails to parse, so
                    // the result is null rather than an empty array.
                    case "float[]": return valueString.Split(';').Select(part => float.Parse(part, CultureInfo.InvariantCulture)).ToArray();
                    case "double[]": return valueString.Split(';').Select(part => double.Parse(part, CultureInfo.InvariantCulture)).ToArray();
                    default: throw new Exception(string.Format("Не поддерживается тип '{0}'", valueType));
                }
            }
            catch (Exception ex)
            {
                TraceHlp2.WriteException(new Exception(string.Format("Не получилось преобразовать строку '{0}' в тип '{1}'", valueString, valueType), ex));
                return null;
            }
        }

		/// <summary>
		/// Возвращает тип данных
		/// </summary>
        public static Type GetValueType(this string valueTypeString)
        {
            switch (valueTypeString)
            {
                case "int": return typeof (int);
                case "uint": return typeof (uint);
                case "long": return typeof (long);
                case "ulong": return typeof (ulong);
                case "float": return typeof (float);
                case "double": return typeof (double);
                case "string": return typeof (string);
                case "bool": return typeof (bool);
                case "dateTime": return typeof (DateTime);
                case "timeSpan": return typeof (TimeSpan);
                case "byte[]": return typeof (byte[]);
                case "float[]": return typeof (float[]);
                case "double[]": return typeof (double[]);
                default: throw new Exception(string.Format("Не поддерживается тип '{0}'", valueTypeString));
            }
        }

        public static string ConvertValue(object value)
        {
            // A null value becomes "". Parsing "" back as "string" gives "" and not null.
            if (value == null)
                return "";

            if (value is byte[])
                return Convert.ToBase64String((byte[])value);

            // The "r" format keeps enough digits for each float to parse back to the same value.
            if (value is float[])
                return ((float[])value).Select(x => x.ToString("r", CultureInfo.InvariantCulture)).JoinToString(";");

            if (value is double[])
                return ((double[])value).Select(x => x.ToString("r", CultureInfo.InvariantCulture)).JoinToString(";");

            // Only double gets the "r" format here. Other scalar types go through the
            // Convert.ToString call at the end.
            if (value is double)
                return ((double)value).ToString("r", CultureInfo.InvariantCulture);

            // The "s" format writes the date and time to whole seconds, so the fractional part of
            // the second is not written.
            if (value is DateTime)
                return ((DateTime)value).ToString("s");

            // И сюрприз - Convert.ToString(DateTime) - угадайте, что? Правильно! Дату в формате "MM/dd/YYYY HH:mm:ss" на текущей культуре. Совсем не юникс, наверное?
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// If the parse fails, ToTypeOrDefault receives null.
        /// </summary>
        public static T ParseValue<T>(Item item)
        {
            return ParseValue(item.Value, item.ValueType).ToTypeOrDefault<T>();
        }
    }
}
