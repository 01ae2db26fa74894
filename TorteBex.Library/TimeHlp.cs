using System;

namespace TorteBex.Library
{
	/// <summary>Выравнивание времени на кратное шагу (DateTime - от DateTime.MinValue).</summary>
	public static partial class TimeHlp
	{
		static long Floor(long value, long step)
		{
			if (step <= 0)
				return value;
			long r = value % step;
			return r < 0 ? value - r - step : value - r;
		}

		static long Ceiling(long value, long step)
		{
			long low = Floor(value, step);
			return low == value || step <= 0 ? low : low + step;
		}

		/// <summary>Вниз, к меньшей границе (-2.7 с при шаге 1 с дают -3 с).</summary>
		public static TimeSpan AlignLow(this TimeSpan value, TimeSpan step)
		{
			return new TimeSpan(Floor(value.Ticks, step.Ticks));
		}

		public static TimeSpan AlignUp(this TimeSpan value, TimeSpan step)
		{
			return new TimeSpan(Ceiling(value.Ticks, step.Ticks));
		}

		public static DateTime AlignLow(this DateTime value, TimeSpan step)
		{
			return new DateTime(Floor(value.Ticks, step.Ticks), value.Kind);
		}

		public static DateTime AlignUp(this DateTime value, TimeSpan step)
		{
			return new DateTime(Ceiling(value.Ticks, step.Ticks), value.Kind);
		}
	}
}
