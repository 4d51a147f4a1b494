using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
/// <summary>
/// A cost-curve column. Its segment logic matches CardHistogramBar, but it keeps no card list or
/// tooltip.
/// </summary>
public class CardHistogramCostCurveBar : MonoBehaviour
{
  public RectTransform Background;
  public CardHistogramCostCurve Curve { get; private set; }
  public int Count { get; private set; }
  public Text CountText;
  Dictionary<ManaType, ColorSegment> manaTypeToSegment = new Dictionary<ManaType, ColorSegment>();

  public void Init(CardHistogramCostCurve curve) {
    XDebug.Verify(curve != null);
    Curve = curve;
    // Clear drops any segments left from an earlier InitEntries call.
    Clear();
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
  }

  public void Add(CardData cardData, int count) {
    // A removal that would go below zero is clipped so the count ends at zero.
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

    // The count is shared evenly among the mana types the card has a cost in.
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
    if (costsCount == 0 && cardData.GetCost((int)ManaType.Clear) > 0) {
      increment(ManaType.Clear, count);
    }

    UpdatePositions();
  }

  private void increment(ManaType manaType, float count) {
    // Without a curve there is no MaxValue or padding to size against, so no segment is made.
    if (Curve == null) {
      return;
    }

    // Create new segment if it doesn't exist
    ColorSegment segment;
    // If the prefab index is not valid, segment stays null and the next line will fail.
    if (!manaTypeToSegment.TryGetValue(manaType, out segment)) {
      var prefabs = GameDatabase.Instance.prefabs.CardHistogramColorSegments;
      if (XDebug.Verify(prefabs.IsValidIdx((int)manaType))) {
        var prefab = prefabs[(int)manaType];
        // create back->front; Clear segment gets sorted to floor
        var seg = Instantiate(prefab, Background, false);
        // Clear is moved to the first sibling so it draws behind the coloured segments.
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
    // A height of MaxValue 0 gives a division by zero that Clamp01 cannot make sensible, so
    // MaxValue has to be positive.
    segment.Segment.sizeDelta = new Vector2(backgroundWidth - Curve.BarPadding, Mathf.Clamp01(segment.Count / this.Curve.MaxValue) * backgroundHeight);
  }

  public void OnMaxValueChanged(float newMaxValue) {
    // Update the bar (deferring positions updates to a final pass)
    var backgroundWidth = Background.rect.width;
    var backgroundHeight = Background.rect.height;
    foreach (var segment in manaTypeToSegment.Values) {
      segment.Segment.sizeDelta = new Vector2(backgroundWidth - Curve.BarPadding, Mathf.Clamp01(segment.Count / this.Curve.MaxValue) * backgroundHeight);
    }
    UpdatePositions();
  }

  // Heights of segments will be dynamic based on relative proportion of counts to the total bar height
  // We're updating positions in a separate pass as they need to be updated each time a new segment is added
  private void UpdatePositions() {
    if (Curve == null) {
      return;
    }

    float c = 0;

    // Color Order: Order is based on the ManaTypes, so we'll just iterate in that order
    for (var i = 0; i < 6; i++) {
      ColorSegment segment;
      if (manaTypeToSegment.TryGetValue((ManaType)i, out segment)) {
        segment.Segment.anchoredPosition = new Vector2(0, c);
        segment.Segment.sizeDelta = new Vector2(Background.rect.width - Curve.BarPadding, Mathf.Clamp01(segment.Count / this.Curve.MaxValue) * Background.rect.height);
        c += segment.Segment.sizeDelta.y;
      }
    }
    // And Clear last
    ColorSegment clear;
    if (manaTypeToSegment.TryGetValue(ManaType.Clear, out clear)) {
      clear.Segment.anchoredPosition = new Vector2(0, c);
      clear.Segment.sizeDelta = new Vector2(Background.rect.width - Curve.BarPadding, Mathf.Clamp01(clear.Count / this.Curve.MaxValue) * Background.rect.height);
      c += clear.Segment.sizeDelta.y;
    }
  }

  public void OnRectTransformDimensionsChange() {
    if (Curve != null) {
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
}
}
