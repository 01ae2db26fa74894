/*
 * Holds a shared base stream and, when bit stuffing is on, a reader and writer built over it, for
 * the connection streams it creates through EstablishConnection. ReadingThread reads one packet
 * and treats a zero-length result as an unexpected end of stream. It reports any exception through
 * WriteException instead of rethrowing.
 */
using TorteBex.Library;
using System;
using System.IO;

namespace Dormevan.IO.Lapb
{
	public class LapbConnectionManager : IDisposable
	{
		internal Stream baseStream;
		internal bool useBitStuffing;
		internal BitStuffWriter bitStuffWriter;
		internal BitStuffReader bitStuffReader;

		public LapbConnectionManager(ThreadSafeStreamHolder baseStreamHolder, bool useBitStuffing, int maxPacketSize)
		{
			baseStream = baseStreamHolder.ThreadSafeStream;
			this.useBitStuffing = useBitStuffing;
			if (useBitStuffing)
			{
				bitStuffWriter = new BitStuffWriter(baseStream);
				bitStuffReader = new BitStuffReader(baseStream);
			}
		}


		private void ReadingThread()
		{
			try
			{
				byte[] buffer = ReadPacket(out int bytesReceived);

				if (bytesReceived == 0)
				{
					throw new Exception("Неожиданный конец потока");
				}

				if (bytesReceived >= 2)
				{
					CrcHlp.VerifyCRC(buffer, 0, bytesReceived);
				}
			}
			catch (Exception ex)
			{
				ex.WriteException();
			}
		}


		private byte[] ReadPacket(out int bytesReceived)
		{
			byte[] buffer;
			// With bit stuffing, end of stream yields an empty array. Otherwise one Read call
			// returns up to 2048 bytes, possibly fewer.
			if (useBitStuffing)
			{
				buffer = bitStuffReader.ReadPacket() ?? Array<byte>.Empty;
				bytesReceived = buffer.Length;
			}
			else
			{
				buffer = new byte[2048];
				bytesReceived = baseStream.Read(buffer, 0, buffer.Length);
			}

			return buffer;
		}

		public LapbConnectionStream2 EstablishConnection(int address, LapbSettings settings)
		{
			return new LapbConnectionStream2(this, address, settings);
		}

		internal void AsyncReadPacket(int address, Executter<byte[]> callback)
		{

		}

		public void Dispose()
		{

		}
	}
}
