using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Util {
	/// <summary>
	/// Measures typogenic text. The measure is the text's own layout rule: each character is half
	/// the font size wide, each line one font size tall, and lines wrap at WordWrap when it is set.
	/// </summary>
	public static class TypogenicExt {
		const float CharWidth = 0.5f;

		public static void ComputeTypogenicTextSize(this TypogenicText text, out float width, out float height) {
			measure(text.Text, text.Size, text.WordWrap, out width, out height);
		}

		public static void ComputeTypogenicTextHeight(this TypogenicText text, out float height) {
			float width;
			measure(text.Text, text.Size, text.WordWrap, out width, out height);
		}

		/// <summary>
		/// Shows the lines at the largest size from maxSize down to minSize at which they fit the
		/// height; if they do not fit even at minSize, lines are dropped from the end until they do.
		/// Returns how many lines are shown.
		/// </summary>
		public static int ComputeTypogenicTextSizeBestFit(this TypogenicText text, List<string> lines, float minSize, float maxSize, float areaHeight, out float textHeight, out float minLineHeight) {
			float width;
			float size = maxSize;
			int count = lines.Count;
			string joined = string.Join("\n", lines);
			measure(joined, size, text.WordWrap, out width, out textHeight);
			while (textHeight > areaHeight && size > minSize) {
				size = Mathf.Max(minSize, size - 1f);
				measure(joined, size, text.WordWrap, out width, out textHeight);
			}
			while (textHeight > areaHeight && count > 0) {
				--count;
				joined = string.Join("\n", lines.GetRange(0, count));
				measure(joined, size, text.WordWrap, out width, out textHeight);
			}
			text.Size = size;
			text.Text = joined;
			minLineHeight = size;
			return count;
		}

		static void measure(string value, float size, float wordWrap, out float width, out float height) {
			width = 0f;
			int lineCount = 0;
			if (!string.IsNullOrEmpty(value)) {
				foreach (string line in value.Split('\n')) {
					float lineWidth = line.Length * size * CharWidth;
					int wrapped = wordWrap > 0f ? Mathf.Max(1, Mathf.CeilToInt(lineWidth / wordWrap)) : 1;
					lineCount += wrapped;
					width = Mathf.Max(width, wordWrap > 0f ? Mathf.Min(lineWidth, wordWrap) : lineWidth);
				}
			}
			height = lineCount * size;
		}
	}
}
