using System;
using System.IO;

namespace Dormevan.LPort.Channels
{
	/// <summary>
	/// Поток-обертка: все передает базовому потоку и сообщает о каждом чтении и записи (трассировка, счетчики трафика).
	/// </summary>
	public class StreamWrapper : Stream
	{
		/// <summary>
		/// The wrapper owns baseStream and disposes it along with itself.
		/// </summary>
		public StreamWrapper(Stream baseStream)
		{
			BaseStream = baseStream;
		}

		public Stream BaseStream { get; }

		/// <summary>buffer, offset, count</summary>
		public event Action<byte[], int, int> OnWrite;

		/// <summary>buffer, offset, count, bytesRead</summary>
		public event Action<byte[], int, int, int> OnRead;

		public override int Read(byte[] buffer, int offset, int count)
		{
			int bytesRead = BaseStream.Read(buffer, offset, count);
			// The event fires after the read with the actual byte count, which is 0 at end of
			// stream; handlers must use bytesRead, not count.
			OnRead?.Invoke(buffer, offset, count, bytesRead);
			return bytesRead;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			BaseStream.Write(buffer, offset, count);
			// The event fires only after the write returns, so a failed write raises no event. A
			// handler that throws does so after the data is written.
			OnWrite?.Invoke(buffer, offset, count);
		}

		public override bool CanRead => BaseStream.CanRead;
		public override bool CanSeek => BaseStream.CanSeek;
		public override bool CanWrite => BaseStream.CanWrite;
		public override bool CanTimeout => BaseStream.CanTimeout;
		public override int ReadTimeout { get => BaseStream.ReadTimeout; set => BaseStream.ReadTimeout = value; }
		public override int WriteTimeout { get => BaseStream.WriteTimeout; set => BaseStream.WriteTimeout = value; }
		public override long Length => BaseStream.Length;
		public override long Position { get => BaseStream.Position; set => BaseStream.Position = value; }
		public override void Flush() => BaseStream.Flush();
		public override long Seek(long offset, SeekOrigin origin) => BaseStream.Seek(offset, origin);
		public override void SetLength(long value) => BaseStream.SetLength(value);

		protected override void Dispose(bool disposing)
		{
			// Only an explicit Dispose closes the base stream; finalization leaves it alone.
			if (disposing)
				BaseStream.Dispose();
			base.Dispose(disposing);
		}
	}
}
