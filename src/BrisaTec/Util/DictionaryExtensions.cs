using System;
using System.Collections.Generic;

namespace BrisaTec.Util
{
	public static class DictionaryExtensions
	{
		/// <summary>
		/// The dictionary, created first if null.
		/// </summary>
		public static Dictionary<TKey, TValue> GetOrCreate<TKey, TValue>(ref Dictionary<TKey, TValue> dict)
		{
			if (dict == null)
			{
				dict = new Dictionary<TKey, TValue>();
			}
			return dict;
		}

		/// <summary>
		/// The value of key, added as a new TValue when missing.
		/// </summary>
		public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key) where TValue : new()
		{
			return GetOrAdd(dict, key, () => new TValue());
		}

		/// <summary>
		/// The value of key, added from create when missing.
		/// </summary>
		public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, Func<TValue> create)
		{
			TValue value;
			if (!dict.TryGetValue(key, out value))
			{
				value = create();
				dict.Add(key, value);
			}
			return value;
		}

		/// <summary>
		/// The value of key, or default when missing.
		/// </summary>
		public static TValue ValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key)
		{
			TValue value;
			dict.TryGetValue(key, out value);
			return value;
		}

		/// <summary>
		/// Removes key, giving its value; false when missing.
		/// </summary>
		public static bool TryRemove<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, out TValue value)
		{
			if (dict.TryGetValue(key, out value))
			{
				dict.Remove(key);
				return true;
			}
			return false;
		}

		public static void RemoveAll<TKey, TValue>(this IDictionary<TKey, TValue> dict, IEnumerable<TKey> keys)
		{
			foreach (TKey key in keys)
			{
				dict.Remove(key);
			}
		}
	}
}
