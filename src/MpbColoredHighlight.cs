/*
 * Colors a renderer through a material property block. On each visibility change it shows or hides
 * the object as the base class does, takes a color from the UI data when a single known flag is
 * set, and then rewrites _Color, plus _MainTex when a texture is stored. Start and OnValidate
 * reapply the block, and SetTexture stores a texture that every later update applies.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class MpbColoredHighlight : Highlight
    {
        public Color Color = Color.white;

        public override void SetVisibleStyleFlag( HighlightStyleFlags highlightStyleFlags )
        {
            base.SetVisibleStyleFlag( highlightStyleFlags );

            // None only hides the object; the color and the block stay as they were.
            if ( EnumUtil.GetNumberOfBitsSet( highlightStyleFlags ) == 0 )
                return;

            switch ( highlightStyleFlags )
            {
            case HighlightStyleFlags.Actionable:
                Color = GameDatabase.Instance.uiData.ActionableHighlightColor;
                break;

            case HighlightStyleFlags.Burning:
                Color = GameDatabase.Instance.uiData.BurningHighlightColor;
                break;

            case HighlightStyleFlags.Casting:
                Color = GameDatabase.Instance.uiData.CastingHighlightColor;
                break;

            case HighlightStyleFlags.Selected:
                Color = GameDatabase.Instance.uiData.SelectedHighlightColor;
                break;

            case HighlightStyleFlags.Targetable:
                Color = GameDatabase.Instance.uiData.TargetableHighlightColor;
                break;

            // Combined flags such as Actionable|Burning, and any flag without a case, keep the
            // previous Color, but the block is still rewritten.
            case HighlightStyleFlags.Actionable | HighlightStyleFlags.Burning:
                break;
            }

            updateMaterialPropertyBlock();
        }

        override public Texture Texture { get { return texture; } }

        override public void SetTexture( Texture texture )
        {
            this.texture = texture;
            updateMaterialPropertyBlock();
        }

        public void Start() // Needed because OnValidate is called before Awake (The renderer might not be available)
        {
            updateMaterialPropertyBlock();
        }

        public void OnValidate()
        {
            if ( !isActiveAndEnabled )
                return;

            updateMaterialPropertyBlock();
        }

        void updateMaterialPropertyBlock()
        {
            var materialPropertyBlock = TempObject.MaterialPropertyBlock;
            // Cleared so that only _Color and an optional _MainTex reach the renderer. With no
            // stored texture, the material's own main texture shows.
            materialPropertyBlock.Clear(); // reset to defaults
            materialPropertyBlock.SetColor( "_Color", Color );

            if ( null != texture )
            {
                materialPropertyBlock.SetTexture( "_MainTex", texture );
            }

            GetComponent<Renderer>().SetPropertyBlock( materialPropertyBlock );
        }

        Texture texture;
    }
}
