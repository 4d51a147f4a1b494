using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace BrisaTec.Util
{
	/// <summary>
	/// CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320) that is built up value by value: each Add
	/// continues the running crc it is given (start from 0) over the value's little-endian bytes.
	/// AddObject adds every json field of an object graph except those marked [OmitFromChecksum].
	/// </summary>
	public static class CRC32
	{
		private static readonly uint[] table = makeTable();

		private static uint[] makeTable()
		{
			var t = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint c = n;
				for (int k = 0; k < 8; k++)
				{
					c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
				}
				t[n] = c;
			}
			return t;
		}

		private static uint addBytes(ulong value, int count, uint crc)
		{
			uint c = ~crc;
			for (int i = 0; i < count; i++)
			{
				c = table[(c ^ (byte)value) & 0xff] ^ (c >> 8);
				value >>= 8;
			}
			return ~c;
		}

		public static uint Add(byte[] data, uint crc)
		{
			if (data == null)
				return crc;
			uint c = ~crc;
			foreach (byte b in data)
			{
				c = table[(c ^ b) & 0xff] ^ (c >> 8);
			}
			return ~c;
		}

		public static uint Add(bool value, uint crc) { return addBytes(value ? 1u : 0u, 1, crc); }
		public static uint Add(byte value, uint crc) { return addBytes(value, 1, crc); }
		public static uint Add(sbyte value, uint crc) { return addBytes((byte)value, 1, crc); }
		public static uint Add(short value, uint crc) { return addBytes((ushort)value, 2, crc); }
		public static uint Add(ushort value, uint crc) { return addBytes(value, 2, crc); }
		public static uint Add(int value, uint crc) { return addBytes((uint)value, 4, crc); }
		public static uint Add(this uint value, uint crc) { return addBytes(value, 4, crc); }
		public static uint Add(long value, uint crc) { return addBytes((ulong)value, 8, crc); }
		public static uint Add(ulong value, uint crc) { return addBytes(value, 8, crc); }
		public static uint Add(float value, uint crc) { return addBytes((uint)BitConverter.SingleToInt32Bits(value), 4, crc); }
		public static uint Add(double value, uint crc) { return addBytes((ulong)BitConverter.DoubleToInt64Bits(value), 8, crc); }
		public static uint Add(GUID value, uint crc) { return Add(value.value, crc); }
		public static uint Add(DBID value, uint crc) { return Add(value.value, crc); }
		public static uint Add(IID value, uint crc) { return Add(value.value, crc); }

		/// <summary>
		/// The string's UTF-8 bytes; null adds nothing.
		/// </summary>
		public static uint Add(string value, uint crc)
		{
			return value == null ? crc : Add(Encoding.UTF8.GetBytes(value), crc);
		}

		private class ReferenceComparer : IEqualityComparer<object>
		{
			public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
			public int GetHashCode(object obj) { return RuntimeHelpers.GetHashCode(obj); }
		}

		/// <summary>
		/// Adds obj and everything it holds: numbers, strings and ids by value, enums by their
		/// number, collections item by item (dictionaries key then value), other objects by their
		/// json fields in name order, skipping [OmitFromChecksum] ones. An object met twice is added
		/// once (visited); log, when given, gets a line per field.
		/// </summary>
		public static uint AddObject(object obj, uint crc = 0, HashSet<object> visited = null, StringBuilder log = null)
		{
			if (obj == null)
				return crc;
			if (visited == null)
				visited = new HashSet<object>(new ReferenceComparer());

			switch (obj)
			{
				case bool v: return Add(v, crc);
				case byte v: return Add(v, crc);
				case sbyte v: return Add(v, crc);
				case short v: return Add(v, crc);
				case ushort v: return Add(v, crc);
				case int v: return Add(v, crc);
				case uint v: return Add(v, crc);
				case long v: return Add(v, crc);
				case ulong v: return Add(v, crc);
				case float v: return Add(v, crc);
				case double v: return Add(v, crc);
				case char v: return Add((ushort)v, crc);
				case decimal v: return Add(v.ToString(System.Globalization.CultureInfo.InvariantCulture), crc);
				case string v: return Add(v, crc);
				case GUID v: return Add(v, crc);
				case DBID v: return Add(v, crc);
				case IID v: return Add(v, crc);
				case DateTime v: return Add(v.Ticks, crc);
				case TimeSpan v: return Add(v.Ticks, crc);
				case Delegate _: return crc;
				case UnityEngine.Object _: return crc;
			}

			Type type = obj.GetType();
			if (type.IsEnum)
			{
				ulong bits = Enum.GetUnderlyingType(type) == typeof(ulong) ? Convert.ToUInt64(obj) : (ulong)Convert.ToInt64(obj);
				return Add(bits, crc);
			}

			if (!type.IsValueType && !visited.Add(obj))
				return crc;

			if (obj is IDictionary dict)
			{
				// In key order, as the json writer writes them, so a dictionary read back from
				// json sums the same as the one written.
				var entries = new List<DictionaryEntry>(dict.Count);
				foreach (DictionaryEntry entry in dict)
				{
					entries.Add(entry);
				}
				try
				{
					entries.Sort((a, b) => Comparer.Default.Compare(a.Key, b.Key));
				}
				catch (InvalidOperationException)
				{
					// keys that cannot be ordered are summed as enumerated
				}
				foreach (DictionaryEntry entry in entries)
				{
					crc = AddObject(entry.Key, crc, visited, log);
					crc = AddObject(entry.Value, crc, visited, log);
				}
				return crc;
			}

			if (obj is IEnumerable list)
			{
				foreach (object item in list)
				{
					crc = AddObject(item, crc, visited, log);
				}
				return crc;
			}

			var fields = new List<Reflection.ExFieldInfo>(Reflection.GetFieldInfo(type).Values);
			fields.Sort((a, b) => string.CompareOrdinal(a.FI.Name, b.FI.Name));
			foreach (var ef in fields)
			{
				if (ef.OmitFromChecksum)
					continue;
				crc = AddObject(ef.FI.GetValue(obj), crc, visited, log);
				if (log != null)
					log.AppendFormat("{0}.{1}: {2:x8}\n", type.Name, ef.FI.Name, crc);
			}
			return crc;
		}
	}
}
