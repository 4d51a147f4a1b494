// Engine stand-in: a UI text; keeps its text and settings. No font glyphs are available, so nothing is laid out:
// the generator has no vertices and measures every text as empty.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        [SerializeField] protected string m_Text = "";
        TextGenerator m_Generator;

        protected Text() { }

        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }

        public TextGenerator cachedTextGenerator => m_Generator ?? (m_Generator = new TextGenerator());

        public TextGenerationSettings GetGenerationSettings(Vector2 extents) =>
            new TextGenerationSettings { scaleFactor = canvas == null ? 1f : canvas.scaleFactor };
    }

    // Settings a text is laid out with.
    public struct TextGenerationSettings
    {
        public float scaleFactor;
    }
}

namespace UnityEngine
{
    // Lays out text with a font's glyphs; there are none here, so it produces no vertices.
    public sealed class TextGenerator
    {
        readonly List<UIVertex> m_Verts = new List<UIVertex>();

        public IList<UIVertex> verts => m_Verts;

        public float GetPreferredWidth(string str, UI.TextGenerationSettings settings) => 0f;
        public float GetPreferredHeight(string str, UI.TextGenerationSettings settings) => 0f;
    }
}
