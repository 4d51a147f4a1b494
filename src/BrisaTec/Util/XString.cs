using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BrisaTec.Util
{
	public static class XString
	{
		/// <summary>
		/// Reads from index up to the nearest of the delimiters, after the prefix when one is
		/// given (searched from index, ignoring case); index moves past the delimiter (or to the end)
		/// and match tells which delimiter ended the text (null at the end). The text comes back
		/// trimmed; null when the prefix is not found or nothing is left (index then unchanged).
		/// </summary>
		public static string ReadToDelimiter(string prefix, string str, IList<string> delimiters, ref int index, out string match)
		{
			match = null;
			if (str == null || index >= str.Length)
			{
				return null;
			}
			int start = index;
			if (prefix != null)
			{
				int found = str.IndexOf(prefix, index, StringComparison.OrdinalIgnoreCase);
				if (found < 0)
				{
					return null;
				}
				start = found + prefix.Length;
			}

			int end = str.Length;
			foreach (string delimiter in delimiters)
			{
				int found = str.IndexOf(delimiter, start, StringComparison.Ordinal);
				if (found >= 0 && found < end)
				{
					end = found;
					match = delimiter;
				}
			}
			index = match != null ? end + match.Length : str.Length;
			return str.Substring(start, end - start).Trim();
		}

		public static string ReadToDelimiter(string prefix, string str, char delimiter, ref int index)
		{
			string match;
			return ReadToDelimiter(prefix, str, new[] { delimiter.ToString() }, ref index, out match);
		}

		/// <summary>
		/// The index of sub in str from start, ignoring case; -1 when absent.
		/// </summary>
		public static int FindSubstringI(string str, string sub, int start)
		{
			if (str == null || start < 0 || start > str.Length)
			{
				return -1;
			}
			return str.IndexOf(sub, start, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Compares the first n characters.
		/// </summary>
		public static int CompareN(string a, string b, int n)
		{
			return string.Compare(a, 0, b, 0, n, StringComparison.Ordinal);
		}

		public static bool EqualsIgnoreCase(string a, string b)
		{
			return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// A decimal or "0x" hexadecimal unsigned number.
		/// </summary>
		public static bool TryParse(string str, out ulong value)
		{
			value = 0;
			if (string.IsNullOrEmpty(str))
			{
				return false;
			}
			str = str.Trim();
			if (str.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
			{
				return ulong.TryParse(str.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
			}
			return ulong.TryParse(str, NumberStyles.None, CultureInfo.InvariantCulture, out value);
		}

		/// <summary>
		/// The text without accents and other combining marks (e.g. "é" becomes "e").
		/// </summary>
		public static string CultureInvariant(this string str)
		{
			if (str == null)
			{
				return null;
			}
			string decomposed = str.Normalize(NormalizationForm.FormD);
			var strb = new StringBuilder(decomposed.Length);
			foreach (char ch in decomposed)
			{
				if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
				{
					strb.Append(ch);
				}
			}
			return strb.ToString().Normalize(NormalizationForm.FormC);
		}

		/// <summary>
		/// How well str matches other, ignoring case: the number of leading characters they share.
		/// </summary>
		public static int MatchI(this string str, string other)
		{
			int count = 0;
			int length = Math.Min(str.Length, other.Length);
			while (count < length && char.ToUpperInvariant(str[count]) == char.ToUpperInvariant(other[count]))
			{
				++count;
			}
			return count;
		}
	}
}
