/*
 * Lists modifier labels as stacked text rows and can expand to show a rendered card image when a
 * linked row is clicked. Init writes the first entry into the existing Text label, clones that
 * label for each later entry one row-height lower, then places the card and relic images below the
 * last row and hides them and the footer. A row click chooses the relic or card image, reuses a
 * cached card instance and starts one render coroutine, whose callback grows the LayoutElement to
 * fit and shows the footer; the footer's click shrinks back. CalculateHeight sets bottomMargin and
 * SetPositionAndHeight sets closedHeight, so both should run before any row is clicked.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class CardTooltipModifiers : MonoBehaviour, ICardTooltip
    {
        [SerializeField] public TMP_Text Title;

        [SerializeField] public TMP_Text Text;

        [SerializeField] public LayoutElement LayoutElement;

        [SerializeField] public RawImage Card;

        [SerializeField] public RawImage RelicCard;

        [SerializeField] public Button Footer;

        /// <summary>
        /// orange and blue sit at indexes 1 and 2 of colors, the palette that setText hands to the
        /// markup conversion.
        /// </summary>
        public static Color orange = new Color32(242, 128, 0, 255);
        public static Color blue = new Color32(0, 137, 215, 255);
        public static Color[] colors =
        {
            Color.black, orange, blue, BaseCard.textgray, BaseCard.linkgray, BaseCard.glyphsgray
        };

        CardTooltipCollection tooltipCollection;
        /// <summary>
        /// Each entry pairs a markup label with the GUID of the card it links to; GUID.Invalid
        /// leaves the row unclickable.
        /// </summary>
        List<BrisaTec.Util.STuple<string, BrisaTec.GUID>> modifiers; // label, guid
        /// <summary>
        /// GUID of the last clicked card; renderCompleteCallback and onClose look its data up again
        /// to choose between the relic and card images.
        /// </summary>
        BrisaTec.GUID curguid;
        BaseCard curcard;
        /// <summary>
        /// Cached card instances: curcard for regular cards, curcardex for full-art cards,
        /// curreliccard for path cards; each is created on first use and re-initialized on every
        /// later click.
        /// </summary>
        BaseCard curcardex;
        BaseCard curreliccard;
        /// <summary>
        /// Passed by ref to SafeStartSingleCoroutine so a new click's render replaces one still
        /// running.
        /// </summary>
        Coroutine renderCardCoroutine;

        /// <summary>
        /// Taken from the text's top offset in CalculateHeight and added below the shown image when
        /// expanding.
        /// </summary>
        float bottomMargin;
        /// <summary>
        /// Height given by SetPositionAndHeight, restored by onClose.
        /// </summary>
        float closedHeight;

        public void Init(CardTooltipCollection tooltipCollection, string title, List<BrisaTec.Util.STuple<string, BrisaTec.GUID>> modifiers)
        {
            this.tooltipCollection = tooltipCollection;

            // A null or empty title leaves the Title label's existing text.
            if (!string.IsNullOrEmpty(title))
            {
                if (XDebug.Verify(Title != null))
                {
                    Title.text = title;
                }
            }

            this.modifiers = modifiers;
            if (XDebug.Verify(Text != null))
            {
                // With no entries the single label is cleared, no clones are made and the images
                // keep their positions.
                if (modifiers == null || modifiers.Count == 0)
                {
                    Text.text = "";
                }
                else
                {
                    /// first item
                    setText(tooltipCollection, Text, modifiers[0]);
                    RectTransform rt = Text.GetComponent<RectTransform>();
                    // Example: first row at y -40 with height 30 puts the second row at -70, the
                    // third at -100, and the images at -130.
                    float ypos = rt.anchoredPosition.y;
                    float height = rt.rect.height;
                    /// additional items
                    for (int ii = 1; ii < modifiers.Count; ++ii)
                    {
                        ypos -= height;
                        // The clone shares the parent and copies the label's components, including
                        // the XUIEventHandler that setText looks for.
                        var instance = Instantiate(Text, Text.transform.parent);
                        setText(tooltipCollection, instance, modifiers[ii]);
                        rt = instance.GetComponent<RectTransform>();
                        if (XDebug.Verify(rt != null))
                        {
                            rt.anchoredPosition = new Vector2(0, ypos);
                        }
                    }
                    
                    /// reposition card/relic/footer
                    if (XDebug.Verify(Card != null))
                    {
                        rt = Card.GetComponent<RectTransform>();
                        rt.anchoredPosition = new Vector2(0, ypos - height);
                    }

                    if (XDebug.Verify(RelicCard != null))
                    {
                        rt = RelicCard.GetComponent<RectTransform>();
                        rt.anchoredPosition = new Vector2(0, ypos - height);
                    }
                }
            }

            if (XDebug.Verify(Card != null))
            {
                // Images and footer start hidden whatever the entry count; a row click shows them.
                MonoBehaviourUtil.SetGameObjectActive(Card, false);
            }
            if (XDebug.Verify(RelicCard != null))
            {
                MonoBehaviourUtil.SetGameObjectActive(RelicCard, false);
            }
            if (XDebug.Verify(Footer != null))
            {
                MonoBehaviourUtil.SetGameObjectActive(Footer, false);
                // Clearing listeners first keeps repeated Init calls from adding onClose more than
                // once.
                Footer.onClick.RemoveAllListeners();
                Footer.onClick.AddListener(onClose);
            }
        }

        void setText(CardTooltipCollection tooltipCollection, TMP_Text label, STuple<string, GUID> item)
        {
            if (!XDebug.Verify(tooltipCollection != null && label != null && item.Item1 != null))
            {
                return;
            }

            label.text = Localization.ConvertTypogenicMarkupToTextMeshProMarkup(item.Item1, colors, false, true);
            // Rows ignore raycasts unless they link to a card and the collection is in full zoom.
            label.raycastTarget = false;
            if (item.Item2 != BrisaTec.GUID.Invalid && tooltipCollection.IsFullZoom)
            {
                label.raycastTarget = true;
                XUIEventHandler ev = label.transform.GetComponent<XUIEventHandler>();
                if (XDebug.Verify(ev != null))
                {
                    var tuple = item;
                    // The closure keeps this row's GUID, so each label opens its own card.
                    ev.OnClick = () => { onClickModifier(tuple.Item2); };
                }
            }
        }

        void onClickModifier(BrisaTec.GUID guid)
        {
            // Path cards render into RelicCard and other cards into Card; the other image is
            // hidden first so only one shows at a time.
            var data = CardDatabase.Instance.GetCardData(guid);
            if (!XDebug.Verify(data != null))
            {
                return;
            }

            RawImage image;
            BaseCard card;

            if (data.UsePathCard)
            {
                if (Card.gameObject.activeSelf)
                {
                    MonoBehaviourUtil.SetGameObjectActive(Card, false);
                }
                // Clicking the relic already shown does nothing; this check compares the cached
                // instance's own GUID rather than curguid.
                if (curreliccard != null && RelicCard.gameObject.activeSelf && curreliccard.CardData.guid == guid)
                {
                    return;
                }

                if (curreliccard == null)
                {
                    curreliccard = CardTooltip.instantiateCard(data);
                }

                image = RelicCard;
                card = curreliccard;
            }
            else
            {
                if (RelicCard.gameObject.activeSelf)
                {
                    MonoBehaviourUtil.SetGameObjectActive(RelicCard, false);
                }
                // Clicking the card already shown in Card does nothing.
                if (Card.gameObject.activeSelf && curguid == guid)
                {
                    return;
                }
                // Full-art and regular cards keep separate cached instances.
                if (data.IsFullArt)
                {
                    if (curcardex == null)
                    {
                        curcardex = CardTooltip.instantiateCard(data);
                    }
                    card = curcardex;
                }
                else
                {
                    if (curcard == null)
                    {
                        curcard = CardTooltip.instantiateCard(data);
                    }
                    card = curcard;
                }

                image = Card;
            }

            // Set before rendering starts because the completion callback reads it.
            curguid = guid;
            CardTooltip.initCard(transform, card, data);
            // Rendering finishes in renderCompleteCallback.
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref renderCardCoroutine, CardTooltip.renderCard(image, card, renderCompleteCallback));
        }

        void renderCompleteCallback(Texture generatedTexture)
        {
            // Re-reads the data for curguid, so it reflects the most recent click.
            var data = CardDatabase.Instance.GetCardData(curguid);
            if (!XDebug.Verify(data != null))
            {
                return;
            }

            bool wasActive;
            RectTransform rt;
            float height;

            if (data.UsePathCard)
            {
                if (!XDebug.Verify(RelicCard != null))
                    return;
                /// activate card + footer and calculate element height
                wasActive = RelicCard.gameObject.activeSelf;
                MonoBehaviourUtil.SetGameObjectActive(RelicCard, true);
                if (XDebug.Verify(LayoutElement != null))
                {
                    rt = RelicCard.GetComponent<RectTransform>();
                    // Expanded height reaches from the top to below the image. Example: image at y
                    // -130, 200 tall, bottomMargin 10 gives 130 + 200 + 10 = 340.
                    height = XMath.Abs(rt.anchoredPosition.y) + rt.rect.height + bottomMargin;
                    LayoutElement.preferredHeight = LayoutElement.minHeight = height;
                }
            }
            else
            {
                if (!XDebug.Verify(Card != null))
                    return;
                /// activate card + footer and calculate element height
                wasActive = Card.gameObject.activeSelf;
                MonoBehaviourUtil.SetGameObjectActive(Card, true);
                if (XDebug.Verify(LayoutElement != null))
                {
                    rt = Card.GetComponent<RectTransform>();
                    height = XMath.Abs(rt.anchoredPosition.y) + rt.rect.height + bottomMargin;
                    LayoutElement.preferredHeight = LayoutElement.minHeight = height;
                }
            }

            if (XDebug.Verify(Footer != null))
            {
                MonoBehaviourUtil.SetGameObjectActive(Footer, true);
            }

            // The collection is resized only when the image goes from hidden to shown; swapping
            // cards inside an already open image sets the new height without calling Resize.
            if (XDebug.Verify(tooltipCollection != null) && !wasActive)
            {
                tooltipCollection.Resize();
            }
        }

        void onClose()
        {
            // Which image to hide depends on the data for curguid, the last clicked card.
            var data = CardDatabase.Instance.GetCardData(curguid);
            if (!XDebug.Verify(data != null))
            {
                return;
            }

            if (data.UsePathCard)
            {
                if (!XDebug.Verify(RelicCard != null))
                    return;
                if (XDebug.Verify(LayoutElement != null))
                {
                    RectTransform r = RelicCard.GetComponent<RectTransform>();
                    // Returns to the height recorded by SetPositionAndHeight.
                    LayoutElement.preferredHeight = LayoutElement.minHeight = closedHeight;
                }
                MonoBehaviourUtil.SetGameObjectActive(RelicCard, false);
            }
            else
            {
                if (!XDebug.Verify(Card != null))
                    return;

                if (XDebug.Verify(LayoutElement != null))
                {
                    RectTransform r = Card.GetComponent<RectTransform>();
                    LayoutElement.preferredHeight = LayoutElement.minHeight = closedHeight;
                }
                MonoBehaviourUtil.SetGameObjectActive(Card, false);
            }

            if (XDebug.Verify(Footer != null))
            {
                MonoBehaviourUtil.SetGameObjectActive(Footer, false);
            }

            if (XDebug.Verify(tooltipCollection != null))
            {
                // Unlike the expand path, closing always asks the collection to resize.
                tooltipCollection.Resize();
            }
        }

        /// <summary>
        /// Height is the text's top offset plus bottomMargin plus one row height for each entry
        /// after the first; returns 0 when Text is missing. Example: text at y -40, offsetMax.y -10
        /// gives bottomMargin 10 and 50, and three rows of 30 add 60 for 110.
        /// </summary>
        public float CalculateHeight(float width)
        {
            float height = 0.0f;

            if (Text != null)
            {
                float titleHeight = GetComponent<RectTransform>().rect.height;
                RectTransform textrt = Text.GetComponent<RectTransform>();
                // Also records bottomMargin for later use by renderCompleteCallback.
                bottomMargin = XMath.Abs(textrt.offsetMax.y);
                float textOffsetY = XMath.Abs(textrt.anchoredPosition.y) + bottomMargin;
                float imagePaddingX = XMath.Abs(textrt.offsetMin.x) + XMath.Abs(textrt.offsetMax.x);
                height += textOffsetY;

                width = XMath.Max(width - imagePaddingX, 100);
                float textHeight = textrt.rect.height;
                // Zero or one entry adds nothing; a null list counts as zero.
                height += XMath.Max(0, modifiers != null ? modifiers.Count - 1 : 0) * textHeight;
            }

            return height;
        }

        public void SetPositionAndHeight(float ypos, float height)
        {
            if (XDebug.Verify(LayoutElement != null))
            {
                // Both preferred and min height are set so the layout cannot squeeze the row.
                LayoutElement.preferredHeight = LayoutElement.minHeight = height;
            }

            // Kept so onClose can shrink back to this height after an image was shown.
            closedHeight = height;
            RectTransform rt = GetComponent<RectTransform>();
            if (XDebug.Verify(rt != null))
            {
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
                // ypos counts downward from the top, so it is negated for localPosition.
                rt.localPosition = new Vector2(rt.localPosition.x, -ypos);
            }
        }

        public void Destroy()
        {
            // Removes the whole tooltip game object, including any cloned rows under it.
            GameObject.Destroy(gameObject);
        }
    }
}
