/*
 * Fills in one wedge of the gem pie. It takes colours from CardHistogramPieGems, shows the
 * matching mana symbols and sizes the label by how many symbols are shown, then lets the base
 * class place it. A non-clear second colour turns on InnerWedge with the same arc; otherwise
 * InnerWedge is hidden.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
    public class CardHistogramPieWedgeGems : CardHistogramPieWedgeBase
    {
        public Image InnerWedge;
        public Image[] Gems;

        private const int MAX_GEMS_IN_WEDGE = 3;

        public void Init(CardHistogramPieGems pie, CardHistogramPieGems.WedgeData wedgeData, float rotation, float arc, List<Rect> labelPositions)
        {
            if (!XDebug.Verify(Wedge != null && InnerWedge != null)) { return; }

            // Set colors
            Color color1;
            Color color2;
            CardHistogramPieGems.GetWedgeColors(wedgeData, out color1, out color2);
            
            int numGems = initGems(wedgeData);

            // Shown gems pick the label width: 0 uses index 0, 1 uses index 1, and 2 or 3 both use
            // index 2.
            float labelWidth = CardHistogramPieGems.LabelWidths[XMath.Clamp(numGems, 0, 2)] * 0.5f;
            float labelHeight = CardHistogramPieGems.LabelHeight * 0.5f;
            string labelText = string.Format("x{0}", wedgeData.count);
            Init(color1, rotation, arc, new Vector2(labelWidth, labelHeight), CardHistogramPieGems.LeftAdj, labelText, labelPositions);
            // Color.clear comes back only for single-colour wedges; two-colour and fallback wedges
            // both get a visible inner wedge.
            if (color2 != Color.clear)
            {
                if (!InnerWedge.gameObject.activeSelf)
                {
                    InnerWedge.gameObject.SetActive(true);
                }
                InnerWedge.color = color2;
                InnerWedge.fillAmount = XMath.Clamp(arc, 0f, 1f);
            }
            else if (InnerWedge.gameObject.activeSelf)
            {
                InnerWedge.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Needs at least three Gems slots. One colour fills the first gems slots, two colours fill
        /// slots 0 and 1, and no first colour shows none; one colour with gems 2 shows slots 0 and
        /// 1, hides slot 2 and returns 2.
        /// </summary>
        private int initGems(CardHistogramPieGems.WedgeData wedgeData)
        {
            if (!XDebug.Verify(Gems != null)) { return 0; }

            int numGems = 0;
            for (int i = 0; i < MAX_GEMS_IN_WEDGE; ++i)
            {
                if (XDebug.Verify(Gems[i] != null))
                {
                    ManaType mana = ManaType.Clear;
                    if ((int)wedgeData.mana1 < CardHistogramPieGems.NUM_MANA_COLORS)
                    {
                        if ((int)wedgeData.mana2 >= CardHistogramPieGems.NUM_MANA_COLORS)
                        {
                            if (i < wedgeData.gems)
                            {
                                mana = wedgeData.mana1;
                            }
                        }
                        else if (i < 2)
                        {
                            mana = i == 0 ? wedgeData.mana1 : wedgeData.mana2;
                        }
                    }

                    // Unused slots are hidden, so a reused wedge drops symbols left over from its
                    // previous data.
                    if (mana != ManaType.Clear)
                    {
                        if (!Gems[i].gameObject.activeSelf)
                        {
                            Gems[i].gameObject.SetActive(true);
                        }
                        Gems[i].sprite = GlobalSingleton<GameDatabase>.Instance.uiData.manaSymbols[(int)mana];
                        numGems++;
                    }
                    else if (Gems[i].gameObject.activeSelf)
                    {
                        Gems[i].gameObject.SetActive(false);
                    }
                }
            }
            return numGems;
        }
    }
}
