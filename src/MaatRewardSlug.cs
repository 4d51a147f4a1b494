using System;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
/// <summary>
/// One row of the progression track: shows the reward at data.Index and claims it through the
/// server.
/// </summary>
public class MaatRewardSlug : BaseRewardSlug {

	private PlayerMaatData data;

	public PlayerMaatData Data {
		get { return data; }
	}

	public void SetData(PlayerProfileDetailsPanel panel, int index, PlayerMaatData data) {
		if (!XDebug.Verify(panel != null && data != null && ClientController.IsInstantiated)) {
			return;
		}

		this.data = data;
		int curMaatIndex = data.Index;
		int claimedMaatIndex = ClientController.Instance.MaatIndex;
		BitSet claimedMaatBits = ClientController.Instance.ClaimedMaatRewards;

		// Odd and even indexes alternate the two background and socket colours to stripe the list.
		Color background = curMaatIndex % 2 == 1 ? panel.MaatRewardSlugBackground0 : panel.MaatRewardSlugBackground1;
		Color rewardSocket = curMaatIndex % 2 == 1 ? panel.MaatRewardSlugRewardSocket0 : panel.MaatRewardSlugRewardSocket1;

		init(panel, index, background, data.Rewards, curMaatIndex, rewardSocket, claimedMaatIndex, claimedMaatBits);
	}

	protected override void updateProgress(int curLevel) {
		PlayerMaatData data_ = this.Data;
		if (!XDebug.Verify(data_ != null)) {
			return;
		}

		// Only the row right after the player's current level shows a progress bar; every other
		// row shows its point total.
		if (curLevel > 0 && this.RewardLevel == curLevel + 1) {
			// The last index gets no bar.
			if (XDebug.Verify(ProgressBar != null) &&
			    this.RewardLevel < WorldDatabase.Instance.MaxMaatIndex) {
				// Show the progress bar
				ProgressBar.gameObject.SetActive(true);

				// Get the points for the next reward.
				int minMaat = WorldDatabase.Instance.GetPlayerMaatData(curLevel).Maat;
				int curPoints = data_.Maat;
				int curMaat = ClientController.Instance.Maat;
				// Example: previous level needs 100, this row 250, player has 180: bar max 150,
				// value 80. The clamp keeps the value within 0..150.
				int totalForShowing = curPoints - minMaat;
				int curForShowing = XMath.Clamp(curMaat - minMaat, 0, totalForShowing);

				ProgressBar.MaximumValue = totalForShowing;
				ProgressBar.CurrentValue = curForShowing;
			}
		} else if (XDebug.Verify(XP != null)) {
			XP.gameObject.SetActive(true);
			XP.text = Localization.GetFormatted("MaatRewardSlugXP", Localization.GetFormattedNumber(data_.Maat));
		}
	}

	protected override void onClickClaim() {
		if (!XDebug.Verify(panel != null)) {
			return;
		}

		// avoid double-claiming by stacked event calls
		BitSet claimedRewards = ClientController.Instance.ClaimedMaatRewards;
		// ClaimedMaatRewards may be null before the first claim; null counts as nothing claimed.
		if (!XDebug.Verify(claimedRewards == null || !claimedRewards.Get(RewardLevel))) {
			return;
		}

		// clicking the reward is not interactable until we get a response
		panel.Interactable = false;

		// Zero will skip the effect
		int maxGoldReward = 0;
		
		// Grab the rewards from the data, incase they got here without clicking it.
		PlayerMaatData data = WorldDatabase.Instance.GetPlayerMaatData(RewardLevel);
		if(data != null)
		{
			// Pre-Calc the maximum gold reward, call the CoinLimitWarning before sending it to the server.
			maxGoldReward = CoinLimitWarning.CalculateGoldRewardMax(data.Rewards);
		}
			// Check if the gold is over the max gold, then send the client request.
		CoinLimitWarning.ShowIfNeeded(maxGoldReward, MainMenu2.Instance?.LoadInPanelParent, (bool continueAnyway)=> {
			if(continueAnyway) {
				// successful click              
				ulong messageHandler = ClientController.Instance.RegisterMessageHandler(panel, onClaimRewardResponse);
				ClientController.Instance.Send(new MaatRewardClaim_ClFe(messageHandler, RewardLevel));
			}
			else {
				panel.Interactable = true;
			}
		});
	}

	/// <summary>
	/// Runs when the server answers the claim sent in onClickClaim.
	/// </summary>
	private void onClaimRewardResponse(NetMessage untypedMessage, ResponseTable.CallbackContext callbackContext) {
		// ack error from server
		if (untypedMessage.EMessage == NetMessage.ENetMessage.Error) {
			ErrorMessage errorMessage = untypedMessage as ErrorMessage;
			XDebug.LogWarning("onClaimRewardResponse - Error from server " + (errorMessage != null ? errorMessage.Error : "<not error message type>"));
			panel.Interactable = true;
			return;
		}

		// bad ack from server
		MaatRewardClaim_FeCl ack = untypedMessage as MaatRewardClaim_FeCl;
		if (!XDebug.Verify(ack != null && ack.Rewards != null)) {
			panel.Interactable = true;
			return;
		}

		// update client claims before showing the rewards UI or any other controller reacts
		int numMaat = WorldDatabase.Instance.MaxMaatIndex + 1;
		if (ClientController.Instance.ClaimedMaatRewards == null) {
			ClientController.Instance.PlayerData.ClaimedMaatRewards = new BitSet(numMaat);
		} else {
			ClientController.Instance.PlayerData.ClaimedMaatRewards.Resize(numMaat);
		}
		ClientController.Instance.ClaimedMaatRewards.Set(RewardLevel);

		// show UI effect after data is updated - effect will lock reclaim
		RewardsController.Instantiate(null, ack.Rewards, onShownRewards);
		
		// Apply the rewards to the client state, so that the app can overwrite with a server correction.
		// Use Persist = true, because duplicate calls to Claim warning have been removed.
		ClientController.Instance.ApplyRewards(ack.Rewards, MatchType.None, true );

		// show effects for client state
		RewardsController.Instance.Show();
	}
}
}
