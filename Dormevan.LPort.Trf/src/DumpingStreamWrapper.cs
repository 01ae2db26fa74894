/*
 * Wraps a stream so that each write and each read reported by the StreamWrapper events is appended
 * to its own log file as one line of dash-separated hex bytes.
 */
using System;
using System.IO;
using Dormevan.LPort.Channels;

namespace Dormevan.LPort.Trf
{
    class DumpingStreamWrapper : StreamWrapper
    {
        private readonly string inPath;
        private readonly string outPath;

        public DumpingStreamWrapper(Stream baseStream, string inPath, string outPath)
            : base(baseStream)
        {
            this.inPath = inPath;
            this.outPath = outPath;

            OnWrite += wrapper_OnWrite;
            OnRead  += wrapper_OnRead;
        }

        private void wrapper_OnWrite(byte[] buffer, int offset, int count)
        {
            File.AppendAllText(outPath, String.Format("{0}\r\n", BitConverter.ToString(buffer, offset, count)));
        }

        private void wrapper_OnRead(byte[] buffer, int offset, int count, int bytesRead)
        {
            // Logs bytesRead bytes rather than count, so a short read records only the bytes
            // received, and a zero-byte read appends an empty line.
            File.AppendAllText(inPath, String.Format("{0}\r\n", BitConverter.ToString(buffer, offset, bytesRead)));
        }
    }
}
