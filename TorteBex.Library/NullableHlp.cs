using System;

namespace TorteBex.Library
{
	public static partial class NullableHlp
	{
		/// <summary>obj == null ? null : f(obj)</summary>
		public static TResult _n<T, TResult>(T obj, Func<T, TResult> f) where T : class where TResult : class
		{
			return obj == null ? null : f(obj);
		}

		public static TResult? _n<T, TResult>(T obj, Func<T, TResult?> f) where T : class where TResult : struct
		{
			return obj == null ? null : f(obj);
		}

		public static TResult _n<T, TResult>(T? obj, Func<T, TResult> f) where T : struct where TResult : class
		{
			return obj == null ? null : f(obj.Value);
		}

		public static T OrDefault<T>(this T? value, T defaultValue) where T : struct
		{
			return value ?? defaultValue;
		}

		public static T OrDefault<T>(this T value, T defaultValue) where T : class
		{
			return value ?? defaultValue;
		}

		public static T As<T>(this object obj) where T : class
		{
			return obj as T;
		}
	}
}
