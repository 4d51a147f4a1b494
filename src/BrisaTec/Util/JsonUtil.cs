using System;
using System.Globalization;
using System.Text;

namespace BrisaTec.Util
{
	/// <summary>
	/// The scanning helpers of the json parser (Json). The ReadContext forms skip whitespace first
	/// (counting lines for GetErrorLine) and advance context.pos only past what they accept; the
	/// (string, ref int) forms work on a plain string without skipping unless they say so. On a
	/// malformed value they set context.error.
	/// </summary>
	public static class JsonUtil
	{
		private const int ErrorExcerptLength = 32;

		/// <summary>
		/// Where the parse stands, for error messages: line, column and the text that follows.
		/// </summary>
		public static string GetErrorLine(Json.ReadContext context)
		{
			string str = context.jsonStr ?? string.Empty;
			int pos = Math.Min(Math.Max(context.pos, 0), str.Length);
			int end = Math.Min(str.Length, pos + ErrorExcerptLength);
			int lineEnd = str.IndexOfAny(new[] { '\r', '\n' }, pos, end - pos);
			if (lineEnd >= 0)
			{
				end = lineEnd;
			}
			return string.Format("at line {0} column {1}: '{2}'", context.line, pos - context.lineStart + 1, str.Substring(pos, end - pos));
		}

		public static void SkipWhitespace(Json.ReadContext context)
		{
			string str = context.jsonStr;
			int pos = context.pos;
			while (pos < str.Length && char.IsWhiteSpace(str[pos]))
			{
				if (str[pos] == '\n')
				{
					context.line++;
					context.lineStart = pos + 1;
				}
				pos++;
			}
			context.pos = pos;
		}

		public static void SkipWhitespace(string str, ref int pos)
		{
			while (pos < str.Length && char.IsWhiteSpace(str[pos]))
			{
				pos++;
			}
		}

		/// <summary>
		/// Takes ch if it is the next character after whitespace.
		/// </summary>
		public static bool GetChar(Json.ReadContext context, char ch)
		{
			SkipWhitespace(context);
			if (context.pos < context.jsonStr.Length && context.jsonStr[context.pos] == ch)
			{
				context.pos++;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Takes ch if it is the character at pos (no whitespace skipped).
		/// </summary>
		public static bool GetChar(string str, ref int pos, char ch)
		{
			if (pos < str.Length && str[pos] == ch)
			{
				pos++;
				return true;
			}
			return false;
		}

		/// <summary>
		/// GetChar that sets context.error when ch is not there.
		/// </summary>
		public static bool ExpectChar(Json.ReadContext context, char ch)
		{
			if (GetChar(context, ch))
			{
				return true;
			}
			context.error = string.Format("Expected '{0}'  {1}.", ch, GetErrorLine(context));
			XDebug.LogWarning(context.error);
			return false;
		}

		public static bool GetDigit(string str, ref int pos)
		{
			if (pos < str.Length && str[pos] >= '0' && str[pos] <= '9')
			{
				pos++;
				return true;
			}
			return false;
		}

		/// <summary>
		/// A digit 1 to 9 (the first digit of a number that is not 0).
		/// </summary>
		public static bool GetDigit19(string str, ref int pos)
		{
			if (pos < str.Length && str[pos] >= '1' && str[pos] <= '9')
			{
				pos++;
				return true;
			}
			return false;
		}

		public static bool GetHexDigit(string str, ref int pos)
		{
			if (pos < str.Length && Uri.IsHexDigit(str[pos]))
			{
				pos++;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Takes token if the text after whitespace starts with it.
		/// </summary>
		public static bool GetToken(Json.ReadContext context, string token)
		{
			SkipWhitespace(context);
			if (context.pos + token.Length <= context.jsonStr.Length &&
				string.CompareOrdinal(context.jsonStr, context.pos, token, 0, token.Length) == 0)
			{
				context.pos += token.Length;
				return true;
			}
			return false;
		}

		private static bool isTokenChar(char ch)
		{
			return char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == '+' || ch == '.';
		}

		/// <summary>
		/// The unquoted word or number after whitespace (letters, digits, '_', '-', '+', '.'), or
		/// null when there is none.
		/// </summary>
		public static string GetToken(Json.ReadContext context)
		{
			SkipWhitespace(context);
			int pos = context.pos;
			string tok = GetToken(context.jsonStr, ref pos);
			context.pos = pos;
			return tok;
		}

		/// <summary>
		/// As GetToken(context), on a plain string from pos (whitespace skipped first).
		/// </summary>
		public static string GetToken(string str, ref int pos)
		{
			SkipWhitespace(str, ref pos);
			int start = pos;
			while (pos < str.Length && isTokenChar(str[pos]))
			{
				pos++;
			}
			return pos > start ? str.Substring(start, pos - start) : null;
		}

		/// <summary>
		/// The quoted string after whitespace, unescaped; null when the next thing is not a string
		/// (context.error is set only when a string is there but malformed).
		/// </summary>
		public static string GetString(Json.ReadContext context)
		{
			SkipWhitespace(context);
			string str = context.jsonStr;
			int pos = context.pos;
			if (pos >= str.Length || str[pos] != '"')
			{
				return null;
			}
			pos++;

			StringBuilder strb = null;
			int runStart = pos;
			while (pos < str.Length)
			{
				char ch = str[pos];
				if (ch == '"')
				{
					string result;
					if (strb == null)
					{
						result = str.Substring(runStart, pos - runStart);
					}
					else
					{
						strb.Append(str, runStart, pos - runStart);
						result = strb.ToString();
					}
					context.pos = pos + 1;
					return result;
				}
				if (ch != '\\')
				{
					pos++;
					continue;
				}

				if (strb == null)
				{
					strb = new StringBuilder();
				}
				strb.Append(str, runStart, pos - runStart);
				pos++;
				if (pos >= str.Length)
				{
					break;
				}
				char esc = str[pos++];
				switch (esc)
				{
					case '"': strb.Append('"'); break;
					case '\\': strb.Append('\\'); break;
					case '/': strb.Append('/'); break;
					case 'b': strb.Append('\b'); break;
					case 'f': strb.Append('\f'); break;
					case 'n': strb.Append('\n'); break;
					case 'r': strb.Append('\r'); break;
					case 't': strb.Append('\t'); break;
					case 'u':
						int code;
						if (pos + 4 > str.Length || !int.TryParse(str.Substring(pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
						{
							context.pos = pos - 2;
							context.error = string.Format("Invalid \\u escape in string  {0}.", GetErrorLine(context));
							XDebug.LogWarning(context.error);
							return null;
						}
						strb.Append((char)code);
						pos += 4;
						break;
					default:
						context.pos = pos - 2;
						context.error = string.Format("Invalid escape '\\{0}' in string  {1}.", esc, GetErrorLine(context));
						XDebug.LogWarning(context.error);
						return null;
				}
				runStart = pos;
			}

			context.error = string.Format("Unterminated string  {0}.", GetErrorLine(context));
			XDebug.LogWarning(context.error);
			return null;
		}

		/// <summary>
		/// The inside of a quoted string, or else an unquoted token; null when neither is there.
		/// </summary>
		public static string GetTokenOrInsideString(Json.ReadContext context)
		{
			string str = GetString(context);
			if (str != null || context.error != null)
			{
				return str;
			}
			return GetToken(context);
		}

		/// <summary>
		/// An unsigned integer: decimal or "0x" hexadecimal, bare or quoted.
		/// </summary>
		public static bool ParseUlong(Json.ReadContext context, out ulong value)
		{
			value = 0;
			SkipWhitespace(context);
			int start = context.pos;
			string str = GetTokenOrInsideString(context);
			if (str != null && tryParseUlong(str.Trim(), out value))
			{
				return true;
			}
			if (context.error == null)
			{
				context.pos = start;
				context.error = string.Format("Expected unsigned integer value  {0}.", GetErrorLine(context));
				XDebug.LogWarning(context.error);
			}
			return false;
		}

		/// <summary>
		/// A signed integer: decimal or "0x" hexadecimal, with an optional '-', bare or quoted.
		/// </summary>
		public static bool ParseLong(Json.ReadContext context, out long value)
		{
			value = 0;
			SkipWhitespace(context);
			int start = context.pos;
			string str = GetTokenOrInsideString(context);
			if (str != null)
			{
				str = str.Trim();
				bool neg = str.StartsWith("-", StringComparison.Ordinal);
				ulong magnitude;
				if (tryParseUlong(neg ? str.Substring(1) : str, out magnitude))
				{
					if (neg && magnitude <= (ulong)long.MaxValue + 1)
					{
						value = (long)(0 - magnitude);
						return true;
					}
					if (!neg && magnitude <= long.MaxValue)
					{
						value = (long)magnitude;
						return true;
					}
				}
			}
			if (context.error == null)
			{
				context.pos = start;
				context.error = string.Format("Expected integer value  {0}.", GetErrorLine(context));
				XDebug.LogWarning(context.error);
			}
			return false;
		}

		/// <summary>
		/// Json.WriteList, called on the context.
		/// </summary>
		public static bool WriteList(this Json.WriteContext context, System.Collections.IEnumerable list, Type expectedValueType)
		{
			return Json.WriteList(context, list, expectedValueType);
		}

		/// <summary>
		/// Json.ParseArray, called on the context.
		/// </summary>
		public static bool ParseArray(this Json.ReadContext context, Type type, out object obj)
		{
			return Json.ParseArray(context, type, out obj);
		}

		private static bool tryParseUlong(string str, out ulong value)
		{
			if (str.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
			{
				return ulong.TryParse(str.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
			}
			return ulong.TryParse(str, NumberStyles.None, CultureInfo.InvariantCulture, out value);
		}
	}
}
