// Stand-in for Wintellect.PowerCollections (not served): Algorithms.Minimum, the one member the project calls here;
// its Deque<T> comes from the served Nito.Collections.Deque.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Wintellect.PowerCollections
{
	public static class Algorithms
	{
		/// <summary>First minimal element; an empty collection throws.</summary>
		public static T Minimum<T>(IEnumerable<T> collection, Comparison<T> comparison) =>
			collection.Aggregate((min, item) => comparison(item, min) < 0 ? item : min);
	}
}
