/*
 * Turns relative time expressions such as "DAY-1D+2H" into a DateTime. Parse normalizes the text
 * into one keyword token followed by signed offset tokens. GetKeyword resolves the keyword to a
 * truncated point on the current UTC clock. Each offset token then goes through AddOffset, which
 * reads its sign and hands it to AddSubOffsets, where SplitOffset breaks it into number-unit pairs
 * applied in order. An unknown keyword or a token without a leading sign raises ArgumentException.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;

namespace Dormevan.Opc
{
    /// <summary>
    ///Тип для перевода строк, в которых указываются время со смещениями, в объект DateTime (к сожалению DateTime.Parse не умеет такое).
    /// Строка должна быть вида: <keyword> {{+ | -} <offset>}
    ///  где keyword - одно из (NOW | SECOND | MINUTE | HOUR | DAY | WEEK | MONTH | YEAR)
    ///   - offset - смещение вида (<num><unit>), где num - число, от 1 до ...
    ///          unit - одна из строк 
    ///   (S | M | H | D | W | MO | Y)

    /// </summary>
    public class OpcHdaTime
    {
        class OpcHdaTimeException : ArgumentException
        {
            public OpcHdaTimeException(string arg, Exception exc)
                : base(string.Format("Невозможно преобразовать строку {0}, из-за того что {1}", arg, exc.Message))
            { }

        }

        public static DateTime Parse(string str)
        {
            // Spaces are removed first, so "DAY - 1D" and "DAY-1D" parse the same; then a space is
            // put before every sign so that Split yields one token per signed offset, e.g.
            // "DAY-1D+2H" becomes "DAY -1D +2H".
            str = str.Replace(" ", "");
            str = str.Replace("+", " +");
            str = str.Replace("-", " -");

            // Text that starts with a sign gives an empty first token, which GetKeyword rejects; a
            // doubled or trailing sign, as in "DAY+-1D", gives a bare "+" token that matches no
            // pair and changes nothing.
            string[] strs = str.Split(' ');
            DateTime result = GetKeyword(strs[0]);

            // Offsets are applied left to right to the running result, which matters for months:
            // from day 31 of a month, "+1MO-1MO" lands on an earlier day, not back on 31.
            for (int i = 1; i < strs.Length; i++)
            {
                string s = strs[i];
                result = AddOffset(result, s);
            }

            return result;
        }

        static DateTime AddOffset(DateTime previous, string offset)
        {
            if (offset == null || offset.Length < 1)
            {
                throw new ArgumentException("Пустая строка пришла в AddOffset");
            }

            // The first character selects the direction; SplitOffset then reads the whole token,
            // and the sign itself is skipped because its pattern only matches digits followed by
            // letters.
            char sign = offset[0];
            if (sign == '+')
            {
                return PlusSubOffsets(previous, offset);
            }
            else if (sign == '-')
            {
                return MinusSubOffsets(previous, offset);
            }
            else
            {
                throw new ArgumentException("Не выделился знак");
            }
        }

        /// <summary>
        /// The sign (+1 or -1) multiplies every amount in the token, so "-1D2H" subtracts both a
        /// day and two hours.
        /// </summary>
        static DateTime AddSubOffsets(DateTime previous, string offset, int sign)
        {

            DateTime result = previous;
            foreach (var subOffset in SplitOffset(offset))
            {
                int signedAmount = subOffset.Amount * sign;
                switch (subOffset.Unit)
                {
                    case "S"://sec
                        result = result.AddSeconds(signedAmount);
                        break;
                    case "M"://min
                        result = result.AddMinutes(signedAmount);
                        break;
                    case "H"://hour
                        result = result.AddHours(signedAmount);
                        break;
                    case "D":
                        result = result.AddDays(signedAmount);
                        break;
                    case "W":
                        result = result.AddDays(signedAmount * 7);
                        break;
                    case "MO"://month
                        // AddMonths and AddYears clamp the day to the target month's length, e.g.
                        // March 31 with "-1MO" gives the last day of February.
                        result = result.AddMonths(signedAmount);
                        break;
                    case "Y"://year
                        result = result.AddYears(signedAmount);
                        break;
                    // Units are matched case-sensitively, so an unknown or lowercase unit such as
                    // "d" is skipped silently rather than rejected.
                    default: break;
                }
            }

            return result;
        }

        static DateTime PlusSubOffsets(DateTime previous, string offset)
        {
            return AddSubOffsets(previous, offset, 1);
        }

        static DateTime MinusSubOffsets(DateTime previous, string offset)
        {
            return AddSubOffsets(previous, offset, -1);
        }

        /// <summary>
        /// вылетает ArgumentException
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        static DateTime GetKeyword(string str)
        {
            // Every keyword is based on UtcNow; NOW returns it with DateTimeKind.Utc, while the
            // truncating cases build new DateTime values whose Kind is Unspecified.
            DateTime now = DateTime.UtcNow;
            switch (str)
            {
                case "NOW": return now;
                // SECOND drops the sub-second part; each following case zeroes a larger field as
                // well.
                case "SECOND": return new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                case "MINUTE": return new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
                case "HOUR": return new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
                case "DAY": return new DateTime(now.Year, now.Month, now.Day);
                // Weeks start on Sunday: DayOfWeek is 0 for Sunday, so a Wednesday (3) goes back
                // three days to Sunday midnight and a Sunday stays where it is.
                case "WEEK": return new DateTime(now.Year, now.Month, now.Day).AddDays((-1) * (int)now.DayOfWeek);
                case "MONTH": return new DateTime(now.Year, now.Month, 1);
                case "YEAR": return new DateTime(now.Year, 1, 1);
                default:
                    throw new ArgumentException(string.Format("GetKeyword: Строка должна иметь одно из фиксированных значений keyword, а она {0}", str));
            }

        }

        /// <summary>
        /// One number-unit pair taken from an offset token, before the sign is applied.
        /// </summary>
        class SubOffset
        {
            public int Amount;
            public string Unit;
            public SubOffset(int amount, string unit)
            {
                this.Amount = amount;
                this.Unit = unit;
            }

        }

        /// <summary>
        /// Collects every run of digits immediately followed by letters, e.g. "+1D12H" gives (1, D)
        /// and (12, H); other characters are ignored, and a token with no such run yields an empty
        /// array.
        /// </summary>
        static SubOffset[] SplitOffset(string offset)
        {
            ArrayList subOffs = new ArrayList();
            // The letter group is greedy, so "1MO" stays one pair with unit MO instead of
            // splitting into M and O; the regex object is built anew on each call.
            Regex re = new Regex(@"((?<num>\d+)(?<offs>([a-zA-Z]+)))", RegexOptions.Compiled);

            foreach (Match m in re.Matches(offset))
            {
                // int.Parse throws OverflowException for a digit run beyond int range.
                int num = int.Parse(m.Result("${num}"));
                string unit = m.Result("${offs}");
                subOffs.Add(new SubOffset(num, unit));
            }
            return (SubOffset[])subOffs.ToArray(typeof(SubOffset));
        }
    }
}
