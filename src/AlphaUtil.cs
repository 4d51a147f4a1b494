/*
 * Static helpers that change only the alpha of text, canvas groups and renderer colors. The
 * renderer variants read the renderer's MaterialPropertyBlock, change one property, and write the
 * block back. This keeps the block's other values and leaves the shared material unmodified.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public static class AlphaUtil
    {
        /// <summary>
        /// Property ids are resolved once, so each call skips the string lookup.
        /// </summary>
        public static readonly int ColorId = Shader.PropertyToID("_Color");
        public static readonly int GlobalMultiplierColorId = Shader.PropertyToID("_GlobalMultiplierColor");
        public static readonly int GlobalMultiplierAlphaId = Shader.PropertyToID("_GlobalMultiplierAlpha");
        
        public static void SetAlpha(this TMPro.TextMeshPro text, float alpha)
        {
            if (text != null)
            {
                text.alpha = alpha;
            }
        }
        
        public static void SetAlpha(CanvasGroup canvasGroup, float alpha)
        {
            canvasGroup.alpha = alpha;
        }
        
        public static void SetAlpha(Renderer renderer, float alpha)
        {
            setAlphaForColorProperty(renderer, ColorId, alpha);
        }
        
        public static void SetTypogenicAlphaNoOutlines(TypogenicText typogenicText, float alpha)
        {
            // Only the top-left corner color gets the new alpha; the other corner colors are left
            // as they are.
            var c = typogenicText.ColorTopLeft;
            c.a = alpha;
            typogenicText.ColorTopLeft = c;
        }

        public static void SetTypogenicMultiplierColorAlpha(MeshRenderer meshRenderer, float alpha)
        {
            setAlphaForColorProperty(meshRenderer, GlobalMultiplierColorId, alpha);
        }
        
        public static void SetTypogenicMultiplierAlpha(MeshRenderer meshRenderer, float alpha)
        {
            // The shared scratch block is first filled from the renderer, so the alpha float is
            // added alongside whatever the block already holds.
            var materialPropertyBlock = TempObject.MaterialPropertyBlock;                
            meshRenderer.GetPropertyBlock(materialPropertyBlock);
            materialPropertyBlock.SetFloat(GlobalMultiplierAlphaId, alpha);
            meshRenderer.SetPropertyBlock(materialPropertyBlock);
        }
        
        static void setAlphaForColorProperty(Renderer renderer, int propertyId, float alpha)
        {
            if (renderer == null) { return; }
            
            var materialPropertyBlock = TempObject.MaterialPropertyBlock;                
            renderer.GetPropertyBlock(materialPropertyBlock);
        
            Color c;
            var vec = materialPropertyBlock.GetVector(propertyId);
            // An all-zero vector is treated as "not set in the block", so the material color
            // becomes the starting point; a block color of transparent black is treated the same
            // way. For example, a material color of (1,0,0,1) with alpha 0.5 writes (1,0,0,0.5)
            // into the block.
            if (vec != Vector4.zero)
            {
                c = vec;
            }
            else
            {
                c = renderer.sharedMaterial.GetColor(propertyId);
            }
            
            c.a = alpha;
            materialPropertyBlock.SetColor(propertyId, c);
        
            renderer.SetPropertyBlock(materialPropertyBlock);
        }
    }
}
