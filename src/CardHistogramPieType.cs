/*
 * Draws a pie chart of a card list by card type. computeWedgeData looks each card up in
 * CardDatabase, totals copies per type and emits one wedge for each type that has copies, in
 * ascending type order. InitEntries reuses, destroys and instantiates wedge children in the same
 * three passes as the gem pie and passes one shared labelPositions list so labels avoid each
 * other. GetWedgeColor reads the lazily built colour table, which InitEntries builds before
 * anything else.
 */
using UnityEngine;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
    public class CardHistogramPieType : MonoBehaviour
    {
        public class WedgeData
        {
            public CardType type;
            public int count;

            public WedgeData(CardType type, int count)
            {
                this.type = type;
                this.count = count;
            }
        }

        public CardHistogramPieWedgeType WedgePrefab;

        /// <summary>
        /// Sets the size of both the per-type tally and the colour table; cards of a type at or
        /// beyond it are left out of the chart.
        /// </summary>
        public const int NUM_CARD_TYPES = 5;

        public static float LabelWidth = 40;
        public static float LabelHeight = 18;
        public static float LeftAdj = 2;

        private static Color mc(uint cc) { return new Color32((byte)((cc >> 16) & 0xff), (byte)((cc >> 8) & 0xff), (byte)((cc >> 0) & 0xff), 255); }

        private static Color[] ColorLookup = null;
        private static void initColorLookup()
        {
            if (ColorLookup == null)
            {
                // Four slots have their own colour; the fifth uses the same white as the
                // out-of-range fallback.
                ColorLookup = new Color[5];
                ColorLookup[0] = mc(0xffd8a1);
                ColorLookup[1] = mc(0xc5acd3);
                ColorLookup[2] = mc(0xd5e6af);
                ColorLookup[3] = mc(0xabb7dd);
                ColorLookup[4] = Color.white;
            }
        }

        /// <summary>
        /// Hides the object and returns false when no card was counted, such as for an empty list
        /// or one whose cards all failed lookup; otherwise wedge i starts at the sum of earlier
        /// counts over total.
        /// </summary>
        public bool InitEntries(CardList cards)
        {
            initColorLookup();
            
            int total;
            List<WedgeData> wedges = computeWedgeData(cards, out total);

            if (total <= 0 || !XDebug.Verify(WedgePrefab != null && wedges != null))
            {
                MonoBehaviourUtil.SetGameObjectActive(gameObject, false);
                return false;
            }
            MonoBehaviourUtil.SetGameObjectActive(gameObject, true);
            List<Rect> labelPositions = new List<Rect>();
            List<CardHistogramPieWedgeType> existingWedges = MonoBehaviourUtil.GetChildrenOfType<CardHistogramPieWedgeType>(transform);

            int rotatedPieces = 0;
            int index = 0;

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
                CardHistogramPieWedgeType wedge = Object.Instantiate<CardHistogramPieWedgeType>(WedgePrefab, transform);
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
        /// Two copies of a type-0 card and three of a type-3 card give wedges (0, 2) and (3, 3)
        /// with total 5; types with no copies get no wedge.
        /// </summary>
        private List<WedgeData> computeWedgeData(CardList cards, out int total)
        {
            total = 0;
            if (!XDebug.Verify(cards != null)) { return null; }

            int[] typeCounts = new int[NUM_CARD_TYPES];
            foreach (KeyValuePair<GUID, uint> kvPair in cards)
            {
                GUID guid = kvPair.Key;
                uint count = kvPair.Value;
                // count is unsigned, so this skips only entries with zero copies.
                if (count <= 0) { continue; }

                CardData data = Util.MTSingleton<CardDatabase>.Instance.GetCardData(guid);
                // Cards with no data or an out-of-range type are left out of both the tally and
                // total, so the arcs still sum to one.
                if (XDebug.Verify(data != null && (int)data.type < typeCounts.Length))
                {
                    typeCounts[(int)data.type] += (int)count;
                    total += (int)count;
                }
            }

            List<WedgeData> results = new List<WedgeData>();
            for (int i = 0; i < typeCounts.Length; ++i)
            {
                if (typeCounts[i] > 0)
                {
                    results.Add(new WedgeData((CardType)i, typeCounts[i]));
                }
            }
            return results;
        }

        /// <summary>
        /// Falls back to white when the table has not been built yet or the type has no slot.
        /// </summary>
        public static Color GetWedgeColor(WedgeData wedge)
        {
            if (!XDebug.Verify(ColorLookup != null && (int)wedge.type < ColorLookup.Length)) { return Color.white; }
            return ColorLookup[(int)wedge.type];
        }
    }
}
