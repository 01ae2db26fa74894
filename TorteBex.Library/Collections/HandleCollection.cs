using System;
using System.Collections.Generic;

namespace TorteBex.Library.Collections
{
	/// <summary>Элементы по целым ненулевым описателям (растущий счётчик). Блокировки - на вызывающем.</summary>
	public class HandleCollection<T>
	{
		readonly Dictionary<int, T> items = new Dictionary<int, T>();
		int lastHandle;

		public int Add(T item)
		{
			do
			{
				lastHandle = lastHandle == int.MaxValue ? 1 : lastHandle + 1;
			}
			while (items.ContainsKey(lastHandle));
			items.Add(lastHandle, item);
			return lastHandle;
		}

		public bool Contains(int handle)
		{
			return items.ContainsKey(handle);
		}

		/// <summary>Неизвестный описатель - KeyNotFoundException.</summary>
		public T GetAndRemove(int handle)
		{
			T item = items[handle];
			items.Remove(handle);
			return item;
		}

		public T this[int handle] { get { return items[handle]; } }

		public ICollection<T> Items { get { return items.Values; } }

		public IEnumerable<int> Handles { get { return items.Keys; } }
	}
}
