/*
 * Copies the red, green and blue of Color into the sprite on enable and every frame, keeping the
 * sprite's own alpha.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class AnimateColorNoAlpha : MonoBehaviour
    {
        public SpriteRenderer SpriteRenderer;
        public Color Color;

        void OnEnable()
        {
            Update();
        }

        void Update()
        {
            var color = SpriteRenderer.color;
            color.r = Color.r;
            color.g = Color.g;
            color.b = Color.b;
            SpriteRenderer.color = color;
        }
    }
}
