/*
 * Wraps a stream so that a pending asynchronous read can be given up without stopping the
 * underlying read. Each BeginRead places one outer request in a slot, first waiting while another
 * request is pending, and starts at most one base read into a private buffer. TryComplete runs
 * after the request is placed and again from the base-read callback. It pairs a finished base read
 * with the current request, copies the data or error, clears both slots and pulses waiters. Cancel
 * clears the request slot and completes the request with OperationCanceledException, so a base
 * read still running feeds the next request. Writes and most properties go straight to the base
 * stream.
 */
using System;
using System.IO;
using System.Threading;

namespace Dormevan.IO.Lapb
{
	public class CancellableStream : Stream, ICancellableStream
	{
		/// <summary>
		/// Target of every write and of the real reads; CanRead, CanSeek, CanWrite, Length and the
		/// timeout members delegate to it.
		/// </summary>
		private readonly Stream baseStream;

		public CancellableStream(Stream baseStream)
		{
			this.baseStream = baseStream;
		}

		/// <summary>
		/// The single pending caller request, or null when there is none; set in BeginRead and
		/// cleared under locker by TryComplete or CancelRead.
		/// </summary>
		private OuterReadRequest outerReadRequest;
		/// <summary>
		/// The base read that is running, or that has finished but has not been handed over yet; it
		/// can outlive a cancelled request and then goes to the next one.
		/// </summary>
		private InnerReadResult innerReadResult;
		/// <summary>
		/// Guards both slots; Monitor.Wait/Pulse on it lets a new BeginRead wait until the previous
		/// request is finished or cancelled.
		/// </summary>
		private readonly object locker = new object();

		public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			OuterReadRequest result;
			lock (locker)
			{
				// Ждем, когда предыдущий запрос чтения будет выполнен (обработан и удален)
				while (outerReadRequest != null)
					Monitor.Wait(locker);
				outerReadRequest = new OuterReadRequest(this, callback, state) { Buffer = buffer, Offset = offset, Count = count };
			}
			// A base read left over from a cancelled request may already be done; if so its data
			// is delivered here at once and no new base read starts.
			result = TryComplete();
			if (result.IsCompleted) return result;
			// Sized to this request's count; the bytes reach the caller's buffer only when
			// TryComplete pairs this result with a request.
			var innerResult = new InnerReadResult { Buffer = new byte[count] };
			lock (locker)
			{
				// A base read is still running for a cancelled request; its data goes to this one.
				if (innerReadResult != null) return result;
				innerReadResult = innerResult;
			}
			try
			{
				baseStream.BeginRead(innerResult.Buffer, 0, count, asyncResult =>
				{
					try
					{
						innerResult.BytesRead = baseStream.EndRead(asyncResult);
					}
					catch (Exception err)
					{
						innerResult.Error = err;
					}
					// Done is written after BytesRead or Error, so TryComplete, which tests Done,
					// sees the final values.
					innerResult.Done = true;
					TryComplete();
				}, state);
			}
			catch (Exception err)
			{
				// A synchronous failure of the base BeginRead is handled like a finished read, so
				// the request completes with the error instead of throwing from here.
				innerResult.Error = err;
				innerResult.Done = true;
				TryComplete();
			}
			return result;
		}

		/// <summary>
		/// Called both on the caller's thread and on the base-read callback; the call that sees a
		/// request, a result and Done under the lock does the hand-off. It returns the request seen
		/// under the lock, completed or not.
		/// </summary>
		private OuterReadRequest TryComplete()
		{
			OuterReadRequest request = null;
			var completed = false;
			lock (locker)
			{
				request = outerReadRequest;
				if (outerReadRequest != null && innerReadResult != null && innerReadResult.Done)
				{
					Copy(innerReadResult, outerReadRequest);
					completed = true;
					innerReadResult = null;
					outerReadRequest = null;
					Monitor.Pulse(locker);
				}
			}
			// Complete runs outside the lock, so a user callback that starts the next BeginRead
			// does not block on locker.
			if (request != null && completed)
				request.Complete();
			return request;
		}

		private static void Copy(InnerReadResult innerReadResult, OuterReadRequest readRequest)
		{
			if (innerReadResult.Error == null)
			{
				// Example: a base read of 5 bytes into a request with Offset 10 fills caller
				// buffer[10..15) and sets BytesRead to 5.
				Buffer.BlockCopy(innerReadResult.Buffer, 0, readRequest.Buffer, readRequest.Offset, innerReadResult.BytesRead);
				readRequest.BytesRead = innerReadResult.BytesRead;
			}
			else
				readRequest.Error = innerReadResult.Error;
		}

		/// <summary>
		/// Only the request still in the slot is cancelled; if TryComplete already took it, the
		/// reference no longer matches and nothing happens.
		/// </summary>
		private void CancelRead(OuterReadRequest requestToCancel)
		{
			var cancelled = false;
			lock (locker)
			{
				if (ReferenceEquals(outerReadRequest, requestToCancel))
				{
					outerReadRequest = null;
					cancelled = true;
					Monitor.Pulse(locker);
				}
			}
			if (!cancelled) return;
			requestToCancel.Error = new OperationCanceledException();
			requestToCancel.Complete();
		}

		public override int EndRead(IAsyncResult asyncResult)
		{
			using (var cancellable = (OuterReadRequest)asyncResult)
			{
				// Blocks until TryComplete or CancelRead completes the request, then disposes its
				// wait handle; a cancelled read surfaces as an Exception wrapping
				// OperationCanceledException.
				cancellable.AsyncWaitHandle.WaitOne();
				if (cancellable.Error != null)
					throw new Exception(cancellable.Error.Message, cancellable.Error);
				return cancellable.BytesRead;
			}
		}

		public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			return baseStream.BeginWrite(buffer, offset, count, callback, state);
		}

		public override void EndWrite(IAsyncResult asyncResult)
		{
			baseStream.EndWrite(asyncResult);
		}

		public override void Close()
		{
			baseStream.Close();
		}

		public override bool CanRead { get { return baseStream.CanRead; } }
		public override bool CanSeek { get { return baseStream.CanSeek; } }
		public override bool CanWrite { get { return baseStream.CanWrite; } }

		public override void Flush()
		{
			baseStream.Flush();
		}

		public override long Length
		{
			get { return baseStream.Length; }
		}

		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		/// <summary>
		/// Goes through the same request slot, so a synchronous read waits behind any pending
		/// asynchronous read.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			return EndRead(BeginRead(buffer, offset, count, null, null));
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			baseStream.Write(buffer, offset, count);
		}

		public override void WriteByte(byte value)
		{
			baseStream.WriteByte(value);
		}

		public override bool CanTimeout
		{
			get { return baseStream.CanTimeout; }
		}

		public override int ReadTimeout
		{
			get { return baseStream.ReadTimeout; }
			set { baseStream.ReadTimeout = value; }
		}

		public override int WriteTimeout
		{
			get { return baseStream.WriteTimeout; }
			set { baseStream.WriteTimeout = value; }
		}

		/// <summary>
		/// The IAsyncResult handed to callers; calling Cancel on it routes back to the owning
		/// stream's CancelRead.
		/// </summary>
		private class OuterReadRequest : AsyncResult, ICancellableAsyncResult
		{
			public readonly CancellableStream Stream;
			public byte[] Buffer;
			public int Offset;
			public int Count;
			public volatile int BytesRead;

			public OuterReadRequest(CancellableStream stream, AsyncCallback callback, object state)
				: base(callback, state)
			{
				this.Stream = stream;
			}

			public void Cancel()
			{
				Stream.CancelRead(this);
			}
		}

		/// <summary>
		/// Written on the base-read callback thread and read by whichever thread runs TryComplete,
		/// hence the volatile fields.
		/// </summary>
		private class InnerReadResult
		{
			public byte[] Buffer;
			public volatile int BytesRead;
			public volatile Exception Error;
			public volatile bool Done;
		}

		private class AsyncResult : IAsyncResult, IDisposable
		{
			private readonly AsyncCallback callback;
			private readonly object state;
			private readonly ManualResetEvent completedEvent = new ManualResetEvent(false);
			private readonly object locker = new object();
			private bool isCompleted;
			private bool isDisposed;
			public volatile Exception Error;

			public AsyncResult(AsyncCallback callback, object state)
			{
				this.callback = callback;
				this.state = state;
			}

			/// <summary>
			/// The event is set only on the first call, under the lock; the callback runs after the
			/// lock is released.
			/// </summary>
			public void Complete()
			{
				bool callbackComplete;
				lock (locker)
				{
					if (!isCompleted)
					{
						isCompleted = true;
						completedEvent.Set();
					}
					callbackComplete = isCompleted;
				}
				if (callbackComplete && callback != null)
					callback(this);
			}

			public object AsyncState
			{
				get { return state; }
			}

			public WaitHandle AsyncWaitHandle
			{
				get { return completedEvent; }
			}

			/// <summary>
			/// Reports false even when TryComplete finishes the request inside BeginRead.
			/// </summary>
			public bool CompletedSynchronously
			{
				get { return false; }
			}

			public bool IsCompleted
			{
				get
				{
					lock (locker)
					{
						return isCompleted;
					}
				}
			}

			/// <summary>
			/// isDisposed turns repeated disposal into a no-op.
			/// </summary>
			public void Dispose()
			{
				lock (locker)
				{
					if (!isDisposed)
					{
						completedEvent.Dispose();
						isDisposed = true;
					}
				}
			}
		}
	}
}
