/*
 * Provides COM-style enumeration over an IEnumerable. Next and Skip advance one shared enumerator
 * under a lock and return HRESULT 0 when the whole requested count was served, or 1 when the
 * sequence ended first. EnumConnectionPoints applies this to connection points and adds Clone.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Collections;
using TorteBex.Library;

namespace Dormevan.Opc
{
	public class EnumConnectionPoints : EnumCollection<IConnectionPoint>, IEnumConnectionPoints
	{
		public EnumConnectionPoints(IEnumerable<IConnectionPoint> items)
			: base(items)
		{ }

		#region IEnumConnectionPoints Members

		void IEnumConnectionPoints.Clone(out IEnumConnectionPoints ppenum)
		{
			// The clone gets a fresh enumerator over the same sequence, so it starts from the
			// beginning and not from this enumerator's position.
			ppenum = new EnumConnectionPoints(enumerable);
		}

		#endregion
	}
	
	public class EnumCollection<T>
	{
		#region Fields
		
		protected IEnumerable<T> enumerable;
		private IEnumerator<T> enumerator;
		/// <summary>
		/// Latches to false once MoveNext reports the end, so later calls stop without touching the
		/// enumerator until Reset.
		/// </summary>
		private bool canMoveNext = true;
		private object synchro = new object();

		#endregion
		
		public EnumCollection(IEnumerable<T> enumerable)
		{
			this.enumerable = enumerable;
			this.enumerator = enumerable.GetEnumerator();
		}
		
		/// <summary>
		/// Example: with five items, Next(3) fills three slots and returns 0; the next Next(3)
		/// fills two, leaves celt at 1 and returns 1. Any exception is traced and turned into an
		/// HRESULT, with zero reported as fetched.
		/// </summary>
		public int Next(int celt, T[] rgelt, out int pceltFetched)
		{
			try
			{
				int count = 0;
				lock (synchro)
				{
					for (; celt > 0 && SafeMoveNext(); celt--)
						rgelt[count++] = enumerator.Current;
				}
				
				pceltFetched = count;
				return celt == 0 ? 0 : 1;
			}
			catch (Exception e)
			{
				TraceHlp2.WriteException(e);
				pceltFetched = 0;
				return Marshal.GetHRForException(e);
			}
		}
		
		public int Next(int celt, out T[] rgelt, out int pceltFetched)
		{
			rgelt = new T[celt];
			return Next(celt, rgelt, out pceltFetched);
		}
		
		public void Reset()
		{
			try
			{
				lock (synchro)
				{
					enumerator.Reset();
					canMoveNext = true;
				}
			}
			catch (Exception ex)
			{
				TraceHlp2.WriteException(ex);
				throw;
			}
		}
		
		public int Skip(int celt)
		{
			try
			{
				lock (synchro)
				{
					// Скипаем элементы
					for (; celt > 0 && SafeMoveNext(); celt--)
					{}
				}
				
				return celt == 0 ? 0 : 1;
			}
			catch (Exception e)
			{
				TraceHlp2.WriteException(e);
				return Marshal.GetHRForException(e);
			}
		}
		
		private bool SafeMoveNext()
		{
			if (!canMoveNext)
				return false;

			return canMoveNext = enumerator.MoveNext();
		}
	}
}
