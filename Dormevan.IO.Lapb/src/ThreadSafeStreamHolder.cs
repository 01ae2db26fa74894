/*
 * Carries the base stream to LapbConnectionStream and LapbConnection; the virtual getter lets a
 * subclass supply a different stream.
 */
using System.IO;

namespace Dormevan.IO.Lapb
{
	public class ThreadSafeStreamHolder
	{
		public ThreadSafeStreamHolder(Stream threadSafeStream)
		{
			this.threadSafeStream = threadSafeStream;
		}

		public virtual Stream ThreadSafeStream
		{
			get { return threadSafeStream; }
		}

		private readonly Stream threadSafeStream;
	}
}
