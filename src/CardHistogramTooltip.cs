/*
 * Sizes and fills a two-panel tooltip of deck and bar card counts. buildKey fills one sorted count
 * list per side; each side's width comes from its widest gem row and its height from its row
 * count. Init resizes the tooltip and both panels and sets the right label. It then fills each
 * panel by reusing entry children, destroying extras and instantiating missing ones.
 * CalculateWidth repeats only the width part, so the width is known without building entries.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class CardHistogramTooltip : CardHistogramTooltipBase
    {
        public CardHistogramTooltipEntry EntryPrefab;
        public RectTransform LeftPanel;
        public RectTransform RightPanel;
        public Text RightLabel;

        public static float TopMargin = 36;
        public static float VerticalMargin = 12;
        public static float Spacing = 30;
        public static float BaseWidth = 78;
        public static float MinWidth = 120; // don't make it too small
        public static float GemSpacing = 26;
        public static int MaxWidthInGems = 4; // don't make it unlimited width

        /// <summary>
        /// Gives the same width Init sets, since both go through calculateWidth and add
        /// HorizontalMargin.
        /// </summary>
        public static float CalculateWidth(CardList deck, CardList bar)
        {
            SortedList<TooltipKey, int> deckCounts = new SortedList<TooltipKey, int>();
            SortedList<TooltipKey, int> barCounts = new SortedList<TooltipKey, int>();
            buildKey(deck, bar, deckCounts, barCounts);

            float leftWidth = calculateWidth(deckCounts);
            float rightWidth = calculateWidth(barCounts);


            return HorizontalMargin + leftWidth + rightWidth;
        }

        /// <summary>
        /// A widest row of 2 gems gives 78 + 52 = 130; 1 gem gives 104, which is raised to 120; the
        /// 4-gem cap limits the width to 182.
        /// </summary>
        private static float calculateWidth(SortedList<TooltipKey, int> counts)
        {
            return XMath.Max(MinWidth, BaseWidth + GemSpacing * getMaxGems(counts));
        }

        public override void Init(CardList deck, CardList bar, string tooltipLabel)
        {
            // Returns early, leaving the tooltip as it was, when the prefab, either card list or
            // either panel is missing.
            if (!XDebug.Verify(EntryPrefab != null && deck != null && bar != null && LeftPanel != null && RightPanel != null)) { return; }


            // Calculate width of panel

            RectTransform localAnchor = GetComponent<RectTransform>();
            if (!XDebug.Verify(localAnchor != null)) { return; }

            SortedList<TooltipKey, int> deckCounts = new SortedList<TooltipKey, int>();
            SortedList<TooltipKey, int> barCounts = new SortedList<TooltipKey, int>();
            buildKey(deck, bar, deckCounts, barCounts);

            float leftWidth = calculateWidth(deckCounts);
            float leftHeight = Spacing * deckCounts.Count;
            float rightWidth = calculateWidth(barCounts);
            float rightHeight = Spacing * barCounts.Count;

            float newWidth = HorizontalMargin + leftWidth + rightWidth;
            // Height fits the taller panel: three deck rows and two bar rows give 36 + 12 + 90 =
            // 138.
            float newHeight = TopMargin + VerticalMargin + XMath.Max(leftHeight, rightHeight);
            localAnchor.sizeDelta = new Vector2(newWidth, newHeight);
            LeftPanel.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, leftWidth);
            RightPanel.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rightWidth);
            if (XDebug.Verify(RightLabel != null))
            {
                RightLabel.text = tooltipLabel;
            }

            initEntries(LeftPanel, deckCounts);
            initEntries(RightPanel, barCounts);
        }

        /// <summary>
        /// Entry i sits at y = -36 - 30i in its panel, so rows follow the sorted key order of
        /// counts.
        /// </summary>
        private void initEntries(RectTransform panel, SortedList<TooltipKey, int> counts)
        {
            List<CardHistogramTooltipEntry> entries = getExistingChildren(panel);

            int index = 0;
            for (; index < entries.Count && index < counts.Count; ++index)
            {
                entries[index].Init
                (
                    counts.Keys[index],
                    counts.Values[index],
                    -TopMargin - index * Spacing
                );
            }

            for (; index < entries.Count; ++index)
            {
                Object.Destroy(entries[index].gameObject);
            }

            for (; index < counts.Count; ++index)
            {
                CardHistogramTooltipEntry entry = Object.Instantiate<CardHistogramTooltipEntry>(EntryPrefab, panel);
                entry.Init
                (
                    counts.Keys[index],
                    counts.Values[index],
                    -TopMargin - index * Spacing
                );
            }
        }

        /// <summary>
        /// Sums all gem counts in each key and returns the largest sum, capped at MaxWidthInGems;
        /// an empty list gives 0.
        /// </summary>
        public static int getMaxGems(SortedList<TooltipKey, int> counts)
        {
            int min = 0;
            foreach (KeyValuePair<TooltipKey, int> entryData in counts)
            {
                int gems = 0;
                foreach (int count in entryData.Key.GemCounts)
                {
                    gems += count;
                }
                min = XMath.Max(min, gems);
            }
            return XMath.Min(min, MaxWidthInGems);
        }

        /// <summary>
        /// Only direct children of the panel are checked.
        /// </summary>
        private List<CardHistogramTooltipEntry> getExistingChildren(RectTransform panel)
        {
            List<CardHistogramTooltipEntry> entries = new List<CardHistogramTooltipEntry>();
            foreach (Transform child in panel)
            {
                CardHistogramTooltipEntry entry = child.GetComponent<CardHistogramTooltipEntry>();
                if (entry != null)
                {
                    entries.Add(entry);
                }
            }
            return entries;
        }
    }
}
