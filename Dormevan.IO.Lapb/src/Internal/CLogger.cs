/*
 * Sends log messages to an optional TraceSource and does nothing when none was given. log takes
 * printf-style formats, removes one trailing newline and rewrites the format into .NET composite
 * syntax before tracing. logNet passes .NET formats through unchanged, and loghex traces a byte
 * slice as data. Formatting exceptions are caught and traced as a fallback message with the format
 * and the exception.
 */
using TorteBex.Library;
using System;
using System.Diagnostics;
using System.Text;

namespace Dormevan.IO.Lapb.Internal
{
    class CLogger
    {
        TraceSource traceSource;
        public CLogger(TraceSource traceSource)
        {
            this.traceSource = traceSource;
        }

        public void log(string format, params object[] args)
        {
            if (traceSource != null)
            {
                try
                {
                    // Only a single trailing "\n" is dropped, so a "\r" before it stays.
                    if (format.EndsWith("\n"))
                        format = format.Substring(0, format.Length - 1);

                    traceSource.TraceInformation(ConvertToNetFormat(format), args);
                }
                catch (System.Exception ex)
                {
                    traceSource.TraceInformation("Ошибка форматирования '{0}': {1}", format, ex);
                }
            }
        }

        public void logNet(string format, params object[] args)
        {
            if (traceSource != null)
            {
                try
                {
                    traceSource.TraceInformation(format, args);
                }
                catch (System.Exception ex)
                {
                    traceSource.TraceInformation("Ошибка форматирования '{0}': {1}", format, ex);
                }
            }
        }

        public void loghex(byte[] data, int offset, int count)
        {
            if (traceSource != null)
                traceSource.TraceData(TraceEventType.Information, 0, ArrayHlp2.GetRange(data, offset, count));
        }

        static string ConvertToNetFormat(string format)
        {
            // Literal braces are doubled first so String.Format later prints them as text; the
            // placeholders added below bring their own single braces.
            format = format.Replace("{", "{{").Replace("}", "}}");

            StringBuilder sb = new StringBuilder();

            // Placeholders are numbered in order of appearance, so the arguments must follow the
            // order of the % specifiers.
            int argCount = 0;
            for (int pos = 0; pos < format.Length; )
            {
                int p = format.IndexOf('%', pos);
                if (p < 0)
                {
                    sb.Append(format, pos, format.Length - pos);
                    break;
                }
                sb.Append(format, pos, p - pos);

                // Example: "id %d val %02x %s" becomes "id {0:d} val {1:x2} {2}".
                if (p + 2 <= format.Length && IsSimpleFormatter(format[p + 1]))
                {
                    if (char.ToLowerInvariant(format[p + 1]) == 'd')
                    {
                        sb.AppendFormat("{{{0}:d}}", argCount++);
                    }
                    else
                    {
                        sb.AppendFormat("{{{0}}}", argCount++);
                    }
                    pos = p + 2;
                }
                else if (p + 4 <= format.Length && format.Substring(p, 4).ToLowerInvariant() == "%02x")
                {
                    sb.AppendFormat("{{{0}:x2}}", argCount++);
                    pos = p + 4;
                }
                else
                {
                    // Any other % sequence, such as "%x" or "%5d", stays as a literal percent
                    // sign, uses no argument, and scanning resumes right after it.
                    sb.Append('%');
                    pos = p + 1;
                }
            }
            return sb.ToString();
        }

        static bool IsSimpleFormatter(char c)
        {
            // Case-insensitive, so %D, %S and %U match as well.
            switch (char.ToLowerInvariant(c))
            {
                case 'd':
                case 's':
                case 'u':
                    return true;
            }
            return false;
        }
    }
}
