namespace Dormevan.LPort.Channels
{
    using System.Diagnostics;
    using System.Text;

    /// <summary>
    /// Пишет сообщения TraceSource в BinaryFileLog, по строке на сообщение. При log == null ничего не пишет.
    /// </summary>
    public class BinaryFileLogTraceListener : TraceListener
    {
        private readonly BinaryFileLog log;
        private readonly StringBuilder line = new StringBuilder();

        public BinaryFileLogTraceListener(BinaryFileLog log)
        {
            this.log = log;
        }

        public override void Write(string message)
        {
            // Write only buffers. Text reaches the log when WriteLine ends the line, so a header
            // from Write and its message become one entry.
            lock (line)
                line.Append(message);
        }

        public override void WriteLine(string message)
        {
            string text;
            lock (line)
            {
                // The buffer is read and cleared under the lock, and the log is called outside it,
                // because BinaryFileLog has its own lock.
                text = line.Append(message).ToString();
                line.Clear();
            }
            if (log != null)
                log.Trace(text);
        }
    }

    /// <summary>
    /// Выводит в консоль только текст сообщений TraceSource, без заголовка "источник тип: id".
    /// </summary>
    public class SimpleConsoleTraceListener : TraceListener
    {
        public override void Write(string message)
        {
            System.Console.Write(message);
        }

        public override void WriteLine(string message)
        {
            System.Console.WriteLine(message);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            // This override replaces the base TraceEvent, so Filter is checked here to keep
            // filtering.
            if (Filter == null || Filter.ShouldTrace(eventCache, source, eventType, id, message, null, null, null))
                WriteLine(message);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            // With no args the format is written as it stands, so braces in a plain message cannot
            // make string.Format throw.
            TraceEvent(eventCache, source, eventType, id, args != null && args.Length > 0 ? string.Format(format, args) : format);
        }
    }
}
