using System;
using System.Text;

namespace BrisaTec.Util
{
	/// <summary>
	/// Json form of a BitSet64 whose bit indices are the values of the enum T: the names of the set
	/// bits joined by '|' in one string (an index with no name is written as its number).
	/// </summary>
	public static class BitSetCustomJsonSerializer
	{
		public static string ToString<T>(BitSet64 bits) where T : struct, Enum
		{
			var strb = new StringBuilder();
			for (int i = 0; i < BitSet64.BitCount; ++i)
			{
				if (!bits.IsSet(i))
					continue;
				if (strb.Length > 0)
					strb.Append('|');
				string name = Enum.GetName(typeof(T), Enum.ToObject(typeof(T), i));
				strb.Append(name ?? i.ToString());
			}
			return strb.ToString();
		}

		public static bool Write<T>(BitSet64 bits, Json.WriteContext context) where T : struct, Enum
		{
			context.strb.Append('"').Append(ToString<T>(bits)).Append('"');
			return true;
		}

		/// <summary>
		/// Reads the string form (or BitSet64's own text form) into bits.
		/// </summary>
		public static bool Parse<T>(ref BitSet64 bits, Json.ReadContext context) where T : struct, Enum
		{
			string str = JsonUtil.GetString(context);
			if (str == null)
			{
				context.error = context.error ?? string.Format("Expected {0} flags string  {1}.", typeof(T).Name, JsonUtil.GetErrorLine(context));
				return false;
			}
			bits = new BitSet64();
			if (BitSet64.TryParse(str, out bits))
				return true;
			foreach (string segment in str.Split('|'))
			{
				string name = segment.Trim();
				if (name.Length == 0)
					continue;
				T value;
				if (!Enum.TryParse(name, out value))
				{
					context.error = string.Format("Unrecognized {0} value '{1}'  {2}.", typeof(T).Name, name, JsonUtil.GetErrorLine(context));
					XDebug.LogWarning(context.error);
					return false;
				}
				bits.Set(Convert.ToInt32(value));
			}
			return true;
		}
	}
}
