// Stand-in for the C5 collections library (not served): IntervalHeap<T> with IPriorityQueueHandle<T>,
// only the members the project calls (min side). A binary min-heap whose handles follow their items.
using System;
using System.Collections.Generic;

namespace C5
{
	/// <summary>Opaque handle of an item in a priority queue.</summary>
	public interface IPriorityQueueHandle<T>
	{
	}

	public class IntervalHeap<T>
	{
		sealed class Handle : IPriorityQueueHandle<T>
		{
			internal IntervalHeap<T> Owner;
			internal int Index = -1;
		}

		readonly IComparer<T> comparer;
		readonly List<KeyValuePair<T, Handle>> heap = new List<KeyValuePair<T, Handle>>();

		public IntervalHeap(IComparer<T> comparer)
		{
			this.comparer = comparer ?? Comparer<T>.Default;
		}

		public int Count { get { return heap.Count; } }

		/// <summary>Adds the item; a null handle is created, a handle already in the queue throws.</summary>
		public bool Add(ref IPriorityQueueHandle<T> handle, T item)
		{
			var h = handle as Handle;
			if (handle != null && (h == null || h.Index >= 0))
				throw new InvalidOperationException("The handle is already in use.");
			if (h == null)
				handle = h = new Handle();
			h.Owner = this;
			heap.Add(new KeyValuePair<T, Handle>(item, h));
			h.Index = heap.Count - 1;
			SiftUp(h.Index);
			return true;
		}

		/// <summary>Replaces the item at the handle and returns the old one.</summary>
		public T Replace(IPriorityQueueHandle<T> handle, T item)
		{
			Handle h = Check(handle);
			T old = heap[h.Index].Key;
			heap[h.Index] = new KeyValuePair<T, Handle>(item, h);
			SiftDown(SiftUp(h.Index));
			return old;
		}

		public T Delete(IPriorityQueueHandle<T> handle)
		{
			return RemoveAt(Check(handle).Index);
		}

		public T FindMin()
		{
			// An empty heap throws InvalidOperationException in this stub, unlike C5, which throws
			// its NoSuchItemException.
			if (heap.Count == 0)
				throw new InvalidOperationException("The heap is empty.");
			return heap[0].Key;
		}

		public T DeleteMin()
		{
			if (heap.Count == 0)
				throw new InvalidOperationException("The heap is empty.");
			return RemoveAt(0);
		}

		Handle Check(IPriorityQueueHandle<T> handle)
		{
			var h = handle as Handle;
			if (h == null || h.Owner != this || h.Index < 0)
				throw new InvalidOperationException("The handle is not in this heap.");
			return h;
		}

		T RemoveAt(int index)
		{
			var removed = heap[index];
			int last = heap.Count - 1;
			if (index != last)
				Set(index, heap[last]);
			heap.RemoveAt(last);
			removed.Value.Index = -1;
			if (index < heap.Count)
				SiftDown(SiftUp(index));
			return removed.Key;
		}

		void Set(int index, KeyValuePair<T, Handle> entry)
		{
			heap[index] = entry;
			entry.Value.Index = index;
		}

		bool Less(int a, int b)
		{
			return comparer.Compare(heap[a].Key, heap[b].Key) < 0;
		}

		void Swap(int a, int b)
		{
			var t = heap[a];
			Set(a, heap[b]);
			Set(b, t);
		}

		int SiftUp(int index)
		{
			while (index > 0)
			{
				int parent = (index - 1) / 2;
				if (!Less(index, parent))
					break;
				Swap(index, parent);
				index = parent;
			}
			return index;
		}

		void SiftDown(int index)
		{
			while (true)
			{
				int smallest = index, left = 2 * index + 1, right = left + 1;
				if (left < heap.Count && Less(left, smallest))
					smallest = left;
				if (right < heap.Count && Less(right, smallest))
					smallest = right;
				if (smallest == index)
					return;
				Swap(index, smallest);
				index = smallest;
			}
		}
	}
}
