using System.Collections.Generic;

namespace TorteBex.Library
{
    /// <summary>
    /// Методы расширения для работы с .Net-коллекциями.
    /// </summary>
	[ToLibrary("TorteBex.Library.3")]
	public static partial class CollectionHlp3
    {
        /// <summary>
        /// Преобразует null в Dictionary.Empty
        /// </summary>
        public static IDictionary<TKey, TValue> OrEmpty<TKey, TValue>(this IDictionary<TKey, TValue> dictionary)
        {
            // Returns a new empty dictionary each time; writes to it are not kept anywhere.
            return dictionary ?? new Dictionary<TKey, TValue>();
        }
        /// <summary>
        /// Преобразует null в Dictionary<TKey, TValue>.Empty
        /// </summary>
        public static Dictionary<TKey, TValue> OrEmpty<TKey, TValue>(this Dictionary<TKey, TValue> dictionary)
        {
            return dictionary ?? new Dictionary<TKey, TValue>();
        }
    }
}
