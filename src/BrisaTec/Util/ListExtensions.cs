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
	}
}
