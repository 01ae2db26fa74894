/*
 * Turns a byte stream of flag-delimited, bit-stuffed frames back into packets. Bits are taken
 * least significant first, and a zero that follows five ones is dropped. Only completed bytes are
 * kept, so padding bits left before a flag are discarded.
 */
using TorteBex.Library;
using System;
using System.IO;

namespace Dormevan.IO.Lapb
{
	internal class BitStuffReader
	{
		private Stream inStream;
		private byte[] incomingData = new byte[1500];
		private int incomingDataSize;
		private byte cDstBits;
		private byte d;
		private int cOnes;

		public BitStuffReader(Stream inStream)
		{
			this.inStream = new BufferedStream(inStream, 1024);
		}

		public byte[] ReadPacket()
		{
			InitBitStuffing();
			while (true)
			{
				int c = inStream.ReadByte();
				if (c == -1)
				{
					return null;
				}
				// 126 is 0x7E, the flag byte. A flag with nothing collected ends no packet, so
				// runs of flags between frames are skipped.
				if (c == (byte)sbyte.MaxValue - 1)
				{
					if (incomingDataSize > 0)
					{
						return incomingData.GetRange(0, incomingDataSize);
					}
					InitBitStuffing();
					continue;
				}
				// Eight input bits complete at most one output byte, so checking once per input
				// byte is enough.
				if (incomingDataSize >= incomingData.Length)
				{
					throw new Exception("Переполнен буфер битстаффинга");
				}
				for (int i = 0; i < 8; i++)
				{
					if ((c & 0x01) != 0)
					{
						cOnes++;
						d |= cDstBits;
						if ((cDstBits <<= 1) == 0)
						{
							incomingData[incomingDataSize++] = d;
							d = 0;
							cDstBits = 0x01;
						}
					}
					else
					{
						if (cOnes != 5)
						{
							if ((cDstBits <<= 1) == 0)
							{
								incomingData[incomingDataSize++] = d;
								d = 0;
								cDstBits = 0x01;
							}
						}
						cOnes = 0;
					}
					c >>= 1;
				}
			}
		}

		private void InitBitStuffing()
		{
			incomingDataSize = 0;
			cDstBits = 0x01;
			d = 0;
			cOnes = 0;
		}

	}
}
