/*
 * Sets a reward portrait by loading its texture at default quality and writing it into the art
 * renderer's material property block as the main texture.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class RewardsControllerPortrait : MonoBehaviour
    {
        public Renderer Art;

        public void SetPortrait(GUID portraitguid)
        {
            var portratiTex = CardUtil.LoadTexture(portraitguid, ArtTextureQuality.Default);
            if (XDebug.Verify(portratiTex != null))
            {
                this.SetArtTexture(portratiTex);
            }
        }

        public void SetArtTexture(Texture texture)
        {
            if (XDebug.Verify(Art != null))
            {
                var block = BrisaTec.Util.TempObject.MaterialPropertyBlock;
                // The current block is read first so that other per-renderer properties stay set.
                Art.GetPropertyBlock(block);

                block.SetTexture("_MainTex", texture);
                Art.SetPropertyBlock(block);
            }
        }
    }
}
