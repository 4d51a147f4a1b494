using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Helpers for hash sets kept null while empty.
	/// </summary>
	public static class XHashSet
	{
		public static HashSet<T> GetOrCreate<T>(ref HashSet<T> set)
		{
			if (set == null)
			{
				set = new HashSet<T>();
			}
			return set;
		}

		public static bool NotNullAndContains<T>(ref HashSet<T> set, T item)
		{
			return set != null && set.Contains(item);
		}
	}
}
