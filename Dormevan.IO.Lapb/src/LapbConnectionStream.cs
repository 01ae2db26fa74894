/*
 * Exposes a LAPB connection as a Stream: Write and Read go to a LapbConnection built from the
 * holder, the bit-stuffing flag and the settings. Begin/End calls are emulated by running the
 * synchronous call on a new background thread and signalling a private IAsyncResult when it
 * returns. Reads use this class's own timeout, while CanTimeout and WriteTimeout come from the
 * holder's stream. Seeking, Length and Position are unsupported, and disposing releases the
 * connection.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using Dormevan.IO.Lapb.Internal;

namespace Dormevan.IO.Lapb
{
	public class LapbConnectionStream : Stream
	{
		private LapbConnection lapb;
		/// <summary>
		/// Used only for CanTimeout and WriteTimeout; all data passes through lapb.
		/// </summary>
		private readonly Stream baseStream;

		public LapbConnectionStream(int address, ThreadSafeStreamHolder baseStreamHolder, bool useBitStuffing, LapbSettings settings)
			: this(address, baseStreamHolder, useBitStuffing, settings, null, null)
		{
		}

		/// <summary>
		/// Reads give up after 60 seconds unless ReadTimeout is changed.
		/// </summary>
		private static readonly TimeSpan defaultReadTimeout = TimeSpan.FromSeconds(60);
		private TimeSpan readTimeout = defaultReadTimeout;

		public LapbConnectionStream(int address, ThreadSafeStreamHolder baseStreamHolder, bool useBitStuffing, LapbSettings settings, TraceSource traceSource, string traceToken)
		{
			lapb = new LapbConnection(address, baseStreamHolder, useBitStuffing, settings, traceSource, traceToken);
			baseStream = baseStreamHolder.ThreadSafeStream;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			lapb.Write(buffer, offset, count);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// ReadTimeout = Timeout.Infinite (-1) waits without a limit.
			return lapb.Read(buffer, offset, count, readTimeout == Timeout.InfiniteTimeSpan ? TimeSpan.MaxValue : readTimeout);
		}

		/// <summary>
		/// Имитация асинхронного чтения.
		/// Создаем поток, в котором запускаем синхронное чтение.
		/// </summary>
		public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			// Each call starts its own thread; nothing here serialises overlapping calls.
			var asyncResult = new ReadAsyncResult(callback, state);
			var thread = new Thread(delegate()
			{
				try
				{
					// BytesRead is stored before Complete, so EndRead, released by the event,
					// reads the final count.
					asyncResult.BytesRead = Read(buffer, offset, count);
					asyncResult.Complete(null);
				}
				catch (Exception err)
				{
					asyncResult.Complete(err);
				}
			})
			{ IsBackground = true, Name = "LAPB AsyncRead" };
			thread.Start();
			return asyncResult;
		}

		public override int EndRead(IAsyncResult asyncResult)
		{
			// Blocks on the event, then disposes it; a failure from Read is rethrown as an
			// Exception with the original as InnerException.
			using (var result = (ReadAsyncResult)asyncResult)
			{
				result.AsyncWaitHandle.WaitOne();
				if (result.Error != null)
					throw new Exception(result.Error.Message, result.Error);
				return result.BytesRead;
			}
		}

		/// <summary>
		/// Имитация асинхронной записи.
		/// Создаем поток, в котором запускаем синхронную запись.
		/// </summary>
		public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			// Same pattern as BeginRead, without a byte count.
			var asyncResult = new AsyncResult(callback, state);
			var thread = new Thread(delegate()
			{
				try
				{
					Write(buffer, offset, count);
					asyncResult.Complete(null);
				}
				catch (Exception err)
				{
					asyncResult.Complete(err);
				}
			})
			{ IsBackground = true, Name = "LAPB AsyncWrite" };
			thread.Start();
			return asyncResult;
		}

		public override void EndWrite(IAsyncResult asyncResult)
		{
			using (var result = (AsyncResult)asyncResult)
			{
				result.AsyncWaitHandle.WaitOne();
				if (result.Error != null)
					throw new Exception(result.Error.Message, result.Error);
			}
		}

		private class ReadAsyncResult : AsyncResult
		{
			public volatile int BytesRead;

			public ReadAsyncResult(AsyncCallback callback, object state)
				: base(callback, state)
			{
			}
		}

		private class AsyncResult : IAsyncResult, IDisposable
		{
			private readonly AsyncCallback callback;
			private readonly object state;
			private volatile bool isCompleted;
			private readonly ManualResetEvent completedEvent = new ManualResetEvent(false);
			public volatile Exception Error;

			public AsyncResult(AsyncCallback callback, object state)
			{
				this.callback = callback;
				this.state = state;
			}

			/// <summary>
			/// Error and isCompleted are stored before the event is set, so a woken waiter sees
			/// them; the callback runs on the worker thread.
			/// </summary>
			public void Complete(Exception error)
			{
				Error = error;
				isCompleted = true;
				completedEvent.Set();
				if (callback != null)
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

			public bool CompletedSynchronously
			{
				get { return false; }
			}

			public bool IsCompleted
			{
				get { return isCompleted; }
			}

			public void Dispose()
			{
				completedEvent.Dispose();
			}
		}

		public void SendXidFrame(byte[] buffer, int offset, int count)
		{
			lapb.SendXidFrame(buffer, offset, count);
		}

		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					// The field is cleared before the connection is disposed, so a second Dispose
					// finds null and skips it.
					var connection = lapb;
					lapb = null;
					if (connection != null)
						connection.Dispose();
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

		#region Свойства

		public override bool CanTimeout
		{
			get { return baseStream.CanTimeout; }
		}

		/// <summary>
		/// Example: setting -1 stores TimeSpan.FromMilliseconds(-1), which equals
		/// Timeout.InfiniteTimeSpan, so Read passes TimeSpan.MaxValue; the default reads back as
		/// 60000.
		/// </summary>
		public override int ReadTimeout
		{
			get { return (int)readTimeout.TotalMilliseconds; }
			set { readTimeout = TimeSpan.FromMilliseconds(value); }
		}

		/// <summary>
		/// Write timeouts stay with the base stream, unlike reads.
		/// </summary>
		public override int WriteTimeout
		{
			get { return baseStream.WriteTimeout; }
			set { baseStream.WriteTimeout = value; }
		}

		public override bool CanRead
		{
			get { return true; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override bool CanWrite
		{
			get { return true; }
		}

		/// <summary>
		/// Writes go straight to lapb and nothing is buffered in this class, so there is nothing to
		/// flush.
		/// </summary>
		public override void Flush()
		{
		}

		public override long Length
		{
			get { throw new NotSupportedException(); }
		}

		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		#endregion

		public static bool IsSabm(byte[] buffer, int offset, int count)
		{
			var skb = LAPB.GetSkb(buffer, offset, count);
			lapb_frame frame;
			// Decodes in DCE mode (LapbCodes.LAPB_DCE) and reports true only for a well-formed
			// SABM frame; a decode error gives false.
			return LAPB.decode(LapbCodes.LAPB_DCE, skb, out frame) >= 0 && frame.type == FrameType.LAPB_SABM;
		}
	}
}
