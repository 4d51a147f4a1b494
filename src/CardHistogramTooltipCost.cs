using System.Collections.Generic;
using BrisaTec.Util;
using TMPro;
using UnityEngine;

namespace BrisaTec.Ccg
{
	//=============================================================================
	//	Compound tooltip that shows gem distribution for a bar of cards vs.
	//	the deck as a whole, as well as the number of cards of each provided type.
	//-------------------------------------------------------------------------
	public class CardHistogramTooltipCost : CardHistogramTooltipBase
	{
		/// <summary>
		/// Fixed width; CalculateWidth ignores the deck and bar.
		/// </summary>
		public static float Width = 260;

		public CardHistogramPieGems GemsPie;
		public CardHistogramPieType TypesPie;
		public GameObject[] Separators;

		//-----------------------------------------------------------------------------
		//	CalculateWidth - Accessor / Calculator for width of this tooltip.
		//-----------------------------------------------------------------------------
		public static float CalculateWidth(CardList deck, CardList bar)
		{
			return Width;
		}

		//-----------------------------------------------------------------------------
		//	Init - Provide quick constant-time initialization functions for both the
		//		text and children control components.  The bar and deck histograms
		//		are always used, but we provide null arguments to supress rendering
		//		of a particular part of the tooltip.
		//-----------------------------------------------------------------------------
		public override void Init(CardList deck, CardList bar, string tooltipLabel)
		{
			if (XDebug.Verify(Text != null))
			{
				Text.text = tooltipLabel;
			}

			bool anyChildVisible = false;
			if (XDebug.Verify(GemsPie != null))
			{
				// deckCounts is built but only the bar counts feed the gem pie.
				SortedList<TooltipKey, int> deckCounts = new SortedList<TooltipKey, int>();
				SortedList<TooltipKey, int> barCounts = new SortedList<TooltipKey, int>();
				buildKey(deck, bar, deckCounts, barCounts);

				// Each chart reports whether it drew anything; separators are shown if any chart
				// is visible.
				anyChildVisible |= GemsPie.InitEntries(barCounts);
			}

			if (XDebug.Verify(TypesPie != null))
			{
				// The type pie reads the bar list directly, not the cost keys.
				anyChildVisible |= TypesPie.InitEntries(bar);
			}

			// Runs even when both charts are missing, which hides the separators.
			showSeparators(anyChildVisible);
		}

		//-----------------------------------------------------------------------------
		//	showSeparators - It is primarily cosmetic, but there are a bunch of UI details
		//		that will break if we don't clean them up for the deluxe tooltips.
		//-----------------------------------------------------------------------------
		private void showSeparators(bool value)
		{
			if (Separators != null)
			{
				foreach (GameObject separator in Separators)
				{
					// Null slots in the array are skipped so a partly filled prefab still works.
					if (separator != null)
					{
						separator.SetGameObjectActive(value);
					}
				}
			}
		}
	}
}
