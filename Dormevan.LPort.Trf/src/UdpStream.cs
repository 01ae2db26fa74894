/*
 * Adapts one remote UDP endpoint to the Stream API over a shared UdpChannelManager. Write passes
 * the given bytes unchanged to the manager. Read takes one whole packet for this endpoint from the
 * manager, waiting up to the read timeout, which is 10 seconds by default. Non-SOS instances
 * register the endpoint on construction, and every dispose unregisters it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace Dormevan.LPort.Trf
{
	public class UdpStream : Stream
	{
		private static readonly TimeSpan DefaultReadTimeout = TimeSpan.FromSeconds(10);

		// данные этого экземпляра
		private readonly IPEndPoint remoteEndPoint;
		private readonly UdpChannelManager manager;

		TimeSpan readTimeout = DefaultReadTimeout;

		private static IPEndPoint Resolve(string host, int port)
		{
			return new IPEndPoint(Dns.GetHostAddresses(host).First(), port);
		}

		internal UdpStream(IPEndPoint remoteEndPoint, UdpChannelManager manager, bool isSos)
		{
			if (!isSos)
				manager.Register(remoteEndPoint);

			this.remoteEndPoint = remoteEndPoint;
			this.manager = manager;
		}

		public IPEndPoint RemoteEndPoint => remoteEndPoint;

		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => true;

		public override void Flush()
		{
			// ничего делать не пытаемся
		}

		public override long Length => throw new NotSupportedException();
		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

		/// <summary>
		/// Each call either returns a whole received packet or throws. A null from the manager
		/// means the timeout passed. A packet longer than count is traced and then rejected rather
		/// than partly copied. For example, count 64 with a 100-byte packet throws, while count 100
		/// copies all 100 bytes starting at offset.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			var bytes = manager.Receive(remoteEndPoint, readTimeout);
			if (bytes == null)
				throw new TimeoutException("Превышен таймаут ожидания ответа по UDP");
			if (count < bytes.Length)
			{
				TorteBex.Library.TraceHlp2.WriteException(new NotSupportedException($"Не поддерживается частичное чтение UDP пакета (хотели {count}, а пришло {bytes.Length})"));
				throw new NotSupportedException("Не поддерживается частичное чтение UDP пакета");
			}

			Buffer.BlockCopy(bytes, 0, buffer, offset, bytes.Length);
			return bytes.Length;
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
			manager.Send(remoteEndPoint, buffer, offset, count);
		}

		protected override void Dispose(bool disposing)
		{
			// Unregister runs after base disposal, so the endpoint stays registered until the
			// stream itself is released.
			base.Dispose(disposing);
			manager.Unregister(remoteEndPoint);
		}

		public override bool CanTimeout => true;
		/// <summary>
		/// The timeout is stored as a TimeSpan and reported in whole milliseconds through an int
		/// cast, so the default reads back as 10000.
		/// </summary>
		public override int ReadTimeout { get => (int)readTimeout.TotalMilliseconds; set => readTimeout = TimeSpan.FromMilliseconds(value); }

	}
}
