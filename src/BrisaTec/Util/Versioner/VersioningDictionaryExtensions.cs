using System.Collections.Generic;

namespace BrisaTec.Util.Versioner
{
	/// <summary>
	/// Key edits on saved json data for the converters.
	/// </summary>
	public static class VersioningDictionaryExtensions
	{
		/// <summary>
		/// Moves the value of from to to; false when from is missing or to is taken.
		/// </summary>
		public static bool Rename(this Dictionary<string, object> data, string from, string to)
		{
			object value;
			if (!data.TryGetValue(from, out value) || data.ContainsKey(to))
			{
				return false;
			}
			data.Remove(from);
			data.Add(to, value);
			return true;
		}

		/// <summary>
		/// As Rename, but a missing from is fine.
		/// </summary>
		public static bool RenameOptional(this Dictionary<string, object> data, string from, string to)
		{
			return !data.ContainsKey(from) || Rename(data, from, to);
		}

		/// <summary>
		/// Removes key and gives its value when the value is a T; false (nothing removed) when the
		/// key is missing or holds something else.
		/// </summary>
		public static bool Remove<T>(this Dictionary<string, object> data, string key, out T value)
		{
			object obj;
			if (data.TryGetValue(key, out obj) && obj is T)
			{
				value = (T)obj;
				data.Remove(key);
				return true;
			}
			value = default(T);
			return false;
		}

		/// <summary>
		/// Removes key if present; says whether it was.
		/// </summary>
		public static bool TryDeleteKey(this Dictionary<string, object> data, string key)
		{
			return data.Remove(key);
		}

		/// <summary>
		/// The list under key with its items as T; null when missing, not a list, or holding
		/// another kind of item.
		/// </summary>
		public static List<T> GetList<T>(this Dictionary<string, object> data, string key)
		{
			object obj;
			if (!data.TryGetValue(key, out obj))
			{
				return null;
			}
			var typed = obj as List<T>;
			if (typed != null)
			{
				return typed;
			}
			var list = obj as List<object>;
			if (list == null)
			{
				return null;
			}
			typed = new List<T>(list.Count);
			foreach (object item in list)
			{
				if (item != null && !(item is T))
				{
					return null;
				}
				typed.Add((T)item);
			}
			return typed;
		}

		/// <summary>
		/// The id under key (its text form or a number); DBID.Invalid when missing or malformed.
		/// </summary>
		public static DBID GetDbId(this Dictionary<string, object> data, string key)
		{
			object obj;
			if (!data.TryGetValue(key, out obj) || obj == null)
			{
				return DBID.Invalid;
			}
			string str = obj as string;
			if (str != null)
			{
				DBID dbid;
				return DBID.TryParse(str, out dbid) ? dbid : DBID.Invalid;
			}
			if (obj is int || obj is long)
			{
				return new DBID((ulong)System.Convert.ToInt64(obj));
			}
			return DBID.Invalid;
		}

		/// <summary>
		/// Adds the value unless key is taken; says whether it was added.
		/// </summary>
		public static bool TryAdd(Dictionary<string, object> data, string key, object value)
		{
			if (data.ContainsKey(key))
			{
				return false;
			}
			data.Add(key, value);
			return true;
		}
	}
}
