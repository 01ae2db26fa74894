using System;
using System.Text;

namespace TorteBex.Library
{
	public static partial class ExceptionHlp3
	{
		/// <summary>Сообщения исключения и всех вложенных через " -> ".</summary>
		public static string ToDisplayMessage(this Exception e)
		{
			var sb = new StringBuilder();
			for (; e != null; e = e.InnerException)
			{
				if (sb.Length > 0)
					sb.Append(" -> ");
				sb.Append(e.Message);
			}
			return sb.ToString();
		}
	}
}
