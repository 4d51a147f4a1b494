/*
 * Holds the symbol image and count text of one portrait mana pip.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
public class ManaBarPortraitPip : MonoBehaviour
{
   public TypogenicText Count;
   public Image Gem;
}
}
