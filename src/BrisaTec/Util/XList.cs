using System.Collections.Generic;

namespace BrisaTec.Util
{
	/// <summary>
	/// Helpers for lists kept null while empty.
	/// </summary>
	public static class XList
	{
		public static List<T> GetAndCreateIfNull<T>(ref List<T> list)
		{
			if (list == null)
			{
				list = new List<T>();
			}
			return list;
		}

		/// <summary>
		/// Removes item; a list left empty is set to null.
		/// </summary>
		public static bool RemoveAndSetToNullIfEmpty<T>(ref List<T> list, T item)
		{
			if (list == null)
			{
				return false;
			}
			bool removed = list.Remove(item);
			if (list.Count == 0)
			{
				list = null;
			}
			return removed;
		}

		/// <summary>
		/// Adds item unless the list holds it; says whether it was added.
		/// </summary>
		public static bool AddIfNotContains<T>(this List<T> list, T item)
		{
			if (list.Contains(item))
			{
				return false;
			}
			list.Add(item);
			return true;
		}
	}
}
