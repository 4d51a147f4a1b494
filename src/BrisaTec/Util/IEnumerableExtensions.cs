using System.Collections;
using System.Collections.Generic;

namespace BrisaTec.Util
{
	public static class IEnumerableExtensions
	{
		/// <summary>
		/// An enumerator over nothing.
		/// </summary>
		public static IEnumerator Empty
		{
			get { return GetEmpty<object>(); }
		}

		public static IEnumerator<T> GetEmpty<T>()
		{
			return ((IEnumerable<T>)System.Array.Empty<T>()).GetEnumerator();
		}

		/// <summary>
		/// The items' texts joined with delimiter.
		/// </summary>
		public static string ToDelimitedString<T>(this IEnumerable<T> items, string delimiter = ", ")
		{
			return string.Join(delimiter, items);
		}
	}
}
