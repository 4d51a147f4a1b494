/*
 * Draws one histogram column as stacked colored segments, one per mana type, whose heights are
 * each segment's share of the parent CardHistogram's MaxValue. Add keeps a running Count, splits
 * each card's count across the mana types it costs, creates segments from prefabs when first
 * needed, and then restacks them in UpdatePositions. Hovering shows a tooltip built from this
 * bar's CardList and the whole histogram's list.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using BrisaTec.Util;
using BrisaTec;

namespace BrisaTec.Ccg {
public class CardHistogramBar : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
  /// <summary>
  /// Set in Awake from this object's own RectTransform; segments are created as its children.
  /// </summary>
  private RectTransform Background;
  public CardHistogram CardHistogram;
  public int Count { get; private set; }
  public Text CountText;
  Dictionary<ManaType, ColorSegment> manaTypeToSegment = new Dictionary<ManaType, ColorSegment>();
  public CardHistogramTooltipBase TooltipPrefab;
  public string TooltipLabel { get; set; }

  /// <summary>
  /// Guids and counts of the cards in this bar only, passed to the tooltip.
  /// </summary>
  private CardList cardList = new CardList();

  public CardList CardList { get { return cardList; } }

  void Awake() {
    // This component's control obj/transform is the background
    Background = GetComponent<RectTransform>();
  }

  void Start() {
    if (Count <= 0) {
      if (XDebug.Verify(CountText != null)) {
        CountText.gameObject.SetActive(false);
      }
    }
  }

  public void Clear() {
    foreach (var i in manaTypeToSegment) {
      if (XDebug.Verify(i.Value != null && i.Value.Segment != null)) {
        Destroy(i.Value.Segment.gameObject);
      }
    }
    manaTypeToSegment.Clear();
    Count = 0;
    CountText.gameObject.SetActive(false);
    cardList.Clear();
  }

  public void Add(CardData cardData, int count) {
    // An amount that would push Count below zero is cut to remove exactly what is left, and a bar
    // that is already empty is left unchanged.
    if (!XDebug.Verify(Count + count >= 0)) {
      count = -Count;
      if (count == 0)
        return;
    }
    Count += count;

    if (XDebug.Verify(CountText != null)) {
      CountText.gameObject.SetActive(Count > 0);
      CountText.text = Count.ToString();
    }

    // Counts the mana types, out of indices 0 to 5, that this card costs.
    var costsCount = 0;
    for (var i = 0; i < 6; i++) {
      if (cardData.GetCost(i) > 0) costsCount++;
    }

    for (var i = 0; i < 6; i++) {
      if (cardData.GetCost(i) > 0) {
        // increment whole amount if only one value, otherwise split between mana groups
        increment((ManaType)i, (costsCount > 0 ? 1.0f / costsCount : 1.0f) * count);
      }
    }
    // The Clear segment only grows for cards with no colored cost; a card with no cost at all
    // raises Count but adds no segment.
    if (costsCount == 0 && cardData.GetCost((int)ManaType.Clear) > 0) {
      increment(ManaType.Clear, count);
    }

    UpdatePositions();

    if (count > 0) {
      cardList.AddCard(cardData.guid, (uint)count);
    } else {
      cardList.RemoveCard(cardData.guid, (uint)-count);
    }
  }

  private void increment(ManaType manaType, float count) {
    // Create new segment if it doesn't exist
    ColorSegment segment;
    if (!manaTypeToSegment.TryGetValue(manaType, out segment)) {
      var prefabs = GameDatabase.Instance.prefabs.CardHistogramColorSegments;
      if (XDebug.Verify(prefabs.IsValidIdx((int)manaType))) {
        var prefab = prefabs[(int)manaType];
        // create back->front; Clear segment gets sorted to floor
        var seg = Instantiate(prefab, Background, false);
        if (manaType == ManaType.Clear) {
          seg.SetAsFirstSibling();
        }
        segment = new ColorSegment(seg);
        manaTypeToSegment[manaType] = segment;
      }
    }
    segment.Count += (float)count;

    // Update the bar (deferring positions updates to a final pass)
    var backgroundWidth = Background.rect.width;
    var backgroundHeight = Background.rect.height - (CountText != null ? CountText.GetComponent<RectTransform>().rect.width : 0);
    // Add calls UpdatePositions afterwards, which sets every size again using the full background
    // height.
    segment.Segment.sizeDelta = new Vector2(backgroundWidth - CardHistogram.BarPadding, Mathf.Clamp01(segment.Count / this.CardHistogram.MaxValue) * backgroundHeight);
  }

  public void OnMaxValueChanged(float newMaxValue) {
    // Update the bar (deferring positions updates to a final pass)
    var backgroundWidth = Background.rect.width;
    var backgroundHeight = Background.rect.height;
    foreach (var segment in manaTypeToSegment.Values) {
      segment.Segment.sizeDelta = new Vector2(backgroundWidth - CardHistogram.BarPadding, Mathf.Clamp01(segment.Count / this.CardHistogram.MaxValue) * backgroundHeight);
    }
    UpdatePositions();
  }

  // Heights of segments will be dynamic based on relative proportion of counts to the total bar height
  // We're updating positions in a separate pass as they need to be updated each time a new segment is added
  private void UpdatePositions() {
    // Running stack height: with MaxValue 40 and a 200 tall background, segments of 10 and 4 cards
    // get heights 50 and 20 at y 0 and 50, and Clear would start at 70.
    float c = 0;

    // Color Order: Order is based on the ManaTypes, so we'll just iterate in that order
    for (var i = 0; i < 6; i++) {
      ColorSegment segment;
      if (manaTypeToSegment.TryGetValue((ManaType)i, out segment)) {
        segment.Segment.anchoredPosition = new Vector2(0, c);
        segment.Segment.sizeDelta = new Vector2(Background.rect.width - CardHistogram.BarPadding, Mathf.Clamp01(segment.Count / this.CardHistogram.MaxValue) * Background.rect.height);
        c += segment.Segment.sizeDelta.y;
      }
    }
    // And Clear last
    ColorSegment clear;
    // Clear sits at the top of the stack, after all colored segments.
    if (manaTypeToSegment.TryGetValue(ManaType.Clear, out clear)) {
      clear.Segment.anchoredPosition = new Vector2(0, c);
      clear.Segment.sizeDelta = new Vector2(Background.rect.width - CardHistogram.BarPadding, Mathf.Clamp01(clear.Count / this.CardHistogram.MaxValue) * Background.rect.height);
      c += clear.Segment.sizeDelta.y;
    }
  }

  public void OnRectTransformDimensionsChange() {
    // Unity can raise this before Awake has set Background, so the guard skips that call.
    if (Background != null) {
      UpdatePositions();
    }
  }

  class ColorSegment {
    public ColorSegment(RectTransform segment) {
      Segment = segment;
    }
    public RectTransform Segment;
    public float Count;
  }

  public void OnPointerEnter(PointerEventData eventData) {
    if (XDebug.Verify(CardHistogram != null && TooltipPrefab != null)) {
      var barX = 0.0f;
      var rt = GetComponent<RectTransform>();
      if (XDebug.Verify(rt != null)) {
        // Starts from the bar's left edge and then shifts left by half the tooltip's width, so the
        // tooltip's right half lines up with the bar.
        barX = barX - rt.rect.width / 2.0f;
      }
      barX = barX + CardHistogramTooltipBase.XBias;

      // align tooltip with bar
      barX -= CardHistogramTooltipBase.CalculateWidth(TooltipPrefab, CardHistogram.CardList, cardList) / 2.0f;

      var tooltipPos = new Vector3(barX, 0, -1);
      // The tooltip is keyed to the parent object, and OnPointerExit hides it through that same
      // object.
      TooltipManager<UITooltip>.ShowTooltip(gameObject.transform.parent.gameObject, tooltipPos, TooltipPrefab, t => {
        var localCheck = t as CardHistogramTooltipBase;
        if (XDebug.Verify(localCheck != null)) {
          localCheck.Init(CardHistogram.CardList, cardList, TooltipLabel);
        }
        return true;
      });
    }
  }

  public void OnPointerExit(PointerEventData eventData) {
    if (CardHistogram != null) {
      TooltipManager<UITooltip>.HideTooltip(gameObject.transform.parent.gameObject);
    }
  }
}
}
