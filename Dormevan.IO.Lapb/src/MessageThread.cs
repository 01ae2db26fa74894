/*
 * Runs delegates one at a time, in queue order, on a single background thread. Callers enqueue
 * under the monitor lock. They either block on the message's SimpleEvent until the worker has run
 * it, or, with PutMessage, return at once. The worker stores the return value or exception in the
 * message and sets its event. Dispose stops the worker and waits for it; messages still queued
 * fail with ThreadStoppedException, and later enqueues throw ObjectDisposedException.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using TorteBex.Library;

namespace Dormevan.IO.Lapb
{
	/// <summary>
	/// Поток обработки сообщений очередью
	/// </summary>
	internal class MessageThread : IDisposable
	{
		private readonly Thread thread;

		public MessageThread(string threadName)
		{
			thread = new Thread(OnThread) { Name = threadName, IsBackground = true };
			thread.Start();
		}

		class Message
		{
			public Delegate Invoker;
			public object Result;
			public Exception Exception;
			public SimpleEvent ExecutedEvent = new SimpleEvent();
		}

		private bool stopThread;

		private readonly Queue<Message> queue = new Queue<Message>();

		private readonly object monitor = new object();

		/// <summary>
		/// One shared instance is stored into every discarded message.
		/// </summary>
		private static readonly OperationCanceledException ThreadStoppedException = new OperationCanceledException("Поток обработки сообщений остановлен");

		/// <summary>
		/// Отправка сообщения с ожиданием выполнения и нотификацией об ошибке.
		/// </summary>
		public void SendMessage(Executter invoker)
		{
			var message = AddMessage(invoker);
			message.ExecutedEvent.Wait();
			// The worker's exception is wrapped, so callers see an Exception with the original as
			// InnerException.
			if (message.Exception != null)
				throw new Exception(message.Exception.Message, message.Exception);
		}
		
		public TResult SendMessage<TResult>(Getter<TResult> invoker)
		{
			var message = AddMessage(invoker);
			message.ExecutedEvent.Wait();
			if (message.Exception != null)
				throw new Exception(message.Exception.Message, message.Exception);
			return (TResult)message.Result;
		}

		/// <summary>
		/// Положить сообщение в очередь на выполнение без нотификации о выполнении и ошибках.
		/// </summary>
		public void PutMessage(Executter invoker)
		{
			// Errors from the delegate are recorded on the message and never reach the caller.
			AddMessage(invoker);
		}

		/// <summary>
		/// Отменяет все действия в очереди и гарантированно выполнит действие, переданное в этом методе, т.к. ждет его выполнения.
		/// </summary>
		public void CleanUpQueueAndSendMessage(Executter invoker)
		{
			var message = AddMessage(invoker, true);
			message.ExecutedEvent.Wait();
			if (message.Exception != null)
				throw new Exception(message.Exception.Message, message.Exception);
		}

		private Message AddMessage(Delegate invoker)
		{
			return AddMessage(invoker, false);
		}
		
		private Message AddMessage(Delegate invoker, bool cleanupQueue)
		{
			var message = new Message { Invoker = invoker };
			lock (monitor)
			{
				if (stopThread)
					throw new ObjectDisposedException("this");
				// Discarded messages fail with ThreadStoppedException before the new one is
				// queued, so the new one is first in line.
				if (cleanupQueue)
					CleanupQueue();
				queue.Enqueue(message);
				Monitor.Pulse(monitor);
			}
			return message;
		}

		private void CleanupQueue()
		{
			while (queue.Count > 0)
			{
				var _message = queue.Dequeue();
				_message.Exception = ThreadStoppedException;
				_message.ExecutedEvent.Set();
			}
		}

		private void OnThread()
		{
			try
			{
				while (true)
				{
					Message message;
					lock (monitor)
					{
						while (!stopThread && queue.Count == 0)
							Monitor.Wait(monitor);
						// Stopping takes priority: the loop exits even while messages are still
						// queued.
						if (stopThread)
							break;
						message = queue.Dequeue();
					}
					try
					{
						// DynamicInvoke wraps an exception thrown by the delegate in
						// TargetInvocationException, so that wrapper is what Exception holds.
						message.Result = message.Invoker.DynamicInvoke(Array<object>.Empty);
					}
					catch (Exception err)
					{
						message.Exception = err;
					}
					message.ExecutedEvent.Set();
				}
				CleanupQueue();
			}
			catch (Exception err)
			{
				TraceHlp2.WriteException(err);
			}
		}

		public void Dispose()
		{
			lock (monitor)
			{
				stopThread = true;
				Monitor.Pulse(monitor);
			}
			// Must not be called from a delegate running on this thread, since Join would then
			// wait for itself.
			thread.Join();
		}
	}
}
