/*
 * Writes Value to one colour property of this object's renderer through a MaterialPropertyBlock,
 * only when it differs from the last value written, leaving the shared material unchanged.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class AnimateMaterialPropertyColor : MonoBehaviour
    {
        public string ShaderProperty;
        public Color Value;

        Renderer myRenderer;
        int shaderPropertyId;
        /// <summary>
        /// Starts with negative components so that an ordinary first Value differs and is written.
        /// </summary>
        Color lastValue = new Color(-1, -1, -1);

        protected virtual void Awake()
        {
            myRenderer = GetComponent<Renderer>();
            shaderPropertyId = Shader.PropertyToID(ShaderProperty);
        }

        public void Update()
        {
            if (lastValue != Value)
            {
                var props = BrisaTec.Util.TempObject.MaterialPropertyBlock;
                // The existing block is read first so that other properties already set on the
                // renderer are kept.
                myRenderer.GetPropertyBlock(props);
                props.SetColor(shaderPropertyId, Value);
                myRenderer.SetPropertyBlock(props);
                lastValue = Value;
            }
        }
    }
}
