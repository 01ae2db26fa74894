using System;

namespace TorteBex.Library
{
	/// <summary>Значение и счётчик его изменений.</summary>
	public interface ICache<T>
	{
		T Result { get; }
		long ChangeTick { get; }
	}

	/// <summary>Без кэширования: Result = calc(ChangeTick), счётчик не меняется.</summary>
	public class RawCache<T> : ICache<T>
	{
		readonly Func<long, T> calc;

		public RawCache(Func<long, T> calc)
		{
			this.calc = calc;
		}

		public T Result { get { return calc(ChangeTick); } }

		public long ChangeTick { get { return 0; } }
	}

	public static partial class Cache
	{
		/// <summary>Запоминает calc(tick) и пересчитывает, когда меняется счётчик источника.</summary>
		public static ICache<T> NewCache<T>(Func<long, T> calc, Func<long> sourceChangeTick)
		{
			return new TickCache<T>(calc, sourceChangeTick);
		}

		sealed class TickCache<T> : ICache<T>
		{
			readonly Func<long, T> calc;
			readonly Func<long> sourceChangeTick;
			readonly object locker = new object();
			bool computed;
			long tick;
			T value;

			public TickCache(Func<long, T> calc, Func<long> sourceChangeTick)
			{
				this.calc = calc;
				this.sourceChangeTick = sourceChangeTick;
			}

			public T Result
			{
				get
				{
					lock (locker)
					{
						long current = sourceChangeTick();
						if (!computed || current != tick)
						{
							value = calc(current);
							tick = current;
							computed = true;
						}
						return value;
					}
				}
			}

			public long ChangeTick { get { return sourceChangeTick(); } }
		}
	}
}
