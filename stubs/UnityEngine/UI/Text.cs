// Engine stand-in: a UI text; keeps its text and settings. No font glyphs are available, so nothing is laid out:
// the generator has no vertices and the preferred sizes are 0.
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
        public bool alignByGeometry { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public float lineSpacing { get; set; } = 1f;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }

        public float pixelsPerUnit
        {
            get
            {
                Canvas c = canvas;
                return c == null ? 1f : c.scaleFactor;
            }
        }

        public TextGenerator cachedTextGenerator => m_Generator ?? (m_Generator = new TextGenerator());
        public TextGenerator cachedTextGeneratorForLayout => cachedTextGenerator;

        public virtual float preferredWidth => 0f;
        public virtual float preferredHeight => 0f;

        public override Texture mainTexture => base.mainTexture;

        public TextGenerationSettings GetGenerationSettings(Vector2 extents) =>
            new TextGenerationSettings
            {
                generationExtents = extents,
                font = font,
                fontSize = fontSize,
                fontStyle = fontStyle,
                textAnchor = alignment,
                color = color,
                lineSpacing = lineSpacing,
                richText = supportRichText,
                scaleFactor = pixelsPerUnit,
                resizeTextForBestFit = resizeTextForBestFit,
                resizeTextMinSize = resizeTextMinSize,
                resizeTextMaxSize = resizeTextMaxSize,
                horizontalOverflow = horizontalOverflow,
                verticalOverflow = verticalOverflow,
                pivot = rectTransform != null ? rectTransform.pivot : new Vector2(0.5f, 0.5f)
            };
    }

    // Settings a text is laid out with.
    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
    }
}

namespace UnityEngine
{
    // Lays out text with a font's glyphs; there are none here, so it produces no vertices.
    public sealed class TextGenerator
    {
        readonly List<UIVertex> m_Verts = new List<UIVertex>();

        public IList<UIVertex> verts => m_Verts;
        public int vertexCount => m_Verts.Count;
        public int characterCount => 0;
        public int lineCount => 0;

        public bool Populate(string str, UI.TextGenerationSettings settings)
        {
            m_Verts.Clear();
            return true;
        }

        public float GetPreferredWidth(string str, UI.TextGenerationSettings settings) => 0f;
        public float GetPreferredHeight(string str, UI.TextGenerationSettings settings) => 0f;
    }
}
