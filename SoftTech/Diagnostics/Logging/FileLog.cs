using System;
using System.IO;
using System.Text;

namespace SoftTech.Diagnostics.Logging
{
	/// <summary>
	/// Текстовый журнал с ограничением размера: когда файл достиг maxSize, он переименовывается в *.old
	/// (прежний *.old удаляется) и журнал начинается заново.
	/// </summary>
	public class FileLog : IDisposable
	{
		readonly string path;
		readonly long maxSize;
		readonly object locker = new object();
		StreamWriter writer;
		bool disposed;

		public FileLog(string path, long maxSize)
		{
			this.path = Path.GetFullPath(path);
			this.maxSize = maxSize;
		}

		public void WriteLine(string text)
		{
			lock (locker)
			{
				if (disposed)
					throw new ObjectDisposedException(nameof(FileLog));
				// The size is checked before writing, so the file can exceed maxSize by one line;
				// maxSize of 0 or less turns rollover off.
				if (writer != null && maxSize > 0 && writer.BaseStream.Length >= maxSize)
					RollOver();
				if (writer == null)
				{
					string dir = Path.GetDirectoryName(path);
					if (!string.IsNullOrEmpty(dir))
						Directory.CreateDirectory(dir);
					// Other processes may read, write or delete the file while it is open; the
					// encoding writes no BOM, so appended text never gets one midway.
					writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete), new UTF8Encoding(false));
				}
				writer.WriteLine(text);
				writer.Flush();
			}
		}

		void RollOver()
		{
			writer.Dispose();
			writer = null;
			// The writer is closed before the move, and the next write reopens a fresh file;
			// overwrite replaces any previous .old file.
			File.Move(path, path + ".old", true);
		}

		public void Dispose()
		{
			lock (locker)
			{
				// After this, WriteLine throws ObjectDisposedException.
				disposed = true;
				if (writer != null)
					writer.Dispose();
				writer = null;
			}
		}
	}
}
