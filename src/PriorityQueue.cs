using System;
using System.Collections;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Items kept in ascending order (CompareTo); Min is the first, Pop takes it. Items that compare
	/// equal leave in the order they were added; enumeration goes in order.
	/// </summary>
	public class PriorityQueue<T> : IEnumerable<T> where T : IComparable<T>
	{
		private readonly List<T> items = new List<T>();

		public int Count { get { return items.Count; } }

		public T Min { get { return items[0]; } }

		public void Add(T item)
		{
			int lo = 0;
			int hi = items.Count;
			while (lo < hi)
			{
				int mid = lo + (hi - lo) / 2;
				if (items[mid].CompareTo(item) <= 0)
					lo = mid + 1;
				else
					hi = mid;
			}
			items.Insert(lo, item);
		}

		public T Pop()
		{
			T item = items[0];
			items.RemoveAt(0);
			return item;
		}

		public IEnumerator<T> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
