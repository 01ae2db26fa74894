using System;
using System.Diagnostics;

namespace SoftTech.Diagnostics
{
	/// <summary>Секундомер на монотонных часах; прошедшее время не бывает отрицательным.</summary>
	public class SafeStopwatch
	{
		readonly Stopwatch watch = new Stopwatch();

		public void Start() { watch.Start(); }

		public void Stop() { watch.Stop(); }

		public void Reset() { watch.Reset(); }

		public TimeSpan Elapsed
		{
			get
			{
				TimeSpan elapsed = watch.Elapsed;
				// The result is clamped at zero, so callers never see a negative span.
				return elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
			}
		}
	}
}
