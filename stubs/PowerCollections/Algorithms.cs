// Stand-in for Wintellect.PowerCollections (not served): Algorithms.Minimum, the one member the project calls here;
// its Deque<T> comes from the served Nito.Collections.Deque.
using System;
using System.Collections.Generic;

namespace Wintellect.PowerCollections
{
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
