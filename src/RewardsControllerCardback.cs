/*
 * Shows a cardback reward. It looks up the cardback by id, fills either the background or the trim
 * slot of a fresh deck cardback according to its type, sets the matching localized caption, and
 * hands the result to the card display setup for the art renderer.
 */
using BrisaTec.Util;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class RewardsControllerCardback : MonoBehaviour
	{
		public Renderer Art;
		public TextMeshProUGUI TextMesh;

		public void SetCardback(GUID cardbackguid)
		{
			if (!XDebug.Verify(Art != null))
				return;
			DeckCardback deckcardback = new DeckCardback();
			CardbackData cardbackData = MTSingleton<WorldDatabase>.Instance.GetCardbacks().Get(cardbackguid);
			if (XDebug.Verify(cardbackData != null))
			{
				if (cardbackData.Type == CardbackType.Background)
				{
					deckcardback.CardbackBackground = cardbackData.Guid;
					if (XDebug.Verify(TextMesh != null))
					{
						TextMesh.text = Localization.Get("RewardCardback");
					}
				}
				else if (cardbackData.Type == CardbackType.Trim)
				{
					deckcardback.CardbackTrim = cardbackData.Guid;
					if (XDebug.Verify(TextMesh != null))
					{
						TextMesh.text = Localization.Get("RewardCardTrim");
					}
				}
				// Cardbacks of any other type reach here with neither slot set and the caption
				// left unchanged.
				CardUtil.SetupCardbackRewardDisplay(deckcardback, Art);
			}
		}
	}
}
