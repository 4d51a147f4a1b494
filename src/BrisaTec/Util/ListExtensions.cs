using System;
using System.Collections.Generic;

namespace BrisaTec.Util
{
	public static class ListExtensions
	{
		/// <summary>
		/// index is an index of the list (false for a null list).
		/// </summary>
		public static bool IsValidIdx<T>(this IList<T> list, int index)
		{
			return list != null && index >= 0 && index < list.Count;
		}

		/// <summary>
		/// Takes the item at from out and puts it back at to (the end at most), shifting the ones between.
		/// </summary>
		public static void Move<T>(this List<T> list, int from, int to)
		{
			T item = list[from];
			list.RemoveAt(from);
			list.Insert(Math.Min(to, list.Count), item);
		}
	}
}
