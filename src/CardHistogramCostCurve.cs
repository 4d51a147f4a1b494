/*
 * Builds a mana cost curve from a CardList: each bar is cleared and bound to this component, each
 * card's count goes into the bar for its cost, and the object is shown only when at least one card
 * was added.
 */
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
public class CardHistogramCostCurve : MonoBehaviour {
  public CardHistogramCostCurveBar[] Bars = new CardHistogramCostCurveBar[8];

  public float BarPadding;
  public float MaxValue;

  public bool InitEntries(CardList cards) {
    if (!XDebug.Verify(Bars != null && cards != null)) {
      BrisaTec.Util.MonoBehaviourUtil.SetGameObjectActive(gameObject, false);
      return false;
    }

    var hasCards = false;

    for (var i = 0; i < Bars.Length; i++) {
      if (XDebug.Verify(Bars[i] != null)) {
        Bars[i].Init(this);
      }
    }

    foreach (var cEntry in cards) {
      var guid = cEntry.Key;
      var count = cEntry.Value;

      var cardData = CardDatabase.Instance.GetCardData(guid);
      if (XDebug.Verify(cardData != null) && count > 0) {
        // Cost 0 and cost 1 both land in bar 0, and any cost at or past the array length lands in
        // the last bar.
        var barIdx = Mathf.Clamp(cardData.ConvertedManaCost - 1, 0, Bars.Length - 1);
        Bars[barIdx].Add(cardData, (int)count);
        hasCards = true;
      }
    }

    BrisaTec.Util.MonoBehaviourUtil.SetGameObjectActive(gameObject, hasCards);
    return hasCards;
  }
}
}
