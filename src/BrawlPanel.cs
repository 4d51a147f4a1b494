/*
 * Menu panel for brawl matches. Show re-enables the panel and labels the play button Continue or
 * PLAY depending on whether a brawl game is in progress. It also hides the cancel button and
 * builds the rules text from a rewards preview. Starting and continuing both pass through the coin
 * limit warning first, and they disable the panel only when the player chooses to go ahead.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	public class BrawlPanel : XBandPanel<BrawlPanel> {
		public ProxyButton OkButton;
		public ProxyButton CancelButton;
		public Text Rules;

		public override void Show(bool immediate=false, object param=null) {
			base.Show(immediate, param);
			Interactable = true;
			initPlayButton();
			CancelButton.SetGameObjectActive(false);
			updateRulesText();
		}

		private void updateRulesText() {
			if(XDebug.Verify(Rules != null)) {
				var gameSettings = MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings.GameSettings;
				int entryCost;
				bool canAfford;
				int winningsEssence, winningsEmblem, winningsSingleCardGrant;

				BaseGameMode.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, MatchType.Brawl, GlobalSingleton<ClientController>.Instance.PlayerData, true, out entryCost, out canAfford, out winningsEssence, out winningsEmblem, out winningsSingleCardGrant);

				GameDatabase.UIData uiData = GameDatabase.UiData;
				// The cost colour is highlighted when the entry cost is affordable and lowlighted
				// when it is not.
				Color32 goldColor = canAfford ? uiData.UiCostHighlightColor : uiData.UiCostLowlightColor;

				// The emblem clause appears only for a positive amount. The single card clause
				// appears for any amount of zero or more.
				string emblemReward = winningsEmblem > 0 ? Localization.GetFormatted("RulesEmblem20", winningsEmblem) : "";
				string singleCardGrantReward = winningsSingleCardGrant >= 0 ? Localization.GetFormatted("RulesSingleCard20", winningsSingleCardGrant, gameSettings.DailyWinRewards) : "";

				Rules.text = Localization.GetFormatted("Brawl_Description", winningsEssence, entryCost, goldColor.ToHtmlColorString(), emblemReward, singleCardGrantReward);
			}
		}

		private void initPlayButton() {
			if(XDebug.Verify(OkButton != null)) {
				if(GlobalSingleton<ClientController>.Instance.BrawlGameInProgress) {
					OkButton.SetButtonClickHandler(continueBrawl);
					OkButton.Text = "Continue";
				} else {
					OkButton.SetButtonClickHandler(startBrawl);
					OkButton.Text = "PLAY";
				}
			}
		}

		private void startBrawl() {
			ShowCoinLimitWarningIfNeeded(SceneSingleton<MainMenu2>.Instance.LoadInPanelParent, delegate (bool continueAnyway) {
				if(continueAnyway) {
					Interactable = false;
					GlobalSingleton<ClientController>.Instance.BeginSinglePlayerBrawl();
				}
			});
		}

		private void continueBrawl() {
			ShowCoinLimitWarningIfNeeded(SceneSingleton<MainMenu2>.Instance.LoadInPanelParent, delegate (bool continueAnyway) {
				if(continueAnyway) {
					Interactable = false;
					// Once the saved game resumes, the button is rebuilt so its label and handler
					// match the new in-progress state.
					GlobalSingleton<ClientController>.Instance.ContinueSavedGame(delegate {
						initPlayButton();
					});
				}
			});
		}

		/// <summary>
		/// Builds the same brawl rewards preview as the rules text, but only the entry cost is
		/// used. That cost goes to CoinLimitWarning.ShowIfNeeded together with the caller's
		/// callback.
		/// </summary>
		public static void ShowCoinLimitWarningIfNeeded(Transform parent, System.Action<bool> callback) {
			int entryCost;
			bool canAfford;
			int winningsEssence, winningsEmblem, winningsSingleCardGrant;

			BaseGameMode.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, MatchType.Brawl, GlobalSingleton<ClientController>.Instance.PlayerData, true, out entryCost, out canAfford, out winningsEssence, out winningsEmblem, out winningsSingleCardGrant);

			CoinLimitWarning.ShowIfNeeded(entryCost, parent, callback);
		}
	}
}
