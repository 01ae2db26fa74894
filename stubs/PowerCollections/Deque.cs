// Stand-in for Wintellect.PowerCollections (not served): Deque<T> and Algorithms.Minimum, only the members the project calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Wintellect.PowerCollections
{
	/// <summary>Double-ended queue; enumeration goes front to back.</summary>
	public class Deque<T> : ICollection<T>
	{
		readonly LinkedList<T> list = new LinkedList<T>();

		public int Count { get { return list.Count; } }

		public bool IsReadOnly { get { return false; } }

		public void AddToBack(T item) { list.AddLast(item); }

		public void AddToFront(T item) { list.AddFirst(item); }

		public T RemoveFromFront()
		{
			if (list.Count == 0)
				throw new InvalidOperationException("The deque is empty.");
			T item = list.First.Value;
			list.RemoveFirst();
			return item;
		}

		/// <summary>Removes the first occurrence.</summary>
		public bool Remove(T item) { return list.Remove(item); }

		public void Add(T item) { AddToBack(item); }

		public void Clear() { list.Clear(); }

		public bool Contains(T item) { return list.Contains(item); }

		public void CopyTo(T[] array, int arrayIndex) { list.CopyTo(array, arrayIndex); }

		public IEnumerator<T> GetEnumerator() { return list.GetEnumerator(); }

		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	public static class Algorithms
	{
		/// <summary>First minimal element; an empty collection throws.</summary>
		public static T Minimum<T>(IEnumerable<T> collection, Comparison<T> comparison)
		{
			using (IEnumerator<T> e = collection.GetEnumerator())
			{
				if (!e.MoveNext())
					throw new InvalidOperationException("The collection is empty.");
				T min = e.Current;
				while (e.MoveNext())
					if (comparison(e.Current, min) < 0)
						min = e.Current;
				return min;
			}
		}
	}
}
