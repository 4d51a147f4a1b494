/*
 * Shows a hover-sensitive icon for a player's path relic, with a card tooltip. Init binds the
 * player and the child Image and hides the icon; it must run before SetIcon, which needs both.
 * InitTooltipCard adopts a tooltip card once and calls SetIcon, which loads matching normal and
 * hover sprites and shows the icon only when both load. Pointer enter and exit swap between those
 * sprites and show or hide the tooltip for the player's current path card.
 */
using System;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
    public class PathIcon : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
        public Transform CardTooltipTarget = null;
        public Text Text = null;

        public const string SpriteSheetPath = "Sprites/pathicons";
        public const string NormalSuffix = "_normal";
        public const string HoverSuffix = "_hover";

        /// <summary>
        /// Read fresh from the player's current path on each access; null when the player, the path
        /// or a PathCard is missing. The tooltip shows this card, not tooltipPathCard.
        /// </summary>
        PathCard PathCard => (player != null && player.Path != null) ? player.Path.Card as PathCard : null;

        Player player = null;
        Image image = null;

        /// <summary>
        /// Null until Init has found an Image.
        /// </summary>
        public RectTransform PointerHitRect {
            get { return image?.rectTransform; }
        }

        Sprite normal;
        Sprite hover;
        PathCard tooltipPathCard = null;

        public void Init(Player player) {
            this.player = player;

            gameObject.SetActive(false);

            // The assignment sits inside the Verify argument, so image is set whether or not the
            // check passes.
            XDebug.Verify(
                (image = GetComponentInChildren<Image>()) != null
                );

            if (XDebug.Verify(Text != null)) {
                Text.text = "";
            }
        }

        public void InitTooltipCard(PathCard card) {
            if (!XDebug.Verify(CardTooltipTarget != null)) {
                return;
            }

            // Only the first non-null card given is adopted and reparented; later calls keep that
            // tooltip card and only refresh the icon.
            if (tooltipPathCard == null && card != null) {
                tooltipPathCard = card;
                // The adopted card is placed at the tooltip target's origin with identity rotation
                // and unit scale, then kept inactive.
                tooltipPathCard.transform.SetParent(CardTooltipTarget);
                tooltipPathCard.transform.localPosition = Vector3.zero;
                tooltipPathCard.transform.localRotation = Quaternion.identity;
                tooltipPathCard.transform.localScale = Vector3.one;

                tooltipPathCard.gameObject.SetActive(false);
            }

            // A null card is never adopted above and leaves the icon untouched.
            if (card != null) {
                SetIcon(card.CardGuid);
            }
        }

        /// <summary>
        /// Hides any tooltip the controller holds under this icon.
        /// </summary>
        public virtual void OnDestroy() {
            CardTooltipController.Hide(this);
        }

        /// <summary>
        /// Returns null when the relic has no data or no icon name. Otherwise it loads every
        /// sub-asset of the sprite sheet and takes the first whose name matches icon plus suffix,
        /// ignoring case: icon "X" with "_hover" matches "x_HOVER". The sheet is loaded again on
        /// each call.
        /// </summary>
        public static Sprite LoadIcon(GUID cardGuid, string suffix) {
            RelicData relicData = MTSingleton<CardDatabase>.Instance.Relics.GetRelicData(cardGuid);
            if (!XDebug.Verify(relicData != null) || string.IsNullOrEmpty(relicData.icon)) {
                return null;
            }

            Sprite icon = null;
            UnityEngine.Object[] spriteTextures = GlobalSingleton<AssetBundleLoader>.Instance.LoadAssetWithSubAssets(SpriteSheetPath);

            string spriteName = relicData.icon + suffix;
            Predicate<UnityEngine.Object> filter = (s) => {
                return (string.Compare(s.name, spriteName, true) == 0);
            };

            // The `as` cast gives null when the first name match is not a Sprite.
            icon = Array.Find(spriteTextures, filter) as Sprite;

            return icon;
        }

        public void SetIcon(GUID cardGuid) {
            // Invalid or default-relic cards hide the icon instead of loading sprites.
            if (!XDebug.Verify(player != null) || cardGuid == GUID.Invalid || MTSingleton<CardDatabase>.Instance.Relics.IsDefaultRelic(cardGuid)) {
                gameObject.SetActive(false);
                return;
            }

            normal = LoadIcon(cardGuid, NormalSuffix);
            hover = LoadIcon(cardGuid, HoverSuffix);

            // Both sprites are required because the pointer handlers swap between them.
            if (XDebug.Verify(normal != null && hover != null && image != null)) {
                image.sprite = normal;
                gameObject.SetActive(true);
            } else {
                gameObject.SetActive(false);
            }
        }

        private void ShowCardTooltip(bool show, bool delay = true, bool lerp = true) {
            // The tooltip is always hidden first, so a call with show false only hides it.
            CardTooltipController.Hide(this, lerp);

            PathCard pathCard = PathCard;
            if (show && pathCard != null) {
                if (delay) {
                    CardTooltipController.ShowDelayed(this, CardTooltipTarget, pathCard, false, null, true, true);
                } else {
                    CardTooltipController.Show(this, CardTooltipTarget, pathCard);
                }
            }
        }

        public void OnPointerEnter(PointerEventData eventData) {
            if (XDebug.Verify(image != null && hover != null)) {
                image.sprite = hover;
            }

            // Default relics get no tooltip, just as SetIcon shows no icon for them.
            if (PathCard != null && !MTSingleton<CardDatabase>.Instance.Relics.IsDefaultRelic(PathCard.CardGuid)) {
                ShowCardTooltip(true);
            }
        }

        public void OnPointerExit(PointerEventData eventData) {
            if (XDebug.Verify(image != null && normal != null)) {
                image.sprite = normal;
            }

            if (PathCard != null && !MTSingleton<CardDatabase>.Instance.Relics.IsDefaultRelic(PathCard.CardGuid)) {
                ShowCardTooltip(false);
            }
        }
    }

}
