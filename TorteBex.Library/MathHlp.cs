using System;
using System.IO;
using System.Net;

namespace TorteBex.Library
{
	public static partial class MathHlp
	{
		/// <summary>Значение, если оно не ноль; ноль - DivideByZeroException.</summary>
		public static int NotNull(int value)
		{
			if (value == 0)
				throw new DivideByZeroException();
			return value;
		}
	}

	public static partial class StreamHlp
	{
		/// <summary>Копирует поток до конца; при ошибке уже скопированное остаётся в target.</summary>
		public static void CopyStream(this Stream source, Stream target)
		{
			source.CopyTo(target);
		}
	}

	/// <summary>WebClient с заданным временем ожидания запроса.</summary>
	public class TunableWebClient : WebClient
	{
		readonly TimeSpan timeout;

		public TunableWebClient(TimeSpan timeout)
		{
			this.timeout = timeout;
		}

		protected override WebRequest GetWebRequest(Uri address)
		{
			WebRequest request = base.GetWebRequest(address);
			int ms = (int)Math.Min(int.MaxValue, timeout.TotalMilliseconds);
			request.Timeout = ms;
			var http = request as HttpWebRequest;
			if (http != null)
				http.ReadWriteTimeout = ms;
			return request;
		}
	}
}
