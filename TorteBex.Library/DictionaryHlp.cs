using System.Collections.Generic;

namespace TorteBex.Library
{
	public static partial class DictionaryHlp
	{
		public static TValue GetValueOrDefault<TKey, TValue>(IDictionary<TKey, TValue> dictionary, TKey key)
		{
			TValue value;
			return dictionary != null && key != null && dictionary.TryGetValue(key, out value) ? value : default(TValue);
		}
	}

	public static partial class DictionaryHlp3
	{
		/// <summary>Значение по ключу или null (в том числе для null-ключа).</summary>
		public static TValue FindObject<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : class
		{
			TValue value;
			return dictionary != null && key != null && dictionary.TryGetValue(key, out value) ? value : null;
		}

		public static TValue? FindValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : struct
		{
			TValue value;
			return dictionary != null && key != null && dictionary.TryGetValue(key, out value) ? value : (TValue?)null;
		}

		/// <summary>Добавляет значение в список по ключу, создавая список при первом обращении.</summary>
		public static void AddToGroupedDict<TKey, TValue>(this IDictionary<TKey, List<TValue>> dictionary, TKey key, TValue value)
		{
			List<TValue> list;
			if (!dictionary.TryGetValue(key, out list))
				dictionary.Add(key, list = new List<TValue>());
			list.Add(value);
		}
	}
}
