/*
 * Collects socket buffers and joins their payloads into one array, in the order they were added.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Dormevan.IO.Lapb.Internal
{
	class CCompoundBuffer
	{
		List<CSocketBuffer> input = new List<CSocketBuffer>();

		public void add(CSocketBuffer buf)
		{
			input.Add(buf);
		}

		public int getLen()
		{
			return input.Sum(buf => buf.getLen());
		}

		/// <summary>
		/// Copies each part's head[data..tail) range; an empty list gives a zero-length array.
		/// </summary>
		public byte[] getContinuousBuffer()
		{
			byte[] result = new byte[getLen()];
			int offset = 0;
			foreach (var src in input)
			{
				Buffer.BlockCopy(src.head, src.getData(), result, offset, src.getLen());
				offset += src.getLen();
			}
			return result;
		}

		public void clear()
		{
			this.input.Clear();
		}
	}
}
