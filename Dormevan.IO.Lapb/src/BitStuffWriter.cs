/*
 * Frames a packet in the form BitStuffReader reads back: four 0x7E flag bytes, then the packet
 * bits least significant first with a zero inserted after every five ones, zero padding to a whole
 * byte, and two closing flags. The whole frame is built in memory and written to the output stream
 * in one call.
 */
using System.IO;

namespace Dormevan.IO.Lapb
{
	internal class BitStuffWriter
	{
		private Stream outStream;

		public BitStuffWriter(Stream outStream)
		{
			this.outStream = outStream;
		}

		public void WritePacket(byte[] packetData)
		{
			// unchecked lets destBit wrap from 0x80 to 0, which is how a full output byte is
			// detected.
			unchecked
			{
				int index = 0;
				int size = packetData.Length;
				using (MemoryStream stream = new MemoryStream())
				using (BinaryWriter writer = new BinaryWriter(stream))
				{
					writer.Write((uint)0x7e7e7e7e);
					ushort wordData;
					byte destByte = 0;
					int onesCount = 0;
					byte destBit = 0x01;
					if (size > 0)
					{
						wordData = packetData[index++];
						while (size-- > 0)
						{
							if (size > 0)
							{
								// The next byte is loaded into the high half ahead of time; after
								// eight right shifts it sits in the low half for the next pass.
								wordData |= (ushort)(packetData[index++] << 8);
							}
							for (int i = 0; i < 8; i++)
							{
								if ((wordData & 0x0001) != 0)
								{
									onesCount++;
									destByte |= destBit;
								}
								else
								{
									onesCount = 0;
								}

								if ((destBit <<= 1) == 0)
								{
									writer.Write(destByte);
									destByte = 0;
									destBit = 0x01;
								}

								// For example, 0xFF leaves as five ones, a stuffed zero, then
								// three ones, taking nine bits.
								if (onesCount == 5)
								{
									onesCount = 0;
									if ((destBit <<= 1) == 0)
									{
										writer.Write(destByte);
										destByte = 0;
										destBit = 0x01;
									}
								}
								wordData >>= 1;
							}
						}
						if (destBit != 0x01)
						{
							writer.Write(destByte);
						}
					}
					writer.Write((ushort)0x7e7e);
					writer.Flush();
					stream.WriteTo(outStream);
				}
			}
		}
	}
}
