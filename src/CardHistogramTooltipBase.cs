using System;
using BrisaTec.Util;
using UnityEngine;
using BrisaTec;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Base class for compound tooltips that show card histogram information.
	/// </summary>
	public abstract class CardHistogramTooltipBase : UITooltip
	{
		/// <summary>
		/// XBias is never read here, so changing it has no effect on these tooltips.
		/// </summary>
		public static float XBias = -5.0f;
		public static float HorizontalMargin = 12;

		/// <summary>
		/// Subclasses must fill their label and child charts from the bar; deck may be passed but
		/// the shown subclasses only read it to build counts they do not use.
		/// </summary>
		public abstract void Init(CardList deck, CardList bar, string tooltipLabel);

		//-----------------------------------------------------------------------------
		//	CalculateWidth - Based upon the provided prefab, calculates and returns
		//		the width of the entire tooltip.
		//-----------------------------------------------------------------------------
		public static float CalculateWidth(CardHistogramTooltipBase prefab, CardList deck, CardList bar)
		{
			// A null prefab, deck or bar yields a width of 0 rather than throwing.
			if (!XDebug.Verify(prefab != null && deck != null && bar != null))
			{
				return 0.0f;
			}

			// Dispatch is by concrete prefab type; a new subclass must be added here or it logs an
			// error and reports width 0.
			if (prefab is CardHistogramTooltip)
			{
				return HorizontalMargin + CardHistogramTooltip.CalculateWidth(deck, bar);
			}
			else if (prefab is CardHistogramTooltipCost)
			{
				return HorizontalMargin + CardHistogramTooltipCost.CalculateWidth(deck, bar);
			}
			else if (prefab is CardHistogramTooltipType)
			{
				return HorizontalMargin + CardHistogramTooltipType.CalculateWidth(deck, bar);
			}
			XDebug.LogError("Unhandled tooltip prefab");
			return 0.0f;
		}

		//=============================================================================
		//	TooltipKey
		//		When all information about a card is mapped into a class derived
		//			from IComparable, we can easily sort card / count pairs on a
		//			particular comparison.  In this case, we do so numerically on
		//			the GemCounts array, which is only six long, and corresponds
		//			to the number of cost colors.
		//-----------------------------------------------------------------------------
		public class TooltipKey : IComparable
		{
			/// <summary>
			/// Six entries, one per cost color; the constructor and CompareTo assume exactly six
			/// and that cardData.cost has at least six.
			/// </summary>
			public int[] GemCounts = new int[6];

			public TooltipKey(CardData cardData)
			{
				// Copies the cost so later changes to the card's cost array do not reorder a
				// sorted list already holding this key.
				for(int i=0; i<6; ++i)
				{
					GemCounts[i] = cardData.cost[i];
				}
			}

			//-----------------------------------------------------------------------------
			//	isMulticolor
			//		Determine if the card has more than one color in its cost
			//-----------------------------------------------------------------------------
			public bool isMulticolor()
			{
				// True as soon as a second nonzero color is seen; a colorless cost (all zero)
				// counts as single color.
				bool hadSingleColor = false;
				for(int i=0; i<GemCounts.Length; ++i)
				{
					if (GemCounts[i] > 0)
					{
						if (hadSingleColor)
						{
							return true;
						}
						hadSingleColor = true;
					}
				}
				return false;
			}

			//-----------------------------------------------------------------------------
			//	CompareTo - Simply provides integer comparison and ordering of ourselves vs.
			//		another card's histogram information.  Multicolor cards are last.
			//-----------------------------------------------------------------------------
			public int CompareTo(object obj)
			{
				TooltipKey key = obj as TooltipKey;
				// Comparing against a non-key or null reports equal, so such values never sort
				// apart.
				if (key == null)
				{
					return 0;
				}

				bool isMulticolor = this.isMulticolor();
				bool otherIsMulticolor = key.isMulticolor();
				// Single color keys always sort before multicolor ones, whatever their gem counts.
				if (isMulticolor != otherIsMulticolor)
				{
					if (!isMulticolor)
					{
						return -1;
					}
					return 1;
				}

				// Then lexicographic by color index, so {1,0,0,0,0,0} sorts after {0,3,0,0,0,0}.
				for(int i=0; i<6; ++i)
				{
					if (GemCounts[i] > key.GemCounts[i])
					{
						return 1;
					}
					else if (GemCounts[i] < key.GemCounts[i])
					{
						return -1;
					}
				}
				// Equal costs compare as 0, which is what lets SortedList merge cards of the same
				// cost under one key.
				return 0;
			}
		}

		//-----------------------------------------------------------------------------
		//	addTooltipCount - Helper function to add a new card cost + type (key) or
		//		increment / decrement an existing key by the provided count.  
		//-----------------------------------------------------------------------------
		protected static void addTooltipCount(SortedList<TooltipKey, int> tooltipCounts, CardData cardData, int count)
		{
			TooltipKey key = new CardHistogramTooltipBase.TooltipKey(cardData);
			// A new key only accepts a non-negative count; a negative count for a missing key is
			// dropped after the verify fails.
			if (!tooltipCounts.ContainsKey(key))
			{
				if (XDebug.Verify(count >= 0))
				{
					tooltipCounts.Add(key, count);
				}
				return;
			}

			// we check count->newcount->check to ensure we stop at exactly
			//	0, for easier removal.
			int newcount = tooltipCounts[key] + count;
			// Underflow is clamped to 0 so the key is removed instead of keeping a negative count.
			if (!XDebug.Verify(newcount >= 0))
			{
				newcount = 0;
			}

			// Keys at zero are removed, so the list only ever holds positive counts.
			if (newcount > 0)
			{
				tooltipCounts[key] = newcount;
			}
			else
			{
				tooltipCounts.Remove(key);
			}
		}

		//-----------------------------------------------------------------------------
		//	buildKey - given a deck and a bar, generate several histograms that we
		//		use in several functions below to quickly calculate how many of 
		//		each card is present and how those count and the total card count
		//		histograms are affected by that number.
		//-----------------------------------------------------------------------------
		protected static void buildKey(CardList deck, CardList bar, SortedList<TooltipKey, int> deckCounts, SortedList<TooltipKey, int> barCounts)
		{
			// A null deck or bar leaves its list empty; the other is still filled.
			if (XDebug.Verify(deck != null))
			{
				foreach(KeyValuePair<GUID, uint> pair in deck)
				{
					// The uint count is cast to int; a count above int.MaxValue would wrap
					// negative and be rejected by addTooltipCount.
					addTooltipCount(deckCounts, CardDatabase.Instance.GetCardData(pair.Key), (int)pair.Value);
				}
			}

			if (XDebug.Verify(bar != null))
			{
				foreach(KeyValuePair<GUID, uint> pair in bar)
				{
					addTooltipCount(barCounts, CardDatabase.Instance.GetCardData(pair.Key), (int)pair.Value);
				}
			}
		}
	}
}
