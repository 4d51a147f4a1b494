/*
 * Shows one row of the player-level reward list. SetData stores the level data and passes the base
 * class the row colors, the panel's level and the claimed-rewards bitset. updateProgress shows
 * either a progress bar toward the next level or this level's XP requirement. Claiming checks that
 * the reward is unclaimed, locks the panel, may first show a coin-limit warning, and then sends a
 * claim message. The response marks the level as claimed and shows the rewards.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	// Handles display of individual player level information on play level panel.
	public class PlayerLevelSlug : BaseRewardSlug
	{
		private PlayerLevelData levelData = null;
		public PlayerLevelData LevelData { get { return levelData; } }

		public void SetData(PlayerProfileDetailsPanel panel, int index, PlayerLevelData data)
		{
			if (!XDebug.Verify(panel != null && data != null && GlobalSingleton<ClientController>.IsInstantiated))
				return;

			levelData = data;

			int level = data.Level;
			int panelLevel = panel.Level;
			BitSet claimed = GlobalSingleton<ClientController>.Instance.ClaimedLevelRewards;

			// Colors alternate by parity: level 3 uses Background0 and Socket0, and level 4 uses
			// Background1 and Socket1.
			Color bgColor = (level % 2 == 1) ? panel.PlayerLevelSlugBackground0 : panel.PlayerLevelSlugBackground1;
			Color socketColor = (level % 2 == 1) ? panel.PlayerLevelSlugRewardSocket0 : panel.PlayerLevelSlugRewardSocket1;

			init(panel, index, bgColor, data.Rewards, level, socketColor, panelLevel, claimed);
		}

		protected override void updateProgress(int curLevel)
		{
			PlayerLevelData data = this.LevelData;
			if (!XDebug.Verify(data != null))
				return;

			// Calculate Progress percentage, either through Progress Bar or XP Text
			if (RewardLevel == curLevel + 1 && curLevel > 0)
			{
				// The bar appears only on the row just above the current level, and not at max
				// level. For example, if the current level starts at 1000 XP, this row needs 1500
				// and the player has 1200, then max is 500 and current is 200; the clamp keeps XP
				// outside that span between 0 and 500.
				if (XDebug.Verify(ProgressBar != null) && RewardLevel < WorldDatabase.Instance.MaxPlayerLevel)
				{
					ProgressBar.gameObject.SetActive(true);
					int startXp = WorldDatabase.Instance.GetPlayerLevelData(curLevel).Experience;
					int endXp = data.Experience;
					int hasXp = GlobalSingleton<ClientController>.Instance.Experience;
					int maxXp = endXp - startXp;
					int curXp = XMath.Clamp(hasXp - startXp, 0, maxXp);

					ProgressBar.MaximumValue = maxXp;
					ProgressBar.CurrentValue = curXp;
				}
			}
			else
			{
				// Every other row shows the XP total its level requires.
				if (XDebug.Verify(XP != null))
				{
					XP.gameObject.SetActive(true);
					XP.text = Localization.GetFormatted("PlayerLevelSlugXP", Localization.GetFormattedNumber(data.Experience));
				}
			}
		}

		protected override void onClickClaim()
		{
			if (!XDebug.Verify(panel != null))
				return;

			// Already claimed!
			if (!XDebug.Verify(GlobalSingleton<ClientController>.Instance.ClaimedLevelRewards == null
				|| !GlobalSingleton<ClientController>.Instance.ClaimedLevelRewards.Get(RewardLevel)))
				return;

			// The panel stays locked while the claim is pending, which blocks a second claim. It
			// is unlocked here only if the player declines or the response is bad; a successful
			// response leaves that to the rewards flow.
			panel.Interactable = false;

			int goldReward = 0;
			PlayerLevelData data = WorldDatabase.Instance.GetPlayerLevelData(RewardLevel);
			if (data != null)
				goldReward = CoinLimitWarning.CalculateGoldRewardMax(data.Rewards);

			void handlePopupResult(bool continueAnyway) {

				if (continueAnyway)
				{
					// The returned id goes into the claim message so that the reply is routed to
					// onClaimRewardResponse, registered against the panel.
					ulong id = GlobalSingleton<ClientController>.Instance.RegisterMessageHandler(panel, onClaimRewardResponse);
					GlobalSingleton<ClientController>.Instance.Send(new LevelUpRewardClaim_ClFe(id, RewardLevel));
				}
				else
				{
					panel.Interactable = true;
				}
			}

			// The parent is null when there is no MainMenu2 instance; either way,
			// handlePopupResult decides whether the claim is sent.
			CoinLimitWarning.ShowIfNeeded(goldReward,
										SceneSingleton<MainMenu2>.Instance?.LoadInPanelParent,
										handlePopupResult);
		}

		void onClaimRewardResponse(NetMessage untypedMessage, ResponseTable.CallbackContext callbackContext)
		{
			LevelUpRewardClaim_FeCl message = untypedMessage as LevelUpRewardClaim_FeCl;
			if (!XDebug.Verify(message != null && message.Rewards != null))
			{
				panel.Interactable = true;
				return;
			}

			// The bitset is sized MaxPlayerLevel + 1 so that indices 0 through MaxPlayerLevel all
			// fit; a max of 50 gives 51 bits.
			int levelsAfterAdmin = WorldDatabase.Instance.MaxPlayerLevel + 1;
			if (GlobalSingleton<ClientController>.Instance.ClaimedLevelRewards == null)
				GlobalSingleton<ClientController>.Instance.PlayerData.ClaimedLevelRewards = new BitSet(levelsAfterAdmin);
			else
				GlobalSingleton<ClientController>.Instance.ClaimedLevelRewards.Resize(levelsAfterAdmin);

			// Setting the bit here makes the already-claimed check in onClickClaim reject any
			// later claim for this level.
			GlobalSingleton<ClientController>.Instance.ClaimedLevelRewards.Set(RewardLevel);

			// The rewards view is created before the rewards are applied to the client and is
			// shown only after that.
			RewardsController.Instantiate(null, message.Rewards, onShownRewards);

			GlobalSingleton<ClientController>.Instance.ApplyRewards(message.Rewards);
			SceneSingleton<RewardsController>.Instance.Show();
		}
	};
}
