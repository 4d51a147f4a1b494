using System;
using System.Collections.Generic;

namespace BrisaTec.Util.Versioner
{
	/// <summary>
	/// Helpers for the converters of saved json data (read as Dictionary&lt;string, object&gt;):
	/// each Convert* runs the converter on sub-objects under a key, from dataVersion to
	/// targetVersion, and returns false when one is missing (unless Optional), malformed or fails.
	/// </summary>
	public static class VersionerUtil
	{
		/// <summary>
		/// The value under key as a T (numbers are converted between integer types); a null value
		/// is taken for a reference type.
		/// </summary>
		public static bool TryGetSubobject<T>(Dictionary<string, object> data, string key, out T value)
		{
			value = default(T);
			object obj;
			if (data == null || !data.TryGetValue(key, out obj))
			{
				return false;
			}
			if (obj is T)
			{
				value = (T)obj;
				return true;
			}
			if (obj == null)
			{
				return !typeof(T).IsValueType;
			}
			if (obj is IConvertible && typeof(T).IsPrimitive)
			{
				try
				{
					value = (T)Convert.ChangeType(obj, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
					return true;
				}
				catch (Exception)
				{
					return false;
				}
			}
			return false;
		}

		public static bool ConvertSubobject(int dataVersion, int targetVersion, Dictionary<string, object> data, string key, Func<int, int, Dictionary<string, object>, bool> convert)
		{
			Dictionary<string, object> sub;
			if (!TryGetSubobject(data, key, out sub) || sub == null)
			{
				XDebug.LogWarning("Versioning: missing object '{0}'", key);
				return false;
			}
			return convert(dataVersion, targetVersion, sub);
		}

		/// <summary>
		/// As ConvertSubobject, but a missing or null value is fine.
		/// </summary>
		public static bool ConvertSubobjectOptional(int dataVersion, int targetVersion, Dictionary<string, object> data, string key, Func<int, int, Dictionary<string, object>, bool> convert)
		{
			object obj;
			if (data == null || !data.TryGetValue(key, out obj) || obj == null)
			{
				return true;
			}
			return ConvertSubobject(dataVersion, targetVersion, data, key, convert);
		}

		/// <summary>
		/// Converts every object of the list under key; null items fail unless allowNullEntries.
		/// </summary>
		public static bool ConvertSubobjectList(int dataVersion, int targetVersion, Dictionary<string, object> data, string key, Func<int, int, Dictionary<string, object>, bool> convert, bool allowNullEntries)
		{
			List<object> list;
			if (!TryGetSubobject(data, key, out list) || list == null)
			{
				XDebug.LogWarning("Versioning: missing list '{0}'", key);
				return false;
			}
			bool isok = true;
			foreach (object item in list)
			{
				isok &= convertItem(dataVersion, targetVersion, key, item, convert, allowNullEntries);
			}
			return isok;
		}

		/// <summary>
		/// As ConvertSubobjectList, but a missing or null list is fine.
		/// </summary>
		public static bool ConvertSubobjectListOptional(int dataVersion, int targetVersion, Dictionary<string, object> data, string key, Func<int, int, Dictionary<string, object>, bool> convert, bool allowNullEntries)
		{
			object obj;
			if (data == null || !data.TryGetValue(key, out obj) || obj == null)
			{
				return true;
			}
			return ConvertSubobjectList(dataVersion, targetVersion, data, key, convert, allowNullEntries);
		}

		/// <summary>
		/// Converts every value of the dictionary under key. A missing dictionary is fine when
		/// optional; null values fail unless allowNullValues.
		/// </summary>
		public static bool ConvertSubobjectDictionaryValues(int dataVersion, int targetVersion, Dictionary<string, object> data, string key, Func<int, int, Dictionary<string, object>, bool> convert, bool optional, bool allowNullValues)
		{
			object obj;
			if (data == null || !data.TryGetValue(key, out obj) || obj == null)
			{
				if (!optional)
				{
					XDebug.LogWarning("Versioning: missing dictionary '{0}'", key);
				}
				return optional;
			}
			var dict = obj as Dictionary<string, object>;
			if (dict == null)
			{
				XDebug.LogWarning("Versioning: '{0}' is not a dictionary", key);
				return false;
			}
			bool isok = true;
			foreach (object item in dict.Values)
			{
				isok &= convertItem(dataVersion, targetVersion, key, item, convert, allowNullValues);
			}
			return isok;
		}

		private static bool convertItem(int dataVersion, int targetVersion, string key, object item, Func<int, int, Dictionary<string, object>, bool> convert, bool allowNull)
		{
			if (item == null)
			{
				if (!allowNull)
				{
					XDebug.LogWarning("Versioning: null item in '{0}'", key);
				}
				return allowNull;
			}
			var sub = item as Dictionary<string, object>;
			if (sub == null)
			{
				XDebug.LogWarning("Versioning: item in '{0}' is not an object", key);
				return false;
			}
			return convert(dataVersion, targetVersion, sub);
		}
	}
}
