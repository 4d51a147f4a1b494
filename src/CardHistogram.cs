/*
 * Tallies cards into a set of CardHistogramBar children: a totals bar, one bar per converted mana
 * cost and one per card type, and sizes itself next to a DraftPicksContainerResizer. Add and
 * Remove push the same signed count into the totals bar, the matching mana bar and at most one
 * type bar, while a CardList keeps the guids and counts for the whole histogram. Each AddToBar
 * call compares the bar's new count with MaxValue and raises it, and the MaxValue setter tells
 * every bar to rescale its segments. UpdateSafeArea returns early until Init has stored the
 * resizer, so Init has to be called first.
 */
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
public class CardHistogram : MonoBehaviour
{
  /// <summary>
  /// Starting scale for bar heights; Awake and Clear reset MaxValue to it, so a bar holding this
  /// many cards fills its full height.
  /// </summary>
  public float DefaultMaxValue = 40.0f;
  public RectTransform RectTransform;
  public LayoutElement LayoutElement;
  public float AspectRatioH = 0.8f;
  public float AspectRatioV = 0.8f;
  public float MaxRatioH = 0.3f;
  public float MaxRatioV = 0.3f;
  /// <summary>
  /// Bars indexed by converted mana cost minus one, with the last one collecting every higher cost.
  /// </summary>
  public CardHistogramBar[] ManaBars;
  public CardHistogramBar CreatureBar;
  public CardHistogramBar SpellBar;
  public CardHistogramBar EnchantmentBar;
  public CardHistogramBar ArtifactBar;
  public CardHistogramBar TotalsBar;
  public SpriteToggle ToggleH;
  public SpriteToggle ToggleV;
  public float TogglePadding = 10;
  private readonly CardList cardList = new CardList();
  public float BarPadding;

  public DraftPicksContainerResizer Resizer { get; private set; }
  public bool IsVertical { get; private set; }
  public SpriteToggle Toggle { get; private set; }
  public CardList CardList { get { return cardList; } }

  private float maxValue;
  /// <summary>
  /// The setter only notifies bars when the value really changes, so assigning the same maximum
  /// twice does not redraw anything.
  /// </summary>
  public float MaxValue {
    get { return maxValue; }
    set {
      if (maxValue != value) {
        maxValue = value;
        foreach (var bar in Bars) {
          bar.OnMaxValueChanged(maxValue);
        }
      }
    }
  }

  /// <summary>
  /// Every bar, ArtifactBar included, is yielded here, so each gets OnMaxValueChanged and
  /// re-sizes its segments when the shared maximum grows.
  /// </summary>
  private IEnumerable<CardHistogramBar> Bars {
    get {
      foreach (var manaBar in ManaBars) {
        yield return manaBar;
      }
      yield return CreatureBar;
      yield return SpellBar;
      yield return EnchantmentBar;
      yield return ArtifactBar;
      yield return TotalsBar;
    }
  }



  /// <summary>
  /// Shows only the toggle for the chosen orientation, sets its state, and calls onToggled once
  /// right away so the caller starts in step with histogramVisible.
  /// </summary>
  public void Init(DraftPicksContainerResizer resizer, bool isVertical, UnityAction<bool> onToggled, bool histogramVisible) {
    if (XDebug.Verify(resizer != null)) {
      Resizer = resizer;
    }
    IsVertical = isVertical;
    if (XDebug.Verify(ToggleV != null && ToggleH != null)) {
      if (isVertical) {
        Toggle = ToggleV;
        ToggleH.gameObject.SetActive(false);
      } else {
        Toggle = ToggleH;
        ToggleV.gameObject.SetActive(false);
      }
      Toggle.gameObject.SetActive(true);
      Toggle.IsOn = histogramVisible;
      if (onToggled != null) {
        Toggle.OnToggled.AddListener(onToggled);
        onToggled(histogramVisible);
      }
    }
  }

  /// <summary>
  /// Sets the field rather than the property, because no bar needs a rescale before any card is
  /// added.
  /// </summary>
  private void Awake() {
    maxValue = DefaultMaxValue;
  }

  public void Start() {
    if (XDebug.Verify(TotalsBar != null)) {
      TotalsBar.TooltipLabel = Localization.Get("Hist_Totals");
    }
    for (var i = 0; i < ManaBars.Length; i++) {
      if (XDebug.Verify(ManaBars[i] != null)) {
        // The last bar's label gets a plus sign; with 7 bars, index 6 reads "7+" because Add
        // clamps every cost above 7 into it.
        ManaBars[i].TooltipLabel = Localization.GetFormatted("Hist_ManaCost", i < ManaBars.Length - 1 ? (i + 1).ToString() : $"{i + 1}+");
      }
    }
    if (XDebug.Verify(CreatureBar != null)) {
      CreatureBar.TooltipLabel = Localization.Get("Hist_Creatures");
    }
    if (XDebug.Verify(SpellBar != null)) {
      SpellBar.TooltipLabel = Localization.Get("Hist_Spells");
    }
    if (XDebug.Verify(EnchantmentBar != null)) {
      EnchantmentBar.TooltipLabel = Localization.Get("Hist_Enchantments");
    }
    if (XDebug.Verify(ArtifactBar != null)) {
      ArtifactBar.TooltipLabel = Localization.Get("Hist_Artifacts");
    }
  }

  public void Clear() {
    // Resetting the field skips OnMaxValueChanged; the bars are emptied below, so there is nothing
    // left to rescale.
    maxValue = DefaultMaxValue;
    if (XDebug.Verify(TotalsBar != null)) {
      TotalsBar.Clear();
    }
    foreach (var bar in ManaBars) {
      bar.Clear();
    }
    if (XDebug.Verify(CreatureBar != null)) {
      CreatureBar.Clear();
    }
    if (XDebug.Verify(SpellBar != null)) {
      SpellBar.Clear();
    }
    if (XDebug.Verify(EnchantmentBar != null)) {
      EnchantmentBar.Clear();
    }
    if (XDebug.Verify(ArtifactBar != null)) {
      ArtifactBar.Clear();
    }
    cardList.Clear();
  }

  public void UpdateSafeArea(Margin safeAreaMargin) {
    if (!XDebug.Verify(Resizer != null && RectTransform != null && LayoutElement != null))
      return;

    // Vertical layout sizes the height from the width. For example, width 200 with AspectRatioV
    // 0.8 gives 160; if the resizer is 400 tall and MaxRatioV is 0.3, the cap of 120 wins.
    if (IsVertical) {
      var rectTransformWidth = RectTransform.rect.width;
      var barHeight = rectTransformWidth * AspectRatioV;

      var resizerHeight = Resizer.RectTransform.rect.height;
      // The cap only applies once the resizer is taller than 100, so a container that has not been
      // laid out yet does not shrink the bar to nearly nothing.
      if (resizerHeight > 100.0f) {
        barHeight = Mathf.Min(barHeight, resizerHeight * MaxRatioV);
      }

      RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, barHeight);
      LayoutElement.minHeight = barHeight;
      LayoutElement.minWidth = 0;

      // The resizer grows by the bar's size when the histogram is on and by nothing when off; Snap
      // applies the new sizes.
      Resizer.sizeDeltaOff = new Vector2(0, 0);
      Resizer.sizeDeltaOn = new Vector2(0, barHeight);
      Resizer.Snap();
    } else {
      var rectTransformHeight = RectTransform.rect.height;
      var barWidth = rectTransformHeight * AspectRatioH;

      var resizerWidth = Resizer.RectTransform.rect.width;
      if (resizerWidth > 100.0f) {
        barWidth = Mathf.Min(barWidth, resizerWidth * MaxRatioH);
      }

      RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, barWidth);
      LayoutElement.minHeight = 0;
      LayoutElement.minWidth = barWidth;

      Resizer.sizeDeltaOff = new Vector2(0, 0);
      Resizer.sizeDeltaOn = new Vector2(barWidth, 0);
      Resizer.Snap();
    }
  }

  public void Add(BaseEditorCard card) {
    // Path cards and entries with a zero count are left out of the histogram.
    if (XDebug.Verify(card.info != null) && card.info.Count > 0) {
      if (!card.IsPathCard) {
        Add(card.CardData, card.info.Count);
      }
    }
  }

  public void Add(CardData cardData, uint count) {
    if (!XDebug.Verify(cardData != null && count != 0)) return;
    AddToBar(TotalsBar, cardData, (int) count);

    // Costs below 1 go to the first bar and costs past the array go to the last: with 7 bars, cost
    // 0 goes to index 0, cost 3 to index 2, cost 10 to index 6.
    var manaBarIdx = XMath.Clamp(cardData.ConvertedManaCost, 1, ManaBars.Length) - 1;
    AddToBar(ManaBars[manaBarIdx], cardData, (int) count);

    // Card types not listed here only count in the totals and mana bars.
    switch (cardData.type) {
      case CardType.Creature:
        AddToBar(CreatureBar, cardData, (int) count);
        break;
      case CardType.Spell:
        AddToBar(SpellBar, cardData, (int) count);
        break;
      case CardType.LaneEnchantment:
        AddToBar(EnchantmentBar, cardData, (int) count);
        break;
      case CardType.Artifact:
        AddToBar(ArtifactBar, cardData, (int) count);
        break;
    }
    cardList.AddCard(cardData.guid, count);
  }

  public void Remove(CardData cardData, uint count) {
    if (!XDebug.Verify(cardData != null && count != 0)) return;
    // Removal reuses the add path with a negative count; each bar clamps the result so its Count
    // never drops below zero.
    var countInt = -(int) count;

    AddToBar(TotalsBar, cardData, countInt);
    var manaBarIdx = XMath.Clamp(cardData.ConvertedManaCost, 1, ManaBars.Length) - 1;
    AddToBar(ManaBars[manaBarIdx], cardData, countInt);

    switch (cardData.type) {
      case CardType.Creature:
        AddToBar(CreatureBar, cardData, countInt);
        break;
      case CardType.Spell:
        AddToBar(SpellBar, cardData, countInt);
        break;
      case CardType.LaneEnchantment:
        AddToBar(EnchantmentBar, cardData, countInt);
        break;
      case CardType.Artifact:
        AddToBar(ArtifactBar, cardData, countInt);
        break;
    }
    cardList.RemoveCard(cardData.guid, count);
  }

  private void AddToBar(CardHistogramBar bar, CardData cardData, int count) {
    bar.Add(cardData, count);
    // MaxValue only ever grows here, so removals keep the larger scale until Clear resets it.
    if (bar.Count > MaxValue) {
      MaxValue = bar.Count;
    }
  }
}
}
