using System;

namespace TorteBex.Library.Calculations
{
	/// <summary>Не методы расширения: расширения выравнивания - в TorteBex.Library.TimeHlp.</summary>
	public static partial class TimeSpanHlp
	{
		public static TimeSpan AlignLow(TimeSpan value, TimeSpan step)
		{
			return TimeHlp.AlignLow(value, step);
		}

		public static DateTime AlignLow(DateTime value, TimeSpan step)
		{
			return TimeHlp.AlignLow(value, step);
		}

		public static TimeSpan Min(TimeSpan a, TimeSpan b)
		{
			return a <= b ? a : b;
		}
	}

	public static partial class DateTimeHlp
	{
		public static DateTime Min(DateTime a, DateTime b)
		{
			return a <= b ? a : b;
		}

		public static DateTime Max(DateTime a, DateTime b)
		{
			return a >= b ? a : b;
		}
	}
}
