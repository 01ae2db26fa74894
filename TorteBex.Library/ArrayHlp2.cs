using System;

namespace TorteBex.Library
{
	public static partial class ArrayHlp2
	{
		/// <summary>Копия части массива; выход за границы - исключение.</summary>
		public static T[] GetRange<T>(this T[] array, int index, int count)
		{
			if (index < 0 || count < 0 || index + count > array.Length)
				throw new ArgumentOutOfRangeException(nameof(index));
			var result = new T[count];
			System.Array.Copy(array, index, result, 0, count);
			return result;
		}

		public static T[] Merge<T>(this T[][] arrays)
		{
			int length = 0;
			foreach (var a in arrays)
				length += a == null ? 0 : a.Length;
			var result = new T[length];
			int pos = 0;
			foreach (var a in arrays)
				if (a != null)
				{
					System.Array.Copy(a, 0, result, pos, a.Length);
					pos += a.Length;
				}
			return result;
		}

		/// <summary>Новый массив с добавленным элементом.</summary>
		public static T[] Add<T>(this T[] array, T item)
		{
			array = array ?? Array<T>.Empty;
			var result = new T[array.Length + 1];
			System.Array.Copy(array, result, array.Length);
			result[array.Length] = item;
			return result;
		}
	}
}
