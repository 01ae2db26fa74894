/*
 * Exposes a LAPB link as a Stream. The nested Lapb object takes the byte stream and bit-stuffing
 * codec from the manager and drives a FakeLapbWrapper. It gets the wrapper's events through
 * ILapbCallbacksWrapper methods, which set the connection flags and queue received data under one
 * lock. Reads pull frames from the stream on the calling thread until the callbacks have produced
 * data or a disconnect, then hand bytes out through a second buffer. Async reads and writes each
 * wrap the blocking call in a new thread, and disposing the stream disconnects and releases the
 * wrapper.
 */
using TorteBex.Library;
using System;
using System.IO;
using System.Threading;

namespace Dormevan.IO.Lapb
{
	/// <summary>
	/// Stream over a LAPB link; not seekable, and Flush does nothing because writes are passed on
	/// immediately.
	/// </summary>
	public class LapbConnectionStream2 : Stream
	{
		/// <summary>
		/// Adds the byte count that the worker thread stores before calling Complete, so EndRead
		/// finds it set once the wait handle fires.
		/// </summary>
		private class ReadAsyncResult : AsyncResult
		{
			public volatile int BytesRead;
			public ReadAsyncResult(AsyncCallback callback, object state) : base(callback, state) { }
		}

		/// <summary>
		/// One-shot async result: Complete sets the wait handle before invoking the callback.
		/// </summary>
		private class AsyncResult : IAsyncResult, IDisposable
		{
			private readonly AsyncCallback callback;
			private readonly object state;
			private readonly ManualResetEvent completedEvent = new ManualResetEvent(false);
			private volatile bool isCompleted = false;

			public volatile Exception Error;

			public AsyncResult(AsyncCallback callback, object state)
			{
				this.callback = callback;
				this.state = state;
			}

			/// <summary>
			/// Error and the completed flag are written before the event is set, so a thread woken
			/// by the handle already sees them; the callback runs on the completing worker thread.
			/// </summary>
			public void Complete(Exception error)
			{
				Error = error;
				isCompleted = true;
				completedEvent.Set();
				if (callback != null)
				{
					callback(this);
				}
			}

			#region IAsyncResult Members

			public object AsyncState { get { return state; } }

			public WaitHandle AsyncWaitHandle { get { return completedEvent; } }

			/// <summary>
			/// Always false, because completion only ever happens on a separate worker thread.
			/// </summary>
			public bool CompletedSynchronously { get { return false; } }

			public bool IsCompleted { get { return isCompleted; } }

			#endregion

			#region IDisposable Members

			/// <summary>
			/// The empty using block just disposes the wait handle; waiting on the handle after
			/// this throws ObjectDisposedException.
			/// </summary>
			public void Dispose()
			{
				using (completedEvent)
				{
				}
			}

			#endregion
		}

		private class Lapb : ILapbCallbacksWrapper, IDisposable
		{
			private Stream baseStream;
			private bool useBitStuffing;
			private BitStuffWriter bitStuffWriter;
			private BitStuffReader bitStuffReader;
			private FakeLapbWrapper lapbWrapper;
			private bool connected;
			private bool disconnected;
			private MemoryStream inputStream = new MemoryStream();
			private MemoryStream outputStream = new MemoryStream();
			private object locker = new object();

			/// <summary>
			/// The stream and codec are the manager's own objects, so every connection made through
			/// the same manager reads and writes through them. The settings times are converted to
			/// whole milliseconds, dropping any fraction.
			/// </summary>
			public Lapb(LapbConnectionManager lapbManager, int address, LapbSettings settings)
			{
				baseStream = lapbManager.baseStream;
				useBitStuffing = lapbManager.useBitStuffing;
				bitStuffWriter = lapbManager.bitStuffWriter;
				bitStuffReader = lapbManager.bitStuffReader;
				lapbWrapper = new FakeLapbWrapper(address, (int)settings.RetryTimeout.TotalMilliseconds, (int)settings.AckInterval.TotalMilliseconds, this);

				try
				{
					var lapbParams = lapbWrapper.GetParams();
					lapbParams.window = settings.WindowSize;
					lapbParams.n2 = settings.NumRetries;
					lapbWrapper.SetParams(lapbParams);
					// Connection state changes only through the callbacks, so Receive must keep
					// feeding frames to the wrapper until one of them sets connected or
					// disconnected.
					lapbWrapper.ConnectRequest();
					// Loops without a timeout, so an unresponsive peer blocks here.
					while (!connected && !disconnected)
					{
						Receive();
					}
					if (disconnected)
					{
						throw new Exception("Не удалось установить LAPB соединение");
					}
				}
				catch
				{
					// If connected was never set, Dispose skips the disconnect request but still
					// releases the wrapper before the exception is rethrown.
					Dispose();
					throw;
				}
			}

			public void Write(byte[] buffer, int offset, int count)
			{
				lapbWrapper.DataRequest(buffer, offset, count);
			}

			public int Read(byte[] buffer, int offset, int count)
			{
				lock (locker)
				{
					// Leftover bytes from the last batch are served before any new data. Once the
					// batch is fully read, the buffer is reset to empty so the next batch starts
					// at position 0.
					if (outputStream.Position < outputStream.Length)
					{
						return outputStream.Read(buffer, offset, count);
					}
					else
					{
						outputStream.SetLength(0);
					}
				}

				// Blocks until data arrives or the link drops.
				for (; ; )
				{
					lock (locker)
					{
						if (disconnected || inputStream.Length > 0)
						{
							break;
						}
					}
					Receive();
				}

				lock (locker)
				{
					// Data received before the disconnect is read first; then 0.
					if (disconnected && inputStream.Length == 0)
					{
						return 0;
					}

					// Moves all queued data into the output buffer and empties the input, so a
					// small count leaves the rest for later calls. For example, 10 queued bytes
					// read with count 4 return 4, then 4, then 2 on the next calls.
					inputStream.WriteTo(outputStream);
					inputStream.SetLength(0);
					outputStream.Position = 0;
					return outputStream.Read(buffer, offset, count);
				}
			}

			private void Receive()
			{
				byte[] buffer;
				int bytesReceived;

				if (useBitStuffing)
				{
					buffer = bitStuffReader.ReadPacket() ?? Array<byte>.Empty;
					bytesReceived = buffer.Length;
				}
				else
				{
					// Without bit stuffing, the bytes from one Read of up to 1024 bytes are taken
					// as one frame.
					buffer = new byte[1024];
					bytesReceived = baseStream.Read(buffer, 0, buffer.Length);
				}

				if (bytesReceived == 0)
				{
					throw new Exception("Неожиданный конец потока");
				}

				// Frames that are too short or fail the CRC are dropped without logging.
				if (bytesReceived >= 2 && CrcHlp.VerifyCRC(buffer, 0, bytesReceived))
				{
					// The trailing two CRC bytes are cut off; for example, a 12-byte frame passes
					// 10 bytes to the wrapper.
					lapbWrapper.DataReceived(buffer, 0, bytesReceived - 2);
				}
			}

			public void Dispose()
			{
				if (lapbWrapper != null)
				{
					// Disconnect is requested only on an established link. The wait has no timeout
					// and ends on disconnect or on any read error, which is ignored.
					if (connected && !disconnected)
					{
						lapbWrapper.DisconnectRequest();
						try
						{
							while (!disconnected)
							{
								Receive();
							}
						}
						catch (Exception)
						{
						}
					}
					lapbWrapper.Dispose();
					lapbWrapper = null;
				}
			}

			#region ILapbCallbacksWrapper Members

			public void connectConfirmation()
			{
				try
				{
					lock (locker)
					{
						connected = true;
					}
				}
				catch (Exception ex)
				{
					ex.WriteException();
				}
			}

			public void connectIndication()
			{
				try
				{
					lock (locker)
					{
						connected = true;
					}
				}
				catch (Exception ex)
				{
					ex.WriteException();
				}
			}

			public void dataIndication(byte[] buffer)
			{
				try
				{
					lock (locker)
					{
						inputStream.Write(buffer, 0, buffer.Length);
					}
				}
				catch (Exception ex)
				{
					ex.WriteException();
				}
			}

			/// <summary>
			/// A write failure marks the link disconnected, which ends the waiting loops in Read
			/// and Dispose; the error is logged, not thrown back to the wrapper.
			/// </summary>
			public void dataTransmit(byte[] buffer)
			{
				try
				{
					buffer = CrcHlp.AppendCRC(buffer);
					if (useBitStuffing)
					{
						bitStuffWriter.WritePacket(buffer);
					}
					else
					{
						baseStream.Write(buffer, 0, buffer.Length);
					}
				}
				catch (Exception ex)
				{
					lock (locker)
					{
						disconnected = true;
					}
					ex.WriteException();
				}
			}

			/// <summary>
			/// Both disconnect callbacks ignore the reason, so Read reports every disconnect as end
			/// of stream.
			/// </summary>
			public void disconnectConfirmation(int reason)
			{
				try
				{
					lock (locker)
					{
						disconnected = true;
					}
				}
				catch (Exception ex)
				{
					ex.WriteException();
				}
			}

			public void disconnectIndication(int reason)
			{
				try
				{

					lock (locker)
					{
						disconnected = true;
					}
				}
				catch (Exception ex)
				{
					ex.WriteException();
				}

			}
			#endregion
		}

		private Lapb lapb;

		/// <summary>
		/// Blocks in the Lapb constructor until the link connects; a failed connect throws from
		/// here.
		/// </summary>
		internal LapbConnectionStream2(LapbConnectionManager lapbManager, int address, LapbSettings settings)
		{
			lapb = new Lapb(lapbManager, address, settings);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			lapb.Write(buffer, offset, count);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return lapb.Read(buffer, offset, count);
		}

		public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			var result = new ReadAsyncResult(callback, state);

			// Each async read runs a blocking Read on a new background thread.
			new Thread(() =>
			{
				try
				{
					result.BytesRead = Read(buffer, offset, count);
					result.Complete(null);
				}
				catch (Exception ex)
				{
					result.Complete(ex);
				}
			})
			{
				IsBackground = true,
				Name = "LAPB AsyncRead"
			}.Start();

			return result;
		}

		public override int EndRead(IAsyncResult asyncResult)
		{
			// EndRead disposes the result, so it must be called exactly once per BeginRead.
			using (var result = (ReadAsyncResult)asyncResult)
			{
				result.AsyncWaitHandle.WaitOne();
				if (result.Error != null)
				{
					// Wraps the worker's error so it surfaces on the calling thread.
					throw new Exception(result.Error.Message, result.Error);
				}

				return result.BytesRead;
			}
		}

		public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			var result = new AsyncResult(callback, state);

			// Each write also gets its own thread; since thread scheduling is not ordered,
			// concurrent BeginWrite calls may reach the link in any order.
			new Thread(() =>
			{
				try
				{
					Write(buffer, offset, count);
					result.Complete(null);
				}
				catch (Exception ex)
				{
					result.Complete(ex);
				}
			})
			{
				IsBackground = true,
				Name = "LAPB AsyncWrite"
			}.Start();

			return result;
		}

		public override void EndWrite(IAsyncResult asyncResult)
		{
			using (var result = (AsyncResult)asyncResult)
			{
				result.AsyncWaitHandle.WaitOne();
				if (result.Error != null)
				{
					throw new Exception(result.Error.Message, result.Error);
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					// Disposing the Lapb sends a disconnect and waits for it to finish.
					using (lapb)
					{
						lapb = null;
					}
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

		public override bool CanRead { get { return true; } }

		public override bool CanSeek { get { return false; } }

		public override bool CanWrite { get { return true; } }

		public override void Flush()
		{
		}

		/// <summary>
		/// Length, Position, Seek and SetLength all throw NotSupportedException, matching CanSeek
		/// being false.
		/// </summary>
		public override long Length
		{
			get { throw new NotSupportedException(); }
		}

		public override long Position
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}
	}
}
