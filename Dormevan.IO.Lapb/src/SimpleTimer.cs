/*
 * Wraps System.Threading.Timer with Start, Stop and a running flag; the timer is created stopped.
 */
using System.Threading;

namespace Dormevan.IO.Lapb
{
	internal class SimpleTimer : System.IDisposable
	{
		private Timer timer;
		private bool isRunning;

		public SimpleTimer(TimerCallback callback, object state)
		{
			timer = new Timer(callback, state, Timeout.Infinite, Timeout.Infinite);
		}

		public bool IsRunning
		{
			get { return isRunning; }
		}

		/// <summary>
		/// The period serves as both due time and interval, so the first callback comes one period
		/// after Start.
		/// </summary>
		public void Start(System.TimeSpan period)
		{
			timer.Change(period, period);
			isRunning = true;
		}

		public void Stop()
		{
			timer.Change(Timeout.Infinite, Timeout.Infinite);
			isRunning = false;
		}

		/// <summary>
		/// Timer.Dispose(WaitHandle) signals once callbacks already running have finished, so after
		/// Dispose returns no callback is still running.
		/// </summary>
		public void Dispose()
		{
			if (timer != null)
			{
				var disposedEvent = new AutoResetEvent(false);
				timer.Dispose(disposedEvent);
				disposedEvent.WaitOne();
				timer = null;
			}
		}
	}
}
