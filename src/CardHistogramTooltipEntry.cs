/*
 * Fills one histogram row: shows one gem icon per unit of each cost color, in color order, hides
 * the spare icon slots, writes the count, and moves the row to the given vertical offset.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Control for repeated elements in Histogram tooltip entries; list of gems and a text entry.
	/// </summary>
	public class CardHistogramTooltipEntry : MonoBehaviour
	{
		public Image[] Gems;
		public Text Count;

		public void Init(CardHistogramTooltipBase.TooltipKey gemCounts, int count, float posy)
		{
			if (!XDebug.Verify(Gems != null && Gems.Length > 0 && Count != null))
			{
				return;
			}

			int iGem = 0;
			for (int iGemType=0; iGemType<gemCounts.GemCounts.Length; ++iGemType)
			{
				// Example: counts {2,0,1,0,0,0} with four slots gives slots 0-1 color 0, slot 2
				// color 2, and slot 3 hidden; gems beyond the last slot are dropped.
				for (int i=0; i<gemCounts.GemCounts[iGemType] && iGem < Gems.Length; ++i, ++iGem)
				{
					Gems[iGem].sprite = GameDatabase.Instance.uiData.manaSymbols[iGemType];
					Gems[iGem].gameObject.SetActive(true);
				}
			}

			for(; iGem<Gems.Length; ++iGem)
			{
				Gems[iGem].gameObject.SetActive(false);
			}
			
			Count.text = count.ToString();

			RectTransform rt = GetComponent<RectTransform>();
			if (rt != null)
			{
				rt.anchoredPosition = new Vector2(0, posy);
			}
		}
	}
}
