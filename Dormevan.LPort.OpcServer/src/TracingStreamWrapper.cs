/*
 * Logs every chunk read from or written to a wrapped stream into a binary file log, together with
 * a running byte total per direction. AddTracing attaches the handlers as an extension on
 * StreamWrapper; the obsolete TracingStreamWrapper is only a StreamWrapper whose constructor calls
 * it, opening a log at the default path when none is given.
 */
namespace Dormevan.LPort.OpcServer
{
    using System;
    using System.IO;
    using Dormevan.LPort.Channels;
    using Dormevan.LPort.Trf;
    using TorteBex.Library;

    [Obsolete("Используйте StreamWrapperHlp")]
    public class TracingStreamWrapper : StreamWrapper
    {
        public TracingStreamWrapper(string targetName, Stream baseStream)
            : this(targetName, baseStream, new BinaryFileLog(BinaryFileLog.DefaultLogFilePath, BinaryFileLog.DefaultMaxLogSize))
        {
        }

        public TracingStreamWrapper(string targetName, Stream baseStream, BinaryFileLog fileLog)
            : base(baseStream)
        {
            this.AddTracing(targetName, fileLog); // реализовано в StreamWrapperHlp
        }
    }

    public static class StreamWrapperHlp
    {
        public static void AddTracing(this StreamWrapper wrapper, string targetName, BinaryFileLog fileLog)
        {
            // The totals are locals captured by the handlers, so each AddTracing call keeps its
            // own counters; reads of 10 and then 6 bytes log "6" with a total of 16.
            int totalBytesReceived = 0;
            wrapper.OnRead += (buffer, offset, count, bytesRead) =>
            {
                totalBytesReceived += bytesRead;
                // Logs bytesRead rather than the requested count, so only data actually received
                // is recorded.
                fileLog.TraceData(string.Format("{0} >> Получено {1} байт (всего {2}):", targetName, bytesRead, totalBytesReceived), buffer, offset, bytesRead);
            };

            int totalBytesSent = 0;
            wrapper.OnWrite += (buffer, offset, count) =>
            {
                totalBytesSent += count;
                fileLog.TraceData(string.Format("{0} << Отправлено {1} байт (всего {2}):", targetName, count, totalBytesSent), buffer, offset, count);
            };
        }
    }
}
