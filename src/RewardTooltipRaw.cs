/*
 * Fills a reward tooltip with a texture and text, setting the texture only when rawImage and
 * texture both exist; always returns true.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  public class RewardTooltipRaw : UITooltip
  {
    public RawImage rawImage;

    public bool SetValues(Texture texture, string text)
    {
      if (XDebug.Verify(rawImage != null && texture != null))
      {
        rawImage.texture = texture;
      }

      if (XDebug.Verify(Text != null))
      {
        Text.text = text;
      }

      return true;
    }
  }
}
