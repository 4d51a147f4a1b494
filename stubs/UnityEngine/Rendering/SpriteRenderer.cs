// Engine stand-in: renders a sprite (nothing is drawn); keeps the sprite, colour and size set.
namespace UnityEngine
{
    public sealed class SpriteRenderer : Renderer
    {
        Sprite m_Sprite;
        Vector2 m_Size;

        public Sprite sprite
        {
            get => m_Sprite;
            set
            {
                m_Sprite = value;
                if (value != null) m_Size = value.bounds.size;
            }
        }

        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public Vector2 size { get => m_Size; set => m_Size = value; }
    }
}
