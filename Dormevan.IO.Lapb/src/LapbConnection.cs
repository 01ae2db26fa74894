/*
 * Runs one LAPB link over a stream, sending frames either raw or bit-stuffed, and exposes it as a
 * blocking reader and writer. Every call into the LAPB object goes through one message thread.
 * LAPB calls back through the ITransportLevel and ITimerControl members to send frames, deliver
 * data, report link state and run timers. Incoming frames are pulled from the stream only inside
 * Receive, which the constructor, Read and Dispose call in DoUntil loops. The callbacks set the
 * buffers and flags under locker.
 */
using System.Collections.Generic;
using System.Diagnostics;
using TorteBex.Library;
using TorteBex.Library.Calculations;
using System;
using System.IO;
using Dormevan.IO.Lapb.Internal;
using System.Threading;

namespace Dormevan.IO.Lapb
{
	internal class LapbConnection : ITransportLevel, ITimerControl, IDisposable
	{
		private readonly static TimeSpan safetyConnectTimeout = TimeSpan.FromSeconds(60);
		private readonly static TimeSpan safetyDisconnectTimeout = TimeSpan.FromSeconds(10);

		private readonly static TimeSpan receiveInterval = TimeSpan.FromSeconds(1);
		private Stream baseStream;
		private bool useBitStuffing;
		private BitStuffWriter bitStuffWriter;
		private BitStuffReader bitStuffReader;
		private TraceSource traceSource;
		private string traceToken;
		private volatile bool connected;
		private volatile bool disconnected;
		private volatile ResultCode disconnectReason;
		private object locker = new object();
		private MemoryStream inputStream = new MemoryStream();
		private MemoryStream outputStream = new MemoryStream();
		private volatile MessageThread messageThread = new MessageThread("LAPB");
		private Dictionary<int, SimpleTimer> timers = new Dictionary<int, SimpleTimer>();
		private volatile LAPB lapb;

		public LapbConnection(int address, ThreadSafeStreamHolder baseStreamHolder, bool useBitStuffing, LapbSettings settings,
			TraceSource traceSource, string traceToken)
		{
			this.traceSource = traceSource;
			this.traceToken = traceToken;

			baseStream = baseStreamHolder.ThreadSafeStream;
			this.useBitStuffing = useBitStuffing;
			if (useBitStuffing)
			{
				bitStuffWriter = new BitStuffWriter(baseStream);
				bitStuffReader = new BitStuffReader(baseStream);
			}

			// Makes the fields set above visible before the message thread starts using this
			// object through its callbacks.
			Thread.MemoryBarrier();
			try
			{
				Create(address, settings, traceSource, traceToken);
				ConnectRequest();

				// Keeps pulling frames for up to 60 seconds so the handshake can progress, until a
				// connect or disconnect callback sets a flag.
				if (!DoUntil(timeoutLeft =>
				{
					Receive(timeoutLeft);
					return connected || disconnected;
				}, safetyConnectTimeout))
				{
					throw new Exception("Превышено время ожидания установки LAPB соединения");
				}
				if (disconnected)
				{
					throw new Exception($"Не удалось установить LAPB соединение ({disconnectReason})");
				}
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		public void Write(byte[] buffer, int offset, int count)
		{
			messageThread.SendMessage(() => lapb.data_request(buffer, offset, count));
		}

		public int Read(byte[] buffer, int offset, int count, TimeSpan timeout)
		{
			lock (locker)
			{
				// Data already moved into outputStream is served first, without waiting. For
				// example, if 10 bytes arrive and Read asks for 4, the 10 bytes move here and 4
				// are returned. The next two calls return 4 and 2, and the fourth finds the buffer
				// drained, empties it and waits.
				if (outputStream.Position < outputStream.Length)
				{
					return outputStream.Read(buffer, offset, count);
				}
				else
				{
					outputStream.SetLength(0);
				}
			}

			// Checking both before and after Receive lets data delivered earlier be seen without
			// waiting out another read timeout.
			if (!DoUntil(timeoutLeft =>
			{
				lock (locker)
				{
					if (disconnected || inputStream.Length > 0)
					{
						return true;
					}
				}
				Receive(timeoutLeft);
				lock (locker)
				{
					if (disconnected || inputStream.Length > 0)
					{
						return true;
					}
				}
				return false;
			}, timeout))
			{
				throw new TimeoutException("Превышено время получения данных по LAPB соединению");
			}

			if (disconnected && inputStream.Length == 0)
			{
				// Data received before the disconnect is read first. Then a disconnect with an OK
				// reason reads as end of stream (0); any other reason throws.
				if (disconnectReason == ResultCode.LAPB_OK)
				{
					return 0;
				}
				else
				{
					throw new Exception($"LAPB соединение разорвано ({disconnectReason})");
				}
			}

			// Moves everything received so far into outputStream and rewinds it, so inputStream
			// can keep filling while this data is handed out.
			lock (locker)
			{
				inputStream.WriteTo(outputStream);
				inputStream.SetLength(0);
				outputStream.Position = 0;
				return outputStream.Read(buffer, offset, count);
			}
		}

		static bool DoUntil(Getter<bool, TimeSpan> actionWithTimeout, TimeSpan timeout)
		{
			var startTick = Environment.TickCount;
			TimeSpan timeoutLeft;
			for (; ; )
			{
				// The time left is recomputed before every attempt, so the action always gets a
				// positive timeout. The action must return for this check to run again.
				timeoutLeft = timeout - TimeSpan.FromMilliseconds(Environment.TickCount - startTick);
				if (timeoutLeft <= TimeSpan.Zero)
				{
					return false;
				}
				if (actionWithTimeout(timeoutLeft))
				{
					return true;
				}
			}
		}

		private void Receive(TimeSpan timeout)
		{
			byte[] data;
			int bytesReceived;

			// Capping the read timeout at one second bounds each Receive, so waiting loops recheck
			// their flags and deadline at least that often.
			baseStream.ReadTimeout = (int)TimeSpanHlp.Min(timeout, receiveInterval).TotalMilliseconds;
			try
			{
				if (useBitStuffing)
				{
					data = bitStuffReader.ReadPacket() ?? Array<byte>.Empty;
					bytesReceived = data.Length;
				}
				else
				{
					data = new byte[1024];
					bytesReceived = baseStream.Read(data, 0, data.Length);
				}
			}
			catch (TimeoutException)
			{
				return;
			}

			// With bit stuffing, end of stream from ReadPacket becomes an empty array, so both
			// paths reach this throw on end of stream.
			if (bytesReceived == 0)
			{
				throw new Exception("Неожиданный конец потока");
			}

			// Frames shorter than the 2-byte CRC, or failing the check, are traced and dropped.
			// LAPB gets valid frames with the CRC cut off.
			if (bytesReceived < 2 || !CrcHlp.VerifyCRC(data, 0, bytesReceived))
			{
				traceSource?.TraceInformation("LAPB({0}): Неправильная контрольная сумма у пакета: {1}", traceToken, BitConverter.ToString(data, 0, bytesReceived));
			}
			else
			{
				messageThread.SendMessage(() => lapb.data_received(data, 0, bytesReceived - 2));
			}
		}

		public void SendXidFrame(byte[] buffer, int offset, int count)
		{
			messageThread.SendMessage(() => lapb.send_xid(buffer, offset, count));
		}

		public void Dispose()
		{
			if (messageThread != null)
			{

				if (lapb != null)
				{
					// Only a live link gets a disconnect request. The wait of up to 10 seconds
					// keeps pulling frames so the reply can arrive, and failures are ignored so
					// that cleanup still runs.
					if (connected && !disconnected)
					{
						try
						{
							messageThread.SendMessage(() => lapb.disconnect_request());
							DoUntil(timeoutLeft =>
							{
								Receive(timeoutLeft);
								return disconnected;
							}, safetyDisconnectTimeout);
						}
						catch (Exception)
						{
						}
					}
					try
					{
						// Timers are disposed on the message thread so they cannot race with
						// LAPB timer handling; this runs also when the link is already down.
						messageThread.CleanUpQueueAndSendMessage(() =>
						{
							foreach (var timer in timers.Values)
							{
								timer.Dispose();
							}
							timers.Clear();
						});
					}
					catch (Exception ex)
					{
						ex.WriteException();
					}
					lapb = null;
				}
				messageThread.Dispose();
				messageThread = null;
			}
		}

		private void Create(int address, LapbSettings settings, TraceSource traceSource, string traceToken)
		{
			messageThread.SendMessage(() =>
			{
				// Built on the message thread with the retry timeout and ack interval in
				// milliseconds; window and n2 take WindowSize and NumRetries from settings. The
				// object is published to the volatile field only after its parameters are set.
				var lapb = new LAPB(address, (int)settings.RetryTimeout.TotalMilliseconds, (int)settings.AckInterval.TotalMilliseconds, this, this, null, traceSource, traceToken);
				lapb.getparms(out lapb_parms_struct parms);
				parms.window = settings.WindowSize;
				parms.n2 = settings.NumRetries;
				lapb.setparms(parms);
				this.lapb = lapb;
			});
		}

		private ResultCode ConnectRequest()
		{
			return messageThread.SendMessage(() => lapb.connect_request());
		}

		private void OnTimer(object state)
		{
			try
			{
				var timerNum = (int)state;

				// The fields are copied first because Dispose may set them to null on another
				// thread. The timer thread then only queues LAPB's handler on the message thread.
				var messageThread = this.messageThread;
				var lapb = this.lapb;
				if (messageThread != null && lapb != null)
				{
					messageThread.PutMessage(() => lapb.OnTimer(timerNum));
				}
			}
			catch (Exception ex)
			{
				ex.WriteException();
			}
		}

		#region ITransportLevel Members

		public void connectConfirmation(object handle)
		{
			try
			{
				lock (locker)
				{
					// Both a confirmed local connect and a peer-initiated one mark the link as up,
					// which ends the wait in the constructor.
					connected = true;
				}
			}
			catch (Exception ex)
			{
				ex.WriteException();
			}
		}

		public void connectIndication(object handle)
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

		public void dataIndication(object handle, byte[] buffer, int offset, int count)
		{
			try
			{
				lock (locker)
				{
					inputStream.Write(buffer, offset, count);
				}
			}
			catch (Exception ex)
			{
				ex.WriteException();
			}
		}

		public void dataTransmit(object handle, byte[] buffer, int offset, int count)
		{
			// Any failure to send is recorded as a disconnect with LAPB_TRANSMIT_FAILED, which
			// ends the waits in Read and the constructor.
			try
			{
				buffer = buffer.GetRange(offset, count);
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
			catch (Exception)
			{
				lock (locker)
				{
					disconnectReason = ResultCode.LAPB_TRANSMIT_FAILED;
					disconnected = true;
				}
			}
		}

		public void disconnectConfirmation(object handle, ResultCode reason)
		{
			try
			{
				lock (locker)
				{
					disconnectReason = reason;
					disconnected = true;
				}
			}
			catch (Exception ex)
			{
				ex.WriteException();
			}
		}

		public void disconnectIndication(object handle, ResultCode reason)
		{
			try
			{
				lock (locker)
				{
					disconnectReason = reason;
					disconnected = true;
				}
			}
			catch (Exception ex)
			{
				ex.WriteException();
			}
		}

		public void onXid(object handle, byte[] buffer, int offset, int count)
		{
		}

		#endregion

		#region ITimerControl Members

		public bool IsTimerRunning(int timerNum)
		{
			SimpleTimer timer = timers.ContainsKey(timerNum) ? timers[timerNum] : null;
			return timer != null && timer.IsRunning;
		}

		public void StartTimer(int timerNum, TimeSpan period)
		{
			// Each timer number gets its timer on first use, with the number as callback state, so
			// OnTimer can tell LAPB which one fired. Later starts reuse it.
			if (!timers.TryGetValue(timerNum, out SimpleTimer timer))
			{
				timer = new SimpleTimer(new TimerCallback(OnTimer), timerNum);
				timers.Add(timerNum, timer);
			}
			timer.Start(period);
		}

		public void StopTimer(int timerNum)
		{
			SimpleTimer timer = timers.ContainsKey(timerNum) ? timers[timerNum] : null;
			timer?.Stop();
		}

		#endregion
	}
}
