/*
 * Panel that fills its background image with a card framing texture named by BackgroundFraming and
 * links a button to the configured patch-notes web page. The background is rebuilt on Start and on
 * each enable, but only when the framing name differs from the last one applied. Until the asset
 * bundle loader exists, it retries on each following frame. The panel owns a copied material,
 * which it destroys before replacing it and again on destroy.
 */
using BrisaTec.Util;

using Moona;

using System;

using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class PatchHighlights : XPanel
    {
        public string BackgroundFraming;
        public RawImage Background;
        public ProxyButton OpenFullPatchNotesLink;

        /// <summary>
        /// Copy of the image material, created here and destroyed through SafeDestroyMaterial.
        /// </summary>
        private Material BackgroundMaterialInstance;

        /// <summary>
        /// Last framing name handled. It starts null, so the first call with a non-null name always
        /// attempts a load.
        /// </summary>
        private string _backgroundFraming;

        #region Life Cycle

        protected override void Start()
        {
            base.Start();

            UpdateBackground();

            ProxyButton.VerifySetOpenUrl(OpenFullPatchNotesLink, () => SiteConfig.Instance.GetWebsiteUrl(GlobalSingleton<ClientController>.Instance.GameSettings.PatchHighlightUrl));
        }

        protected override void OnDestroy()
        {
            GameObjectUtil.SafeDestroyMaterial(ref BackgroundMaterialInstance);

            base.OnDestroy();
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            UpdateBackground();
        }

        #endregion

        private void UpdateBackground()
        {
            if (!GlobalSingleton<AssetBundleLoader>.IsInstantiated)
            {
                DoNextFrame(UpdateBackground);
                return;
            }

            // The name is recorded even when it resolves to no valid framing, so an unknown name
            // is not retried until BackgroundFraming changes.
            if (_backgroundFraming != BackgroundFraming)
            {
                _backgroundFraming = BackgroundFraming;

                var framingType = ArtDatabase.Instance.GetFramingGuidFromName(BackgroundFraming);
                if (framingType.IsValid)
                {
                    GameObjectUtil.SafeDestroyMaterial(ref BackgroundMaterialInstance);

                    Texture2D cardMaterialTexture = CardUtil.LoadTexture(framingType);

                    if (cardMaterialTexture != null)
                    {
                        Background.texture = cardMaterialTexture;

                        BackgroundMaterialInstance = UnityEngine.Object.Instantiate(Background.material);
                        ArtDatabase.Instance.SetMaterialOffsetScale(BackgroundMaterialInstance, cardMaterialTexture, framingType, GlobalSingleton<GameDatabase>.Instance.uiData.CardArtInverseAspectRatio);

                        Background.material = BackgroundMaterialInstance;
                    }
                    else
                    {
                        // When no texture loads, the material is cleared, which leaves the image
                        // on its default material.
                        Background.material = null;
                    }
                }
            }
        }
    }
}
