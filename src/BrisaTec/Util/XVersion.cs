using System;
using System.Collections.Generic;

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
		/// then makes the object from it.
		/// </summary>
		public static bool PerformVersioning(int version, Type objtype, Dictionary<string, object> data, out object obj, out string error)
		{
			obj = null;
			error = null;
			if (version < Zero || version > Current)
			{
				error = string.Format("Cannot convert {0} data of version {1} to version {2}.", objtype, version, Current);
				return false;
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

			string json = Json.Write(data, typeof(Dictionary<string, object>), Json.OptionFlags.None);
			if (json == null)
			{
				error = string.Format("Failed to write converted {0} data.", objtype);
				return false;
			}
			return Json.Parse(json, objtype, Json.OptionFlags.None, out obj, out error);
		}
	}
}
