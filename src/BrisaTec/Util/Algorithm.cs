using System;
using System.Collections.Generic;

namespace BrisaTec.Util
{
	/// <summary>
	/// Generic list algorithms. Compare functions take (key, element) and answer with the sign of
	/// the key against the element, as Comparer does.
	/// </summary>
	public static class Algorithm
	{
		/// <summary>
		/// The index of an element that compares equal to key, or the bitwise complement of the
		/// index where key would be inserted (as List.BinarySearch); the list must be ordered by compare.
		/// </summary>
		public static int BinarySearch<T, TKey>(IList<T> list, TKey key, Func<TKey, T, int> compare)
		{
			int lo = 0;
			int hi = list.Count - 1;
			while (lo <= hi)
			{
				int mid = lo + (hi - lo) / 2;
				int c = compare(key, list[mid]);
				if (c == 0)
					return mid;
				if (c < 0)
					hi = mid - 1;
				else
					lo = mid + 1;
			}
			return ~lo;
		}

		/// <summary>
		/// Weighted pick: the first element that key falls below (compare(key, element) &lt; 0), for
		/// elements holding ascending cumulative weights and a key drawn in [0, total weight).
		/// Returns list.Count when key is past the last one.
		/// </summary>
		public static int Pick<T, TKey>(IList<T> list, TKey key, Func<TKey, T, int> compare)
		{
			int lo = 0;
			int hi = list.Count;
			while (lo < hi)
			{
				int mid = lo + (hi - lo) / 2;
				if (compare(key, list[mid]) < 0)
					hi = mid;
				else
					lo = mid + 1;
			}
			return lo;
		}

		/// <summary>
		/// Shuffles the elements from index first to index last (both included; -1 for the end of
		/// the list) with rng (Fisher-Yates, from the top down).
		/// </summary>
		public static void Shuffle<T>(IList<T> list, IRng rng, int first = 0, int last = -1)
		{
			if (last < 0 || last >= list.Count)
				last = list.Count - 1;
			for (int i = last; i > first; --i)
			{
				int j = first + rng.GenerateInt(i - first + 1);
				T tmp = list[i];
				list[i] = list[j];
				list[j] = tmp;
			}
		}

		public static void Swap<T>(ref T a, ref T b)
		{
			T tmp = a;
			a = b;
			b = tmp;
		}

		/// <summary>
		/// Stable in-place sort.
		/// </summary>
		public static void InsertionSort<T>(IList<T> list, Comparison<T> comparison)
		{
			for (int i = 1; i < list.Count; ++i)
			{
				T item = list[i];
				int j = i - 1;
				while (j >= 0 && comparison(list[j], item) > 0)
				{
					list[j + 1] = list[j];
					--j;
				}
				list[j + 1] = item;
			}
		}

		/// <summary>
		/// The element that compares highest (compare(a, b) &gt; 0: a is better); the first of equals,
		/// default when there is none.
		/// </summary>
		public static T FindBest<T>(IEnumerable<T> items, Func<T, T, int> compare)
		{
			T best = default(T);
			bool any = false;
			foreach (T item in items)
			{
				if (!any || compare(item, best) > 0)
				{
					best = item;
					any = true;
				}
			}
			return best;
		}

		public static int Count<T>(IEnumerable<T> items, Predicate<T> predicate)
		{
			int count = 0;
			foreach (T item in items)
			{
				if (predicate(item))
					++count;
			}
			return count;
		}

		public static void Fill<T>(T[] array, T value)
		{
			for (int i = 0; i < array.Length; ++i)
				array[i] = value;
		}

		public static List<T> ToList<T>(IEnumerable<T> items)
		{
			return items != null ? new List<T>(items) : new List<T>();
		}

		public static int HashCombine(int seed, int value)
		{
			unchecked
			{
				return (int)((uint)seed ^ ((uint)value + 0x9e3779b9u + ((uint)seed << 6) + ((uint)seed >> 2)));
			}
		}

		/// <summary>
		/// Orders key/value pairs by key.
		/// </summary>
		public static int KeyValueCompare<TKey, TValue>(KeyValuePair<TKey, TValue> a, KeyValuePair<TKey, TValue> b)
		{
			return Comparer<TKey>.Default.Compare(a.Key, b.Key);
		}
	}
}
