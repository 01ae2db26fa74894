using System;
using System.Collections.Generic;

namespace TorteBex.Library
{
	public static partial class CollectionHlp3
	{
		public static T[] OrEmpty<T>(this T[] array)
		{
			return array ?? Array<T>.Empty;
		}

		public static List<T> OrEmpty<T>(this List<T> list)
		{
			return list ?? new List<T>();
		}

		public static IEnumerable<T> OrEmpty<T>(this IEnumerable<T> sequence)
		{
			return sequence ?? Array<T>.Empty;
		}

		/// <summary>Элемент с наименьшим ключом (первый из равных); пустая последовательность - default.</summary>
		public static T MinObject<T>(IEnumerable<T> sequence, Func<T, IComparable> key)
		{
			return Best(sequence, key, -1);
		}

		/// <summary>Элемент с наибольшим ключом (первый из равных).</summary>
		public static T MaxObject<T>(IEnumerable<T> sequence, Func<T, IComparable> key)
		{
			return Best(sequence, key, 1);
		}

		static T Best<T>(IEnumerable<T> sequence, Func<T, IComparable> key, int sign)
		{
			T best = default(T);
			IComparable bestKey = null;
			bool first = true;
			foreach (T item in sequence)
			{
				IComparable k = key(item);
				if (first || (k != null && (bestKey == null ? sign > 0 : Math.Sign(k.CompareTo(bestKey)) == sign)))
				{
					best = item;
					bestKey = k;
					first = false;
				}
			}
			return best;
		}
	}

	public static partial class CollectionHlp
	{
		public static T[] ToArray<T>(IEnumerable<T> sequence)
		{
			return new List<T>(sequence).ToArray();
		}

		public static IEnumerable<TResult> Convert<T, TResult>(this IEnumerable<T> sequence, Converter<T, TResult> converter)
		{
			foreach (T item in sequence)
				yield return converter(item);
		}

		/// <summary>Сумма; для пустой последовательности - null.</summary>
		public static int? Sum(this IEnumerable<int> sequence)
		{
			int? sum = null;
			foreach (int value in sequence)
				sum = sum.GetValueOrDefault() + value;
			return sum;
		}

		/// <summary>Обход деревьев в глубину, родитель раньше детей; children == null - лист.</summary>
		public static IEnumerable<T> EnumerateTree<T>(this IEnumerable<T> roots, Func<T, IEnumerable<T>> children)
		{
			if (roots == null)
				yield break;
			foreach (T root in roots)
			{
				yield return root;
				foreach (T child in EnumerateTree(children(root), children))
					yield return child;
			}
		}

		public static T Find<T>(this IList<T> list, Predicate<T> match)
		{
			foreach (T item in list)
				if (match(item))
					return item;
			return default(T);
		}
	}
}
