/*
 * Builds tooltips of two kinds. One is a text tooltip with a title, a body converted from markup
 * to TextMeshPro using a fixed color palette, and an optional icon column. The ability overload
 * formats the ability's localized tooltip with its evaluated parameter values before calling the
 * plain Init. CalculateHeight reads the gutter flag and text that Init set, so it must run after
 * Init. SetPositionAndHeight then applies the result. The static helpers create and prepare a
 * display-only card and render its face into a RawImage, as CardTooltipCard uses them.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
  public class CardTooltip : MonoBehaviour, ICardTooltip {
    public UnityEngine.UI.LayoutElement LayoutElement;
    public TMPro.TMP_Text Title;
    public TMPro.TMP_Text Text;
    public UnityEngine.RectTransform IconPanel;
    public UnityEngine.RectTransform TextPanel;
    public UnityEngine.UI.Image Icon;

    public static Color orange = new Color32(237, 147, 0, 255);

    /// <summary>
    /// Passed as the palette to the markup conversion in Init, in this order.
    /// </summary>
    public static Color[] colors = { Color.black, orange, Color.white, BaseCard.textgray, BaseCard.linkgray, BaseCard.glyphsgray };

    /// <summary>
    /// Set by Init and read by CalculateHeight to decide whether the icon column takes up width.
    /// </summary>
    bool hasGutter;

    public void Init(string title, string text, Sprite icon, bool iconGutter = true) {
      // An empty title leaves whatever text Title already shows.
      if (!string.IsNullOrEmpty(title)) {
        if (XDebug.Verify(Title != null)) {
          Title.text = title;
        }
      }

      if (XDebug.Verify(Text != null)) {
        Text.text = Localization.ConvertTypogenicMarkupToTextMeshProMarkup(text, colors);
      }

      hasGutter = iconGutter;

      if (IconPanel != null) {
        // With a gutter the panel stays and keeps its column, and the icon is hidden only when no
        // sprite is given; without one, the whole panel is hidden.
        if (hasGutter) {
          if (Icon != null) {
            if (icon != null) {
              Icon.SetGameObjectActive(true);
              Icon.sprite = icon;
            } else {
              Icon.SetGameObjectActive(false);
            }
          }
        } else {
          XDebug.Verify(icon == null);
          IconPanel.gameObject.SetActive(false);
        }
      }
    }

    public void Init(SCardAbility ability, bool iconGutter = true) {
      var titleStringBuilder = new StringBuilder();
      CardAbilities.BuildAbilityName(titleStringBuilder, ability);
      string title = titleStringBuilder.ToString();

      string text = Localization.Get(ability.Data.tooltip);

      if (!string.IsNullOrEmpty(text)) {
        // Evaluation uses a default context carrying a clone of the ability, not the ability
        // passed in.
        SActivationContext evalContext = default(SActivationContext);
        evalContext.Ability = ability.Clone(false);

        var values = new object[ability.Values.Length];
        for (int i = 0; i < ability.Values.Length; ++i) {
          try {
            /* Param evaluation must not be destructive to the activation context. */
            values[i] = ability.Values[i].EvaluateLong(ref evalContext);
          } catch {
            // A value whose evaluation throws becomes an empty string, so its placeholder renders
            // blank instead of aborting the tooltip.
            values[i] = string.Empty;
          }
        }
        // For example, "Deal {0} damage" with values [3] becomes "Deal 3 damage".
        text = string.Format(text, values);
      }

      Init(title, text, CardAbilities.GetAbilityIcon(ability.Data), iconGutter);
    }

    // Returns the height of all the nested elements
    public float CalculateHeight(float width) {
      // Zero padding and spacing are used when there is no HorizontalLayoutGroup.
      var padding = new RectOffset(0, 0, 0, 0);
      float spacing = 0;

      var layout = GetComponent<HorizontalLayoutGroup>();
      if (layout != null) {
        padding = layout.padding;
        spacing = layout.spacing;
      }

      float height = 0;

      if (hasGutter && IconPanel != null) {
        var iconLayout = IconPanel.GetComponent<LayoutElement>();
        if (iconLayout != null) {
          // Example: width 400, icon 60 and spacing 10 leave 330.
          width -= iconLayout.preferredWidth + spacing;
        }
      }

      if (Text != null) {
        var textRect = Text.GetComponent<RectTransform>();

        float textVertMargin = textRect.offsetMin.y.Abs() + textRect.offsetMax.y.Abs();
        // Continuing: offsets of 5 and 5 plus padding of 10 and 10 give 30, leaving 300 after the
        // next step.
        float textHorzMargin = textRect.offsetMin.x.Abs() + textRect.offsetMax.x.Abs() + padding.left + padding.right;

        height += textVertMargin;
        // The text width never drops below 100.
        width = XMath.Max(width - textHorzMargin, 100);

        if (TextPanel != null) {
          var panelLayout = TextPanel.GetComponent<LayoutElement>();
          if (panelLayout != null) {
            // Pins the panel to the measured width so the laid-out text wraps the same way it was
            // measured.
            panelLayout.minWidth = panelLayout.preferredWidth = width;
          }
        }

        // The height is unbounded, so this returns the full wrapped text height.
        var preferred = Text.GetPreferredValues(width, float.MaxValue);
        height += preferred.y;
      }

      // Returns 0 when there is no Text.
      return height;
    }

    public void SetPositionAndHeight(float ypos, float height) {
      if (XDebug.Verify(LayoutElement != null)) {
        // Setting both min and preferred keeps the layout from shrinking the tooltip.
        LayoutElement.preferredHeight = LayoutElement.minHeight = height;
      }
      var rect = GetComponent<RectTransform>();
      if (XDebug.Verify(rect != null)) {
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        // ypos counts downward, while local y grows upward.
        rect.localPosition = new Vector2(rect.localPosition.x, -ypos);
      }
    }

    public void Destroy() {
      GameObject.Destroy(gameObject);
    }

    static public BaseCard instantiateCard(CardData cardData) {
      if (cardData.UsePathCard) {
        return PathCard.Instantiate();
      }

      return Card.Instantiate(cardData);
    }

    static public void initCard(Transform parent, BaseCard baseCard, CardData carddata) {
      var card = baseCard as Card;
      baseCard.transform.SetParent(parent);
      // Uses an invalid id and no flags, since this card only exists for display.
      baseCard.Init(IID.Invalid, carddata, 0, CardFlags.None, false);
      if (card != null) {
        uint bits = 0xFFFF;
        // The same mask serves as the revealed and revealed-stealth bits; no icon, entity or zone
        // change.
        card.SetReveal(revealed: bits, revealedStealth: bits, showIcon: false, entity: null, zone: CardTracker.TrackedZone.NoChange);
        card.BurnState = carddata.IsBurnable ? BurnState.Available : BurnState.Unburnable;
      }
      baseCard.CardFlags = CardFlags.None;
      baseCard.Setup(null);
      baseCard.SetDisplayOnly(null);
      baseCard.SetPrestigeShowText(BaseCard.PrestigeShowTextOption.Show);
      // The face stays disabled until renderCard turns it on.
      baseCard.IsFaceDisabled = true;
      baseCard.UpdateFaceActive();
      if (card != null) {
        if (card.CardType == CardType.Creature) {
          // Variable stats show "*" instead of a number.
          card.SetAttackText(carddata.VariableAttack ? "*" : carddata.attack.ToString());
          card.SetHealthText(carddata.VariableHealth ? "*" : carddata.health.ToString());
        }
        card.SetManaCostText(carddata.VariableCost ? "*" : carddata.ClearCost.ToString());
      }
    }

    static public IEnumerator renderCard(UnityEngine.UI.RawImage image, BaseCard card, Action<Texture> callback = null) {
      // FaceImposter is checked only after the frame wait, since it may not exist during
      // a scene's first frame.
      if (!XDebug.Verify(card != null)) yield break;
      // If we call this during the first frame of a scene, FaceImposter will have not been set up yet.
      yield return new WaitForEndOfFrame();

      // Check for ressurection. Let the user move on.
      if (image == null || card == null || card.gameObject == null) yield break;

      // Undoes initCard's disable right before the screen-space imposter is requested.
      card.IsFaceDisabled = false;
      card.EnableFaceImposter(enable: true, mode: BaseCard.ImposterRenderMode.ScreenSpace);
      Texture albedoMap = null;
      if (XDebug.Verify(card.FaceImposter != null && card.FaceImposter.material != null && card.FaceImposter.material.mainTexture != null)) {
        albedoMap = card.FaceImposter.material.mainTexture;
        image.texture = albedoMap;
        image.enabled = true;
        // Once the image shows the texture, the card object is hidden.
        card.gameObject.SetActive(false);
      }

      if (callback == null) yield break;
      // Receives null when the imposter texture was not available.
      callback(albedoMap);
    }
  }
}
