/*
 * Shows a card as an image tooltip. Init creates a card under this object, prepares it with
 * CardTooltip.initCard, and starts CardTooltip.renderCard, which copies the card face texture into
 * Image. Image stays disabled until rendering succeeds. The reported height is just the rect's
 * current height. On destruction, the texture held by Image is destroyed.
 */
using BrisaTec;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
  public class CardTooltipCard : MonoBehaviour, ICardTooltip {
    public RawImage Image;
    public LayoutElement LayoutElement;
    Coroutine renderCardCoroutine;

    public void Init(CardData carddata) {
      if (!XDebug.Verify(carddata != null && Image != null)) return;

      Image.enabled = false;

      var card = CardTooltip.instantiateCard(carddata);
      if (!XDebug.Verify(card != null)) return;

      CardTooltip.initCard(transform, card, carddata);

      // The coroutine handle is kept in renderCardCoroutine.
      MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref renderCardCoroutine, CardTooltip.renderCard(image: Image, card: card));
    }

    void OnDestroy() {
      // Destory the texture, since it was created outside of the Game Resources Manager
      if (Image != null && Image.texture != null) {
        GameObject.Destroy(Image.texture);
        Image.texture = null;
      }
    }

    // Calculates the card height, at the given width
    public float CalculateHeight(float width) {
      float height = 0;

      var rect = GetComponent<RectTransform>();
      if (rect != null) {
        // The width argument is not used; the rect's present height is returned.
        height += rect.rect.height;
      }

      return height;
    }


    public void SetPositionAndHeight(float ypos, float height) {
      if (XDebug.Verify(LayoutElement != null)) {
        LayoutElement.preferredHeight = LayoutElement.minHeight = height;
      }
      var rect = GetComponent<RectTransform>();
      if (XDebug.Verify(rect != null)) {
        // Unlike the text tooltip, the rect's size is left unchanged; only the layout height and y
        // move.
        rect.localPosition = new Vector2(rect.localPosition.x, -ypos);
      }
    }

    public void Destroy() {
      GameObject.Destroy(gameObject);
    }
  }
}
