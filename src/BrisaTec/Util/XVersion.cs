using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BrisaTec.Util
{
	/// <summary>
	/// The version of saved json data ("$version"). Data of an older version is read as a
	/// dictionary, raised to Current by the converter registered for its type (see
	/// GameVersioning.Init and the *.versioning.cs files), and then read into the object.
	/// </summary>
	public static class XVersion
	{
		public const int Invalid = -1;
		public const int Zero = 0;
		/// <summary>
		/// The newest step of the converters (immutable match history).
		/// </summary>
		public const int Current = 40;
		/// <summary>
		/// Game records older than this have no checksums in their history (added at 19), so
		/// their replays cannot be checked.
		/// </summary>
		public const int MinimumValidGameState = 19;

		private static readonly Dictionary<Type, Func<int, int, Dictionary<string, object>, bool>> converters =
			new Dictionary<Type, Func<int, int, Dictionary<string, object>, bool>>();

		public static void RegisterVersioning<T>(Func<int, int, Dictionary<string, object>, bool> converter)
		{
			lock (converters)
			{
				converters[typeof(T)] = converter;
			}
		}

		public static bool HasVersioning(Type type)
		{
			lock (converters)
			{
				return type != null && converters.ContainsKey(type);
			}
		}

		/// <summary>
		/// Converts data of the given version to Current with the converter of objtype (if any),
		/// then makes the object from it. Data newer than Current is read unconverted.
		/// </summary>
		public static bool PerformVersioning(int version, Type objtype, Dictionary<string, object> data, out object obj, out string error)
		{
			obj = null;
			error = null;
			if (version < Zero)
			{
				error = string.Format("Cannot convert {0} data of version {1}.", objtype, version);
				return false;
			}
			if (version > Current)
			{
				// newer than this client knows: read as it is, as data without a converter is
				XDebug.LogWarning("{0} data of version {1} is newer than version {2}", objtype, version, Current);
			}

			Func<int, int, Dictionary<string, object>, bool> converter;
			lock (converters)
			{
				converters.TryGetValue(objtype, out converter);
			}
			if (converter != null && version < Current && !converter(version, Current, data))
			{
				error = string.Format("Failed to convert {0} data from version {1} to version {2}.", objtype, version, Current);
				return false;
			}

			var strb = new StringBuilder();
			writeData(strb, data);
			return Json.Parse(strb.ToString(), objtype, Json.OptionFlags.None, out obj, out error);
		}

		/// <summary>
		/// Writes data as read by the json parser back to json text, each object's "$type" first
		/// (where the parser looks for it).
		/// </summary>
		private static void writeData(StringBuilder strb, object value)
		{
			if (value == null)
			{
				strb.Append("null");
			}
			else if (value is string str)
			{
				strb.Append('"');
				foreach (char ch in str)
				{
					if (ch == '"' || ch == '\\')
						strb.Append('\\').Append(ch);
					else if (ch < ' ')
						strb.AppendFormat(CultureInfo.InvariantCulture, "\\u{0:x4}", (int)ch);
					else
						strb.Append(ch);
				}
				strb.Append('"');
			}
			else if (value is bool b)
			{
				strb.Append(b ? "true" : "false");
			}
			else if (value is Dictionary<string, object> dict)
			{
				strb.Append('{');
				bool first = true;
				object type;
				if (dict.TryGetValue("$type", out type))
				{
					writeKey(strb, "$type", ref first);
					writeData(strb, type);
				}
				foreach (var pair in dict)
				{
					if (pair.Key == "$type")
						continue;
					writeKey(strb, pair.Key, ref first);
					writeData(strb, pair.Value);
				}
				strb.Append('}');
			}
			else if (value is IList list)
			{
				strb.Append('[');
				for (int i = 0; i < list.Count; ++i)
				{
					if (i > 0)
						strb.Append(',');
					writeData(strb, list[i]);
				}
				strb.Append(']');
			}
			else if (value is double d)
			{
				strb.Append(d.ToString("R", CultureInfo.InvariantCulture));
			}
			else
			{
				strb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
			}
		}

		private static void writeKey(StringBuilder strb, string key, ref bool first)
		{
			if (!first)
				strb.Append(',');
			first = false;
			writeData(strb, key);
			strb.Append(':');
		}
	}
}
