/*
 * Plays the rank-change animation and caption for a move between two rank point totals, deriving
 * the old and new tier and the new level from the points.
 */
using BrisaTec.Util;
using BrisaTec;
using TMPro;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class RewardsControllerRankLevel : MonoBehaviour
	{
		public Animator Animator;
		public TMP_Text Text;
		public float HideDelay = 1.0f;
		
		public void Show(int oldrp, int newrp)
		{
			RankTier oldTier = Ranking.GetRankTierFromRP(oldrp);
			RankTier newTier = Ranking.GetRankTierFromRP(newrp);
			int newLevel = Ranking.GetRankLevelFromRP(newrp);

			if (XDebug.Verify(Animator != null))
			{
				// True only when the tier rises; a level change within one tier leaves it false.
				Animator.SetBool("PromotedTier", newTier > oldTier);
				// The Champion tier reuses Mythril's colour value.
				Animator.SetInteger("Color", (int) (newTier == RankTier.Champion ? RankTier.Mythril : newTier));
				Animator.SetInteger("Rank", newLevel);
				Animator.SetTrigger("BeginAnim");
			}

			if (XDebug.Verify(Text != null))
			{
				// Equal totals count as a gain.
				if (newrp >= oldrp)
				{
					Text.text = Localization.GetFormatted("GainedRank", Ranking.GetRankCode(newTier, newLevel));
				}
				else
				{
					Text.text = Localization.GetFormatted("LostRank", Ranking.GetRankCode(newTier, newLevel));
				}
			}
		}

		public void Hide()
		{
			Animator.SetTrigger("Hide");
		}
	}
}
