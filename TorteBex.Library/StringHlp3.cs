using System;
using System.Collections.Generic;

namespace TorteBex.Library
{
	public static partial class StringHlp3
	{
		public static bool IsNullOrEmpty(string s)
		{
			return string.IsNullOrEmpty(s);
		}

		public static string JoinToString(this IEnumerable<string> items, string separator)
		{
			return string.Join(separator, items);
		}

		public static bool Contains(this string s, string value, bool ignoreCase)
		{
			return s.IndexOf(value, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) >= 0;
		}

		/// <summary>string.Intern, допускающий null.</summary>
		public static string Intern(this string s)
		{
			return s == null ? null : string.Intern(s);
		}
	}
}
