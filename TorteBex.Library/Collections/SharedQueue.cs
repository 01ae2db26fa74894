using System;
using System.Collections.Generic;
using System.Threading;

namespace TorteBex.Library.Collections
{
	/// <summary>Потокобезопасная очередь FIFO с ожиданием элемента.</summary>
	public class SharedQueue<T>
	{
		readonly Queue<T> queue = new Queue<T>();

		public void Enqueue(T item)
		{
			lock (queue)
			{
				queue.Enqueue(item);
				Monitor.Pulse(queue);
			}
		}

		public T DequeueOrWait()
		{
			lock (queue)
			{
				while (queue.Count == 0)
					Monitor.Wait(queue);
				return queue.Dequeue();
			}
		}
	}
}
