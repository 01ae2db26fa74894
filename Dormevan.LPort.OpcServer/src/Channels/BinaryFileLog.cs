namespace Dormevan.LPort.Channels
{
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Журнал обмена с прибором: текстовые строки с меткой времени и шестнадцатеричные дампы байт.
    /// Файл ограничен maxSize байт: при переполнении он переименовывается в "*.old" и начинается заново.
    /// Пишется из нескольких потоков.
    /// </summary>
    public class BinaryFileLog : IDisposable
    {
        public static readonly string DefaultLogFilePath = Path.Combine(AppContext.BaseDirectory, "DeviceLogs", "default.channel.log");
        /// <summary>
        /// 10485760 bytes is 10 * 1024 * 1024, which is 10 MiB.
        /// </summary>
        public const long DefaultMaxLogSize = 10485760L;

        private readonly string path;
        private readonly long maxSize;
        private readonly object locker = new object();
        private StreamWriter writer;

        public BinaryFileLog(string path, long maxSize)
        {
            this.path = path;
            this.maxSize = maxSize;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            writer = Open();
        }

        private StreamWriter Open()
        {
            // Append keeps earlier content across restarts, and ReadWrite sharing lets others read
            // the file while it is open. AutoFlush pushes each line out at once. The UTF-8
            // encoding writes no BOM.
            return new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false)) { AutoFlush = true };
        }

        public void Trace(string message)
        {
            Write(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, message));
        }

        public void TraceData(string caption, byte[] buffer, int offset, int count)
        {
            var text = new StringBuilder(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, caption));
            for (int line = 0; line < count; line += 16)
            {
                text.AppendFormat("{0}    {1:X4}: ", Environment.NewLine, line);
                // Each dump line holds up to 16 bytes. With count 20 there are lines at 0000 and
                // 0010, and the second has 4 bytes.
                text.Append(BitConverter.ToString(buffer, offset + line, Math.Min(16, count - line)).Replace('-', ' '));
            }
            Write(text.ToString());
        }

        private void Write(string text)
        {
            lock (locker)
            {
                // After Dispose the writer is null, and later writes are dropped without an error.
                if (writer == null)
                    return;
                // The new text is counted at two bytes per character, so rotation can come before
                // the file really reaches maxSize.
                if (writer.BaseStream.Length + text.Length * 2 > maxSize)
                {
                    writer.Dispose();
                    // The writer is closed first so the file can be moved. Overwrite replaces any
                    // earlier ".old", so only one older file is kept.
                    File.Move(path, path + ".old", true);
                    writer = Open();
                }
                writer.WriteLine(text);
            }
        }

        public void Dispose()
        {
            lock (locker)
            {
                if (writer != null)
                    writer.Dispose();
                writer = null;
            }
        }
    }
}
