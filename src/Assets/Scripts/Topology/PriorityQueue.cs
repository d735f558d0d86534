using System.Collections.Generic;
using System.Linq;

namespace Game.Topology
{
	/// <summary> Min-first priority queue; equal priorities come out in the order they were added. </summary>
	public class PriorityQueue<T>
	{
		/// <summary>
		/// Each priority maps to its own FIFO bucket, so equal priorities dequeue in insertion
		/// order.
		/// </summary>
		private readonly SortedDictionary<int, Queue<T>> items = new SortedDictionary<int, Queue<T>>();

		public void Add(T item, int priority)
		{
			if (!items.TryGetValue(priority, out var queue))
			{
				queue = new Queue<T>();
				items.Add(priority, queue);
			}

			queue.Enqueue(item);
		}

		public bool IsEmpty()
		{
			return items.Count == 0;
		}

		public int PeekPriority()
		{
			return items.First().Key;
		}

		/// <summary>
		/// Throws when the queue is empty; check IsEmpty first. PeekPriority does the same.
		/// </summary>
		public T Dequeue()
		{
			var first = items.First();
			T item = first.Value.Dequeue();
			if (first.Value.Count == 0)
			{
				// Empty buckets are dropped so that IsEmpty and PeekPriority only see priorities
				// that still hold items.
				items.Remove(first.Key);
			}

			return item;
		}
	}
}
