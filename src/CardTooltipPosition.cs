/*
 * Holds a cached tooltip's position, anchored height and scale, set together by the constructor
 * and stored in public fields.
 */
using BrisaTec;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
  /* 
   * Representation of the cached tooltip positioning data
   */
  public class CardTooltipPosition {
    public Vector2 tooltipPos;
    public float anchoredHeight;
    public float tooltipScale;

    public CardTooltipPosition(Vector2 pos, float height, float scale) {
      this.tooltipPos = pos;
      this.anchoredHeight = height;
      this.tooltipScale = scale;
    }
  }
}
