/*
 * Manual-reset flag built on a monitor: Wait blocks until Set has been called and then returns at
 * once until Reset clears the flag.
 */
namespace Dormevan.IO.Lapb
{
	internal class SimpleEvent
	{
		private readonly object monitor = new object();
		private bool isSet;
		
		public void Set()
		{
			lock (monitor)
			{
				isSet = true;
				System.Threading.Monitor.Pulse(monitor);
			}
		}
		
		public void Wait()
		{
			lock (monitor)
				while (!isSet)
					System.Threading.Monitor.Wait(monitor);
		}

		public void Reset()
		{
			lock (monitor)
			{
				isSet = false;
			}
		}
	}
}
