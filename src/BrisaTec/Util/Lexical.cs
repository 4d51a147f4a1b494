using System;
using System.Globalization;

namespace BrisaTec.Util
{
	/// <summary>
	/// Conversion of a value to another type by its meaning (a number, a name, a text form).
	/// </summary>
	public static class Lexical
	{
		/// <summary>
		/// value as a type object: enums from a name or a number, ids from their text form or a
		/// number, other types by Convert; null stays null.
		/// </summary>
		public static object Cast(Type type, object value)
		{
			if (value == null || type.IsInstanceOfType(value))
			{
				return value;
			}

			string str = value as string;
			if (type.IsEnum)
			{
				if (str != null)
				{
					return Enum.Parse(type, str, true);
				}
				return Enum.ToObject(type, Convert.ChangeType(value, Enum.GetUnderlyingType(type), CultureInfo.InvariantCulture));
			}

			if (type == typeof(GUID) || type == typeof(DBID) || type == typeof(IID))
			{
				ulong number;
				if (str != null)
				{
					if (!XString.TryParse(str, out number))
					{
						throw new FormatException(string.Format("'{0}' is not a {1}", str, type.Name));
					}
				}
				else
				{
					number = Convert.ToUInt64(value, CultureInfo.InvariantCulture);
				}
				if (type == typeof(GUID))
					return new GUID(number);
				if (type == typeof(DBID))
					return new DBID(number);
				return new IID((uint)number);
			}

			Type underlying = Nullable.GetUnderlyingType(type);
			if (underlying != null)
			{
				return Cast(underlying, value);
			}

			return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}
	}
}
