/*
 * Draws a pie chart of card counts grouped by gem signature. computeWedgeData folds each sorted
 * tooltip key into a wedge keyed by up to two mana colours and a gem count capped at three,
 * summing counts of keys that land in the same wedge. InitEntries then reuses existing wedge
 * children in order, destroys any surplus and instantiates the rest from WedgePrefab, handing each
 * its start and size as fractions of the total. One labelPositions list goes to every wedge so
 * each label can avoid those placed before it. GetWedgeColors reads a lazily built static colour
 * table, so initColorLookup must run first, as InitEntries ensures.
 */
using UnityEngine;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
    public class CardHistogramPieGems : MonoBehaviour
    {
        /// <summary>
        /// mana1 and mana2 hold ManaType.Clear when unused, gems is kept only for single-colour
        /// wedges (zero otherwise), and colorIndex picks the shade within that colour's row of
        /// ColorLookup.
        /// </summary>
        public class WedgeData
        {
            public ManaType mana1;
            public ManaType mana2;
            public int gems;
            public int colorIndex;
            public int count;

            public WedgeData(ManaType mana1, ManaType mana2, int gems, int count)
            {
                this.mana1 = mana1;
                this.mana2 = mana2;
                this.gems = gems;
                this.colorIndex = 0;
                this.count = count;
            }
        }

        public CardHistogramPieWedgeGems WedgePrefab;

        public const int NUM_MANA_COLORS = 6;

        /// <summary>
        /// Indexed by the wedge's shown gem count clamped to 0..2; the wedge halves the chosen
        /// width, and LabelHeight, before placing its label.
        /// </summary>
        public static float[] LabelWidths = new float[] { 42, 60, 81 };
        public static float LabelHeight = 18;
        public static float LeftAdj = 9;

        private static Color mc(uint cc) { return new Color32((byte)((cc >> 16) & 0xff), (byte)((cc >> 8) & 0xff), (byte)((cc >> 0) & 0xff), 255); }

        /// <summary>
        /// Seven rows of three shades: rows 0 to 5 are indexed by mana colour and then colorIndex,
        /// and row 6 serves wedges with no usable first colour.
        /// </summary>
        private static Color[][] ColorLookup = null;
        private static void initColorLookup()
        {
            if (ColorLookup == null)
            {
                ColorLookup = new Color[7][];
                ColorLookup[0] = new Color[3] { mc(0x40b8ea), mc(0x70c3ed), mc(0x96d1f3) };
                ColorLookup[1] = new Color[3] { mc(0xf4eb20), mc(0xf6ed60), mc(0xf9f18c) };
                ColorLookup[2] = new Color[3] { mc(0xed1e24), mc(0xf15b40), mc(0xf68567) };
                ColorLookup[3] = new Color[3] { mc(0x71c055), mc(0x8ec975), mc(0xabd595) };
                ColorLookup[4] = new Color[3] { mc(0xfba51a), mc(0xfdb64e), mc(0xfec679) };
                ColorLookup[5] = new Color[3] { mc(0x5b52a3), mc(0x756bb0), mc(0x9087c0) };
                ColorLookup[6] = new Color[3] { mc(0x91e8ea), mc(0x91e8ea), mc(0x91e8ea) };
            }
        }

        /// <summary>
        /// Hides the object and returns false when nothing was counted or the prefab or wedge list
        /// is missing; otherwise wedges are laid out in list order, so counts 3, 5 and 2 start at
        /// fractions 0, 0.3 and 0.8 with arcs 0.3, 0.5 and 0.2.
        /// </summary>
        public bool InitEntries(SortedList<CardHistogramTooltipBase.TooltipKey, int> counts)
        {
            initColorLookup();
            
            int total;
            List<WedgeData> wedges = computeWedgeData(counts, out total);

            if (total <= 0 || !XDebug.Verify(WedgePrefab != null && wedges != null))
            {
                MonoBehaviourUtil.SetGameObjectActive(gameObject, false);
                return false;
            }
            MonoBehaviourUtil.SetGameObjectActive(gameObject, true);

            List<CardHistogramPieWedgeGems> existingWedges = MonoBehaviourUtil.GetChildrenOfType<CardHistogramPieWedgeGems>(transform);

            int rotatedPieces = 0;
            int index = 0;
            List<Rect> labelPositions = new List<Rect>();

            for (; index < existingWedges.Count && index < wedges.Count; ++index)
            {
                existingWedges[index].Init
                (
                    this,
                    wedges[index],
                    (float)rotatedPieces / (float)total,
                    (float)wedges[index].count / (float)total,
                    labelPositions
                );
                rotatedPieces += wedges[index].count;
            }

            for (; index < existingWedges.Count; ++index)
            {
                Object.Destroy(existingWedges[index].gameObject);
            }

            for (; index < wedges.Count; ++index)
            {
                CardHistogramPieWedgeGems wedge = Object.Instantiate<CardHistogramPieWedgeGems>(WedgePrefab, transform);
                wedge.transform.localPosition = Vector3.zero;
                wedge.Init
                (
                    this,
                    wedges[index],
                    (float)rotatedPieces / (float)total,
                    (float)wedges[index].count / (float)total,
                    labelPositions
                );
                rotatedPieces += wedges[index].count;
            }
            return true;
        }

        /// <summary>
        /// total sums every input count, including keys that collapse into a shared or no-colour
        /// wedge, so the arcs always add up to one full circle.
        /// </summary>
        private List<WedgeData> computeWedgeData(SortedList<CardHistogramTooltipBase.TooltipKey, int> counts, out int total)
        {
            total = 0;
            if (!XDebug.Verify(counts != null)) { return null; }

            List<WedgeData> wedges = new List<WedgeData>();
            for (int i = 0; i < counts.Count; ++i)
            {
                total += merge(wedges, counts.Keys[i], counts.Values[i]);
            }

            // Adjacent wedges with the same colour pair get rising shade indices, so one-, two-
            // and three-gem wedges of one colour in a row get 0, 1 and 2; a different pair in
            // between restarts at 0, so shading follows the key order of counts.
            for (int i = 1; i < wedges.Count; ++i)
            {
                if (wedges[i].mana1 == wedges[i - 1].mana1 && wedges[i].mana2 == wedges[i - 1].mana2)
                {
                    wedges[i].colorIndex = wedges[i - 1].colorIndex + 1;
                }
            }
            return wedges;
        }

        /// <summary>
        /// Keys with four and five gems of one colour both cap to three and share a wedge, as do
        /// all keys with the same two colours, since their gems is zero.
        /// </summary>
        private int merge(List<WedgeData> results, CardHistogramTooltipBase.TooltipKey tooltipKey, int count)
        {
            ManaType mana1, mana2;
            int gems;
            categorizeWedge(tooltipKey, out mana1, out mana2, out gems);

            foreach (WedgeData data in results)
            {
                if (data.mana1 == mana1 && data.mana2 == mana2 && data.gems == gems)
                {
                    data.count += count;
                    return count;
                }
            }
            results.Add(new WedgeData(mana1, mana2, gems, count));
            return count;
        }

        /// <summary>
        /// Scans the first six gem counts in colour order: {0,2,0,...} gives mana1 (ManaType)1 with
        /// gems 2, {1,0,4,...} gives mana1 (ManaType)0 and mana2 (ManaType)2 with gems 0, and a
        /// third colour resets everything.
        /// </summary>
        private void categorizeWedge(CardHistogramTooltipBase.TooltipKey key, out ManaType mana1, out ManaType mana2, out int gems)
        {
            mana1 = ManaType.Clear;
            mana2 = ManaType.Clear;
            gems = 0;
            for (int i = 0; i < NUM_MANA_COLORS; ++i)
            {
                if (key.GemCounts[i] <= 0) { continue; }

                if (mana1 == ManaType.Clear)
                {
                    mana1 = (ManaType)i;
                    gems = XMath.Min(key.GemCounts[i], 3);
                }
                else if (mana2 == ManaType.Clear)
                {
                    mana2 = (ManaType)i;
                    gems = 0;
                }
                else
                {
                    // No support for 3 different mana colors
                    mana1 = ManaType.Clear;
                    mana2 = ManaType.Clear;
                    gems = 0;
                    break;
                }
            }
        }

        /// <summary>
        /// A mana1 of 6 or more takes row 6 for both colours; a single colour takes the shade at
        /// colorIndex clamped to 0..2 and returns Color.clear as the second colour; two colours
        /// each take their first shade.
        /// </summary>
        public static void GetWedgeColors(WedgeData wedge, out Color color1, out Color color2)
        {
            if ((int)wedge.mana1 >= NUM_MANA_COLORS)
            {
                color1 = ColorLookup[NUM_MANA_COLORS][0];
                color2 = ColorLookup[NUM_MANA_COLORS][0];
            }
            else if ((int)wedge.mana2 >= NUM_MANA_COLORS)
            {
                color1 = ColorLookup[(int)wedge.mana1][XMath.Clamp(wedge.colorIndex, 0, 2)];
                color2 = Color.clear;
            }
            else
            {
                color1 = ColorLookup[(int)wedge.mana1][0];
                color2 = ColorLookup[(int)wedge.mana2][0];
            }
        }
    }
}
