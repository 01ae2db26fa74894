using System;
using System.Diagnostics;
using System.IO;
using SoftTech.Diagnostics.Logging;
using TorteBex.Library;

namespace SoftTech.Diagnostics
{
	/// <summary>Журнал трассировки приложения в файл Logs/LPort.log (до 10 МБ, затем LPort.log.old).</summary>
	public static class Logger
	{
		/// <summary>
		/// 10485760 is 10 × 1024 × 1024 bytes.
		/// </summary>
		public static readonly long MaxLogSize = 10485760L;
		static FileLogTraceListener listener;

		/// <summary>Добавляет (однократно) запись Trace в файл журнала.</summary>
		public static void EnableLogging()
		{
			// Only the first call adds a listener; later calls return early.
			lock (typeof(Logger))
			{
				if (listener != null)
					return;
				listener = new FileLogTraceListener(new FileLog(ApplicationHlp.MapPath(Path.Combine("Logs", "LPort.log"), false), MaxLogSize));
				Trace.Listeners.Add(listener);
				Trace.AutoFlush = true;
			}
		}

		sealed class FileLogTraceListener : TraceListener
		{
			readonly FileLog log;
			/// <summary>
			/// Pieces from Write are held until WriteLine, so one trace message ends up on one file
			/// line.
			/// </summary>
			string pending = "";

			public FileLogTraceListener(FileLog log)
				: base("SoftTech.Logger")
			{
				this.log = log;
			}

			public override void Write(string message)
			{
				lock (log)
					pending += message;
			}

			public override void WriteLine(string message)
			{
				string line;
				lock (log)
				{
					line = pending + message;
					pending = "";
				}
				// Write failures are swallowed so tracing never throws into the caller; the line
				// is lost.
				try
				{
					log.WriteLine(line);
				}
				catch (Exception)
				{ }
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing)
					log.Dispose();
				base.Dispose(disposing);
			}
		}
	}
}
