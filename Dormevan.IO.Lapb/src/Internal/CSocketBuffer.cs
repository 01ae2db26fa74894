/*
 * Byte buffer with movable offsets: the payload is head[data..tail), and space reserved in front
 * of data lets headers be prepended with push and stripped with pull. end holds the capacity, and
 * addr and addr_bits are carried along with the bytes.
 */
using System;
using System.Buffers;

namespace Dormevan.IO.Lapb.Internal
{
	class CSocketBuffer
	{
		public byte[] head;
		private int data;
		private int tail;
		private int end;
		public int addr_bits;

		public int addr;

		/// <summary>
		/// Example: with 4 bytes reserved, push(2) moves data from 4 to 2 and returns 2, the offset
		/// at which to write the prepended bytes.
		/// </summary>
		public int push(int len)
		{
			data -= len;
			return data;
		}

		public int pull(int len)
		{
			data += len;
			return data;
		}

		void reserve(int res)
		{
			data += res;
			tail += res;
		}

		public int put(int len)
		{
			int oldTail = tail;
			tail += len;
			return oldTail;
		}

		public int trim(int len)
		{
			return tail -= len;
		}

		/// <summary>
		/// Splits off the last len bytes: with data 2 and tail 10, cutOff(3) copies head[7..10)
		/// into a new buffer of capacity 3 and leaves tail at 7.
		/// </summary>
		public CSocketBuffer cutOff(int len)
		{
			CSocketBuffer tailPart = new CSocketBuffer(len, 0);
			Buffer.BlockCopy(head, trim(len), tailPart.head, tailPart.put(len), len);
			return tailPart;
		}

		public int getLen()
		{
			return tail - data;
		}

		public int getData()
		{
			return data;
		}

		int getRealLen()
		{
			return end;
		}

		void init(int l, int res)
		{
			head = new byte[l];
			data = 0;
			tail = 0;
			end = l;
			reserve(res);

			addr_bits = 0;
			addr = 0;
		}

		public CSocketBuffer(int capacity, int reserveFromHead)
		{
			init(capacity, reserveFromHead);
		}
		
		public CSocketBuffer(int capacity, int reserveFromHead, byte[] data, int offset, int count)
		{
			init(capacity, reserveFromHead);
			Buffer.BlockCopy(data, offset, head, put(count), count);
		}

		/// <summary>
		/// Allocates the full capacity but copies only head[data..tail), at the same offsets, so
		/// the reserved front stays zeroed.
		/// </summary>
		public CSocketBuffer(CSocketBuffer rhs)
		{
			head = new byte[rhs.getRealLen()];
			this.data = rhs.data;
			this.tail = rhs.tail;
			this.end = rhs.end;

			Buffer.BlockCopy(rhs.head, rhs.data, this.head, this.data, getLen());

			this.addr_bits = rhs.addr_bits;
			this.addr = rhs.addr;
		}
	}
}
