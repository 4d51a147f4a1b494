/*
 * Shows one reward level as a UI slug. init first hides every sub-panel. If the player has reached
 * the level, it fills the reward sockets and then shows either the claim panel or the complete
 * panel. If the level is still ahead, it fills the sockets as unclaimed and hands off to
 * updateProgress. setRewards turns each reward entry into the next free socket in the Rewards
 * array and hides the sockets left over. Subclasses supply onClickClaim and updateProgress, which
 * are no-ops here.
 */
using System.Linq;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DateTime = System.DateTime;
using Random = UnityEngine.Random;

namespace BrisaTec.Ccg {
	public class BaseRewardSlug : XPanel {
		public Image Background;
		public Text Title;
		public GameObject RewardsPanel;
		public PlayerLevelSlugReward[] Rewards;
		public ProgressBar ProgressBar;
		public GameObject ClaimPanel;
		public ProxyButton ClaimButton;
		public GameObject CompletePanel;
		public Text ClaimedText;
		public Text XP;

		public PlayerProfileDetailsPanel Panel { get { return panel; } }
		public int Index { get { return index; } }
		public int RewardLevel { get { return rewardLevel; } }
		public Rewards LevelRewards { get { return rewards; } }

		protected PlayerProfileDetailsPanel panel;
		protected Rewards rewards;
		private int index;
		private int rewardLevel;

		/// <summary>
		/// claimedRewards is looked up by reward level, and a null set counts as nothing claimed.
		/// Example: curLevel 5, rewardLevel 3, bit 3 clear, one Gold reward of 100 gives socket 0
		/// filled and the claim panel shown. With rewardLevel 7 the socket is filled unclaimed and
		/// updateProgress(5) runs.
		/// </summary>
		protected void init(PlayerProfileDetailsPanel panel, int index, Color backgroundColor, Rewards rewards, int rewardLevel, Color rewardSocketColor, int curLevel, BitSet claimedRewards) {
			this.panel = panel;
			this.index = index;
			this.rewards = rewards;
			this.rewardLevel = rewardLevel;
			// Everything is reset to hidden first, so a reused slug never keeps panels from its
			// previous level.
			if (XDebug.Verify(Background != null)) {
				Background.color = backgroundColor;
			}
			if (XDebug.Verify(Title != null)) {
				Title.text = RewardLevel + "";
			}

			if (XDebug.Verify(RewardsPanel != null)) {
				RewardsPanel.SetActive(false);
			}
			if (XDebug.Verify(CompletePanel != null)) {
				CompletePanel.SetActive(false);
			}
			if (XDebug.Verify(ClaimPanel != null)) {
				ClaimPanel.SetActive(false);
			}
			if (XDebug.Verify(ProgressBar != null)) {
				ProgressBar.gameObject.SetActive(false);
			}
			if (XDebug.Verify(XP != null)) {
				XP.gameObject.SetActive(false);
			}

			bool hasRewards = rewards != null && rewards.Count > 0;
			if (rewardLevel <= curLevel) {
				bool claimed = claimedRewards != null && claimedRewards.Get(rewardLevel);
				// Defaults to hasRewards so the claim panel can still appear when RewardsPanel is
				// missing and setRewards is skipped.
				bool shown = hasRewards;
				if (XDebug.Verify(RewardsPanel != null) && hasRewards) {
					shown = setRewards(panel, rewards, rewardSocketColor, claimed);
				}
				// Claiming is offered only when rewards exist and at least one socket was actually
				// filled. Otherwise the slug falls through to the complete panel.
				if (XDebug.Verify(ClaimPanel != null) && !claimed && hasRewards && shown) {
					ClaimPanel.SetActive(true);
					ClaimButton.SetButtonClickHandler(onClickClaim);
					ClaimButton.Interactable = !GameController.Instance;
				} else if (XDebug.Verify(CompletePanel != null)) {
					CompletePanel.SetActive(true);
					if (XDebug.Verify(ClaimedText != null)) {
						// A reached level with no rewards shows the complete panel without the
						// claimed label.
						ClaimedText.gameObject.SetActive(hasRewards);
					}
				}
			} else {
				if (XDebug.Verify(RewardsPanel != null) && hasRewards) {
					setRewards(panel, rewards, rewardSocketColor, false);
				}
				// Levels not yet reached show their rewards as unclaimed previews plus progress
				// supplied by the subclass.
				this.updateProgress(curLevel);
			}
		}

		protected virtual void onClickClaim() {}

		protected virtual void updateProgress(int curLevel) {}

		/// <summary>
		/// Hides the RewardsController, refreshes both scrolls on the owning panel and re-enables
		/// it. No method in this class calls it.
		/// </summary>
		protected void onShownRewards() {
			RewardsController.Instance.Hide();
			this.panel.RefreshPlayerLevelScroll();
			this.panel.RefreshMaatRewardScroll();
			this.panel.Interactable = true;
		}

		/// <summary>
		/// index counts filled sockets, and it advances only when a SetReward call returns true. So
		/// zero amounts, missing icons and types with no branch (Emblem, Cards, Premium and others)
		/// leave no gap in the sockets. Rewards must hold at least as many sockets as there are
		/// displayable entries.
		/// </summary>
		protected bool setRewards(PlayerProfileDetailsPanel panel, Rewards rewards, Color rewardSocketColor, bool claimed) {
			if (!XDebug.Verify(rewards != null)) {
				return false;
			}
			int index = 0;
			foreach (Rewards.Reward reward in rewards) {
				switch (reward.type) {
					case BrisaTec.Ccg.Rewards.Type.Gold: {
						if (reward.value.iValue > 0) {
							if (XDebug.Verify(Rewards[index] != null && Rewards[index].SetReward(this, index, panel.RewardCoin, reward.value.iValue, rewardSocketColor, claimed))) {
								index++;
							}
						}
						break;
					}
					case BrisaTec.Ccg.Rewards.Type.Essence: {
						if (reward.value.iValue > 0) {
							if (XDebug.Verify(Rewards[index] != null && Rewards[index].SetReward(this, index, panel.RewardEssence, reward.value.iValue, rewardSocketColor, claimed))) {
								index++;
							}
						}
						break;
					}
					case BrisaTec.Ccg.Rewards.Type.Item: {
						GUID itemGuid = new GUID(reward.value.ulValue);
						Sprite icon = GameDatabase.Instance.GetSpriteFromItemGuid(itemGuid);
						if (reward.value.iValue > 0) {
							if (XDebug.Verify(Rewards[index] != null && icon != null && Rewards[index].SetReward(this, index, icon, reward.value.iValue, rewardSocketColor, claimed))) {
								index++;
							}
						}
						break;
					}
					case BrisaTec.Ccg.Rewards.Type.PlayerModifier: {
						GUID pathGuid = new GUID(reward.value.ulValue);
						if (XDebug.Verify(pathGuid != GUID.Invalid && Rewards[index] != null)) {
							// A relic shows as collected if the whole level is claimed or the
							// relic is already unlocked. Portrait and cardback below follow the
							// same rule.
							bool collected = claimed || ClientController.Instance.UnlockedRelics.Contains(pathGuid);
							Sprite relicIcon = PathIcon.LoadIcon(pathGuid, "_normal");
							if (XDebug.Verify(relicIcon != null && Rewards[index].SetReward(this, index, relicIcon, collected))) {
								index++;
							}
						}
						break;
					}
					case BrisaTec.Ccg.Rewards.Type.Portrait: {
						GUID playerPortraitGuid = new GUID(reward.value.ulValue);
						if (XDebug.Verify(playerPortraitGuid != GUID.Invalid && Rewards[index] != null)) {
							bool collected = claimed || ClientController.Instance.PlayerData.UnlockedPlayerPortraits.Contains(playerPortraitGuid);
							if (Rewards[index].SetPortraitReward(this, index, playerPortraitGuid, collected)) {
								index++;
							}
						}
						break;
					}
					case BrisaTec.Ccg.Rewards.Type.Cardback: {
						GUID cardbackGuid = new GUID(reward.value.ulValue);
						if (XDebug.Verify(cardbackGuid != GUID.Invalid && Rewards[index] != null)) {
							bool collected = claimed || ClientController.Instance.PlayerData.UnlockedCardbacks.Contains(cardbackGuid);
							if (Rewards[index].SetReward(this, index, panel.RewardCardback, collected)) {
								index++;
							}
						}
						break;
					}
					case BrisaTec.Ccg.Rewards.Type.Emblem: {
					}
						break;
					case BrisaTec.Ccg.Rewards.Type.Cards: {
					}
						break;
					case BrisaTec.Ccg.Rewards.Type.ScheduledWildCard: {
						int count = reward.value.iValue;
						CardSet set;
						CardRarity rarity;
						int upgradeLevel;
						// Set and rarity come out of the packed reward and choose the wild card
						// icon. The shown count is taken from iValue.
						if (XDebug.Verify(BrisaTec.Ccg.Rewards.UnpackScheduledWildCard(reward, out set, out rarity, out upgradeLevel))) {
							Sprite sprite = GameDatabase.Instance.GetWildCardIcon(set, rarity, ManaType.Clear);
							if (reward.value.iValue > 0) {
								if (XDebug.Verify(Rewards[index] != null && sprite != null && Rewards[index].SetReward(this, index, sprite, count, rewardSocketColor, claimed))) {
									index++;
								}
							}
						}
						break;
					}
					case BrisaTec.Ccg.Rewards.Type.MaxTrickleGoldPerDayReached: {
					}
						break;
					case BrisaTec.Ccg.Rewards.Type.Premium: {
					}
						break;
					default: {
					}
						break;
				}
			}
			// True when at least one socket was filled. Example: 3 sockets with 1 filled hides
			// sockets 1 and 2, and the panel stays visible.
			bool shown = index > 0;
			for (; index < Rewards.Length; index++) {
				if (XDebug.Verify(Rewards[index] != null)) {
					Rewards[index].gameObject.SetActive(false);
				}
			}
			RewardsPanel.SetActive(shown);
			return shown;
		}
	}
}
