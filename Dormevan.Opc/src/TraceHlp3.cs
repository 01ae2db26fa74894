/*
 * Writes diagnostic lines to System.Diagnostics.Trace, each tagged with the calling method found
 * on the stack and the hash code of an object. Trace formats the message, resolves the method at
 * the requested stack depth and wraps everything in a TraceHlp2.TraceMessage. TraceArgs quotes its
 * arguments and forwards them to Trace one frame deeper, so the reported method is still its own
 * caller's.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using TorteBex.Library;

namespace Dormevan.Opc
{
    /// <summary>
    /// Вывод сообщений в Trace с фильтрацией по имени класса.
    /// </summary>
    public static class TraceHlp3
    {
        public static void TraceArgs(int methodStackFrame, object obj, params object[] args)
        {
            // Arguments are quoted, e.g. (1, "a") becomes "'1', 'a'", and null is passed as
            // formatArgs so the joined text is written verbatim even if it contains braces.
            Trace(methodStackFrame + 1, obj, string.Join(", ", Array.ConvertAll(args, arg => string.Format("'{0}'", arg))), null);
        }

        public static void Trace(int methodStackFrame, object obj, string messageFormat, params object[] formatArgs)
        {
            string message;
            if (formatArgs != null)
            {
                try
                {
                    message = string.Format(messageFormat, formatArgs);
                }
                catch (Exception exc)
                {
                    // A bad format string does not stop tracing; the raw format and the exception
                    // text become the message.
                    message = string.Format("Ошибка форматирования: {0}, {1}", messageFormat, exc);
                }
            }
            else
            {
                message = messageFormat;
            }

            try
            {
                MethodBase method = null;
                StackTrace trace = new StackTrace();
                if (trace.FrameCount > methodStackFrame + 1)//методом вызова будем считать метод StackFrame + 1; 0 - этот, 1 - вызывающий, ...
                {
                    method = trace.GetFrame(methodStackFrame + 1).GetMethod();
                }

                // A null object is tagged with hash 0; method stays null when the stack is
                // shallower than requested.
                System.Diagnostics.Trace.WriteLine(new TraceHlp2.TraceMessage(message).WithMethod(method).WithHash((obj != null) ? obj.GetHashCode() : 0));
            }
            catch (Exception exc)
            {
                // The fallback writes the unformatted text, and a failure even here is swallowed,
                // so tracing errors are not passed to the caller.
                try
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("{0}: {1}", messageFormat, exc));
                }
                catch (Exception)
                { }
            }
        }
    }
}
