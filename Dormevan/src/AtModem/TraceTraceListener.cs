using System.Diagnostics;

namespace Dormevan.AtModem
{
    /// <summary>Класс для пересылки отладочных сообщений в метод Trace.Write(Line).</summary>
    class TraceTraceListener : TraceListener
    {
        /// <summary>
        /// Forwards to Trace so output from a TraceSource reaches the global Trace listeners.
        /// </summary>
        public override void Write(string message)
        {
            Trace.Write(message);
        }

        public override void WriteLine(string message)
        {
            Trace.WriteLine(message);
        }
    }
}
