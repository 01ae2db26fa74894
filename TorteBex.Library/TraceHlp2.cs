using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace TorteBex.Library
{
	/// <summary>
	/// Вывод сообщений в System.Diagnostics.Trace с указанием вызывающего метода. Никогда не бросает исключений.
	/// </summary>
	public static partial class TraceHlp2
	{
		public sealed class TraceMessage
		{
			readonly DateTime time = DateTime.Now;
			readonly int threadId = Environment.CurrentManagedThreadId;
			readonly string message;
			MethodBase method;
			int hash;

			public TraceMessage(string message)
			{
				this.message = message;
			}

			public TraceMessage WithMethod(MethodBase method)
			{
				this.method = method;
				return this;
			}

			public TraceMessage WithHash(int hash)
			{
				this.hash = hash;
				return this;
			}

			public override string ToString()
			{
				string where = method == null ? "" : (method.DeclaringType != null ? method.DeclaringType.Name + "." : "") + method.Name;
				if (hash != 0)
					where += "#" + hash.ToString("X8");
				return string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}", time, threadId, where, message);
			}
		}

		/// <summary>Без аргументов текст пишется как есть; ошибка форматирования попадает в текст.</summary>
		internal static string Format(string format, object[] args)
		{
			if (args == null || args.Length == 0)
				return format;
			try
			{
				return string.Format(format, args);
			}
			catch (Exception exc)
			{
				return string.Format("Ошибка форматирования: {0}, {1}", format, exc.Message);
			}
		}

		// skipFrames: 0 - метод, вызвавший Emit
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void Emit(int skipFrames, string message)
		{
			try
			{
				MethodBase method = null;
				try
				{
					method = new StackFrame(skipFrames + 2, false).GetMethod();
				}
				catch (Exception)
				{ }
				Trace.WriteLine(new TraceMessage(message).WithMethod(method));
			}
			catch (Exception)
			{ }
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Write(string format, params object[] args)
		{
			Emit(0, Format(format, args));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void AddMessage(string format, params object[] args)
		{
			Emit(0, Format(format, args));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void WriteException(this Exception e)
		{
			Emit(0, e == null ? "Исключение: null" : e.ToString());
		}

		/// <summary>Пишет "Метод(арг1, арг2, ...)" вызывающего метода.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void WriteMethodWithArgs(params object[] args)
		{
			string text = "";
			try
			{
				MethodBase method = new StackFrame(1, false).GetMethod();
				text = (method == null ? "?" : method.Name) + "(" + string.Join(", ", (args ?? Array<object>.Empty).Select(a => a == null ? "null" : a.ToString())) + ")";
			}
			catch (Exception exc)
			{
				text += exc.Message;
			}
			Emit(0, text);
		}

		static int consoleListenerAdded;

		/// <summary>Добавляет (однократно) вывод трассировки в консоль.</summary>
		public static void MakeConsoleTraceListener()
		{
			if (Interlocked.Exchange(ref consoleListenerAdded, 1) == 0)
				Trace.Listeners.Add(new ConsoleTraceListener { Name = "TraceHlp2.Console" });
		}

		/// <summary>Сообщение уровня Information в источник, с учётом его переключателя.</summary>
		public static void Write(this TraceSource source, string format, params object[] args)
		{
			try
			{
				if (source != null && source.Switch.ShouldTrace(TraceEventType.Information))
					source.TraceEvent(TraceEventType.Information, 0, Format(format, args));
			}
			catch (Exception)
			{ }
		}
	}

	/// <summary>Прежний вариант TraceHlp2.</summary>
	public static partial class TraceHlp
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Write(string format, params object[] args)
		{
			TraceHlp2.Emit(0, TraceHlp2.Format(format, args));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void WriteException(Exception e)
		{
			TraceHlp2.Emit(0, e == null ? "Исключение: null" : e.ToString());
		}
	}
}
