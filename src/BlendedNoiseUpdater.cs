/*
 * Runs in edit mode as well. It writes a blend factor _T for the renderer that rises from 0 to 1
 * at BlendSpeed per second, together with a random offset for each of two textures. When _T
 * reaches 1 it drops back to 0, the second offset becomes the first, and a new offset is drawn for
 * the second. Offsets are written through a MaterialPropertyBlock into the _ST vectors, keeping
 * each texture's scale from the shared material.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    [ExecuteInEditMode]
    public class BlendedNoiseUpdater : MonoBehaviour
    {
        public Renderer Renderer;
        public float BlendSpeed = 0.75f;
        public float MinDistance = 0.1f;

        private static readonly int shaderProp_Tex1 = Shader.PropertyToID("_Tex1");
        private static readonly int shaderProp_Tex2 = Shader.PropertyToID("_Tex2");
        private static readonly int shaderProp_Tex1ST = Shader.PropertyToID("_Tex1_ST");
        private static readonly int shaderProp_Tex2ST = Shader.PropertyToID("_Tex2_ST");
        private static readonly int shaderProp_T = Shader.PropertyToID("_T");

        /// <summary>
        /// Index 0 holds the offset for _Tex1 and index 1 the offset for _Tex2.
        /// </summary>
        private Vector2[] textureOffets = new Vector2[2];
        private float t;

        void Start()
        {
            generateNewOffset(shaderProp_Tex1, shaderProp_Tex1ST, ref textureOffets[0]);
            generateNewOffset(shaderProp_Tex2, shaderProp_Tex2ST, ref textureOffets[1]);
            t = 0;
            if (Renderer != null)
            {
                var props = Util.TempObject.MaterialPropertyBlock;
                Renderer.GetPropertyBlock(props);
                props.SetFloat(shaderProp_T, t);
                Renderer.SetPropertyBlock(props);
            }
        }

        void Update()
        {
            // With BlendSpeed 0.75, one cycle takes about 1.33 s.
            t += BlendSpeed * Time.deltaTime;
            if (t >= 1f)
            {
                // Any overshoot past 1 is dropped, so a new cycle always starts at exactly 0.
                t = 0;
                textureOffets[0] = textureOffets[1];
                setTextureOffset(shaderProp_Tex1, shaderProp_Tex1ST, textureOffets[0]);
                generateNewOffset(shaderProp_Tex2, shaderProp_Tex2ST, ref textureOffets[1]);
            }

            if (Renderer != null)
            {
                var props = Util.TempObject.MaterialPropertyBlock;
                Renderer.GetPropertyBlock(props);
                props.SetFloat(shaderProp_T, t);
                Renderer.SetPropertyBlock(props);
            }
        }

        private void generateNewOffset(int texProperty, int texSTProperty, ref Vector2 textureOffset)
        {
            // The clamp keeps the lower bound at or below the upper one; at 0.5 no candidate can
            // pass and the last one is used.
            MinDistance = Mathf.Clamp(MinDistance, 0f, 0.5f);

            Vector2 current = textureOffset;
            Vector2 next = Vector2.zero;
            // Tries up to three random offsets and takes the first whose distance from the current
            // one lies strictly between MinDistance and 1 - MinDistance, which is (0.1, 0.9) with
            // the default. If none passes, the third is used anyway.
            for (int i = 0; i < 3; ++i)
            {
                next = new Vector2(Random.Range(0f, 1f), Random.Range(0f, 1f));
                var distance = Vector2.Distance(current, next);
                if (distance > MinDistance && distance < (1 - MinDistance))
                {
                    break;
                }
            }
            textureOffset = next;

            setTextureOffset(texProperty, texSTProperty, textureOffset);
        }

        private void setTextureOffset(int texProperty, int texSTProperty, Vector2 textureOffset)
        {
            if (Renderer != null)
            {
                // An _ST vector packs the scale in xy and the offset in zw, so the material's
                // scale is read back to avoid overwriting it.
                var scale = Renderer.sharedMaterial.GetTextureScale(texProperty);
                var props = Util.TempObject.MaterialPropertyBlock;
                Renderer.GetPropertyBlock(props);
                props.SetVector(texSTProperty, new Vector4(scale.x, scale.y, textureOffset.x, textureOffset.y));
                Renderer.SetPropertyBlock(props);
            }
        }
    }
}
