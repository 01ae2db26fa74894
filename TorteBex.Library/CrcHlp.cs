using System;

namespace TorteBex.Library
{
	/// <summary>
	/// FCS-16 кадров HDLC/X.25 (LAPB): полином 0x1021 (отражённый 0x8408), начальное 0xFFFF, инверсия результата,
	/// младший байт передаётся первым.
	/// </summary>
	public static partial class CrcHlp
	{
		static readonly ushort[] table = MakeTable();

		static ushort[] MakeTable()
		{
			var t = new ushort[256];
			for (int i = 0; i < 256; i++)
			{
				int crc = i;
				for (int bit = 0; bit < 8; bit++)
					crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1;
				t[i] = (ushort)crc;
			}
			return t;
		}

		public static ushort ComputeCRC(byte[] data, int offset, int count)
		{
			int crc = 0xFFFF;
			for (int i = offset; i < offset + count; i++)
				crc = (crc >> 8) ^ table[(crc ^ data[i]) & 0xFF];
			return (ushort)(crc ^ 0xFFFF);
		}

		/// <summary>Последние 2 байта из count - FCS предыдущих.</summary>
		public static bool VerifyCRC(byte[] data, int offset, int count)
		{
			if (data == null || count < 2)
				return false;
			ushort fcs = ComputeCRC(data, offset, count - 2);
			return data[offset + count - 2] == (byte)fcs && data[offset + count - 1] == (byte)(fcs >> 8);
		}

		/// <summary>Новый массив: данные и 2 байта FCS.</summary>
		public static byte[] AppendCRC(byte[] data)
		{
			ushort fcs = ComputeCRC(data, 0, data.Length);
			var result = new byte[data.Length + 2];
			Buffer.BlockCopy(data, 0, result, 0, data.Length);
			result[data.Length] = (byte)fcs;
			result[data.Length + 1] = (byte)(fcs >> 8);
			return result;
		}
	}
}
