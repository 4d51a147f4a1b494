/*
 * Copies the Alpha field into the sprite's colour on enable and every frame, leaving red, green
 * and blue as they are.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class AnimateAlpha : MonoBehaviour
    {
        public SpriteRenderer SpriteRenderer;
        [Range(0f, 1f)]
        public float Alpha;

        void OnEnable()
        {
            Update();
        }

        void Update()
        {
            if (SpriteRenderer != null)
            {
                var color = SpriteRenderer.color;
                color.a = Alpha;
                SpriteRenderer.color = color;
            }
        }
    }
}
