/*
 * Values a card text builder reads: editor mode, highlighted ability index, font sizes, text area
 * height, flavor materials and broken stealth.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
  public interface IBuildCardTextData
  {
    bool IsEditor { get; }
    int HighlightedAbilityIndex { get; }
    float CardTextFontSize { get; }
    float CardTextMinFontSize { get; }
    float CardTextAreaHeight { get; }
    Material FlavorMaterial { get; }
    Material HighlightedAbilityFlavorMaterial { get; }
    bool HasBrokenStealth { get; }
  }
}
