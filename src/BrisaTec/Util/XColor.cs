using System.Globalization;
using UnityEngine;

namespace BrisaTec.Util
{
	public static class XColor
	{
		/// <summary>
		/// A colour stored as 0xRRGGBBAA.
		/// </summary>
		public static Color32 FromRgba(uint rgba)
		{
			return new Color32((byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), (byte)rgba);
		}

		/// <summary>
		/// "#RRGGBBAA", as rich text colour tags take it.
		/// </summary>
		public static string ToHtmlColorString(this Color32 color)
		{
			return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}", color.r, color.g, color.b, color.a);
		}
	}
}
