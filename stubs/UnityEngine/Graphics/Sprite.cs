// Engine stand-in: a sprite, a rectangle of a texture; made in code it has its size and the texture given.
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        Vector2 m_Pivot;
        float m_PixelsPerUnit = 100f;

        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        // Size in world units, placed by the pivot.
        public Bounds bounds
        {
            get
            {
                Vector3 size = new Vector3(rect.width / m_PixelsPerUnit, rect.height / m_PixelsPerUnit, 0f);
                Vector3 center = new Vector3((rect.width * 0.5f - m_Pivot.x) / m_PixelsPerUnit, (rect.height * 0.5f - m_Pivot.y) / m_PixelsPerUnit, 0f);
                return new Bounds(center, size);
            }
        }

        // pivot is given relative to the rect (0..1).
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite
            {
                texture = texture,
                rect = rect,
                m_Pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                m_PixelsPerUnit = pixelsPerUnit,
                name = texture != null ? texture.name : ""
            };
    }
}
