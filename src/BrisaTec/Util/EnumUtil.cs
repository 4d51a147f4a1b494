using System;
using System.Collections.Generic;
using System.Linq;

namespace BrisaTec.Util
{
	public static class EnumUtil
	{
		/// <summary>
		/// Attempts to parse the given string as if it's a value of the given Enum type.  Returns false if the value isn't valid.
		/// </summary>
		/// <remarks>
		/// This could use constraints in C#7.3 - "where TEnum : Enum", but unfortunately we don't have this version of the Mono compiler.
		/// </remarks>
		public static bool TryParse<TEnum>(string value, out TEnum result) where TEnum : struct, IConvertible
		{
			result = default(TEnum);

			if (value != null && Enum.TryParse(value, out result))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// A convenience method for when we only care about using a default value if the string is invalid
		/// </summary>
		/// <remarks>
		/// This could use constraints in C#7.3 - "where TEnum : Enum", but unfortunately we don't have this version of the Mono compiler.
		/// </remarks>
		public static TEnum TryParseOrDefault<TEnum>(string value, TEnum defaultValue) where TEnum : struct, IConvertible
		{
			TEnum result;
			if (!TryParse(value, out result))
			{
				result = defaultValue;
			}

			return result;
		}

		/// <summary>
		/// A convenience method to quickly get the name of a value in an enum
		/// </summary>
		public static string GetName<TEnum>(this TEnum value) where TEnum : struct, IConvertible
		{
			return Enum.GetName(typeof(TEnum), value);
		}

		/// <summary>
		/// Returns values in declaration order of their underlying numbers; aliases with the same
		/// number are all listed.
		/// </summary>
		public static IEnumerable<TEnum> GetValues<TEnum>() where TEnum : struct, IConvertible
		{
			foreach(TEnum o in Enum.GetValues(typeof(TEnum))) 
			{
				yield return o;
			}
		}

		// Used for counting the number of flags set, ONLY valid with a bitwise mask values
		public static int GetNumberOfBitsSet<TEnum>(this TEnum value) where TEnum : struct, IConvertible
		{
			int numBitsSet = Convert.ToInt32(value);
			numBitsSet -= (numBitsSet >> 1) & 0x55555555;
			numBitsSet = (numBitsSet & 0x33333333) + ((numBitsSet >> 2)  & 0x33333333);
			return ((numBitsSet + (numBitsSet >> 4) & 0xF0F0F0F) * 0x1010101) >> 24;
		}

		/// <summary>
		/// Throws if two names share a value, because the dictionary keys would repeat; also needs
		/// an int-backed enum for the Cast.
		/// </summary>
		public static Dictionary<int, string> ToDictionary<T>()
		{
			var type = typeof(T);
			if (!type.IsEnum)
				throw new ArgumentException("T must be an enumerated type");

			return Enum.GetValues(type).Cast<int>().ToDictionary(e => e, e => Enum.GetName(type, e));
		}
	}
}
