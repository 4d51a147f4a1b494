/*
 * Fills a reward tooltip, setting the icon only when both the image slot and the sprite exist;
 * always returns true.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  public class RewardTooltip : UITooltip
  {
    public Image Icon;

    public bool SetValues(Sprite icon, string text)
    {
      if (XDebug.Verify(Icon != null && icon != null))
      {
        Icon.sprite = icon;
      }

      if (XDebug.Verify(Text != null))
      {
        Text.text = text;
      }

      return true;
    }
  }
}
