// Package stand-in for TextMeshPro (TMPro): text components that keep their text and settings. Nothing is drawn; sizes
// come from a plain estimate (each character half the font size wide, lines 1.2 font sizes high, rich-text tags skipped).
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        const float CharWidth = 0.5f;
        const float LineHeight = 1.2f;
        static readonly Regex Tags = new Regex("<[^>]*>");

        string m_Text = "";

        public string text
        {
            get => m_Text;
            set => m_Text = value ?? "";
        }

        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public FontStyles fontStyle { get; set; }
        public Material fontSharedMaterial { get; set; }

        public float alpha
        {
            get => color.a;
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        /// <summary>
        /// Width of the text on one line per explicit line break.
        /// </summary>
        public float preferredWidth => Measure(m_Text, float.PositiveInfinity).x;

        /// <summary>
        /// Height of the text wrapped to the component's width.
        /// </summary>
        public float preferredHeight => Measure(m_Text, rectTransform != null ? rectTransform.rect.width : 0f).y;

        /// <summary>
        /// Height of the text as laid out in the component's rectangle.
        /// </summary>
        public float renderedHeight => preferredHeight;

        public Vector2 GetPreferredValues(float width, float height) => Measure(m_Text, width);

        public Vector2 GetPreferredValues(string text, float width, float height) => Measure(text, width);

        /// <summary>
        /// Sizes are worked out when read, so there is no mesh to bring up to date.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
        }

        Vector2 Measure(string value, float maxWidth)
        {
            if (string.IsNullOrEmpty(value)) return Vector2.zero;
            float charWidth = fontSize * CharWidth;
            int lines = 0;
            float width = 0f;
            foreach (string line in Tags.Replace(value, "").Split('\n'))
            {
                float lineWidth = line.Length * charWidth;
                int wrapped = maxWidth > 0f && lineWidth > maxWidth ? Mathf.CeilToInt(lineWidth / maxWidth) : 1;
                lines += wrapped;
                width = Mathf.Max(width, wrapped > 1 ? maxWidth : lineWidth);
            }
            return new Vector2(width, lines * fontSize * LineHeight);
        }
    }
}
