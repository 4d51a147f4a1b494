/*
 * A Unity options panel that copies client settings from ClientController into its toggles each
 * time it is shown, and writes each toggle change straight back to ClientController. Show runs the
 * same steps for every toggle: clear the change handler, set isOn from the current setting, set
 * interactable, then attach the handler, so filling in the panel is not treated as a user edit.
 * The handlers only assign properties; saving happens once, in OnDisable through applySettings.
 * Two buttons open confirmation dialogs and stay disabled until those dialogs are closed.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class OptionsGamePanel : XPanel
	{
		public ProxyToggle DifficultyToggle;
		public ProxyToggle QModeToggle;
		public ProxyToggle PrivacyToggle;
		public ProxyToggle VerticalDeckEditorToggle;
		public ProxyToggle DisplayFeaturedDecksToggle;
		public ProxyToggle SmoothScrollToggle;
		public ProxyToggle ScreenShakeToggle;
		public ProxyToggle LeftToRightHandToggle;
		public ProxyToggle AlwaysShowPrestigeTextToggle;
		public ProxyToggle DisableAutoDeckPrestigeUpgradeToggle;
		public ProxyButton ResetGamesButton;
		public ProxyButton ResetWarningsButton;

		protected override void Awake()
		{
			base.Awake();
		}
		
		public override void Show(bool immediate = false)
		{
			base.Show(immediate);
			
			// Difficulty, privacy and the reset-games button can only be used when player data is
			// loaded; the other toggles are always interactable.
			bool hasPlayerData = ClientController.IsInstantiated && ClientController.Instance.HasPlayerData;
			if (XDebug.Verify(DifficultyToggle != null))
			{
				// The handler is cleared before isOn is assigned, so that assigning isOn does not
				// call the handler and write the same value back.
				DifficultyToggle.SetValueChanged(null);
				DifficultyToggle.isOn = ClientController.Instance.Difficulty == GameDifficulty.Hard;
				DifficultyToggle.interactable = hasPlayerData;
				DifficultyToggle.SetValueChanged(onDifficultyChanged);
			}
			
			if (XDebug.Verify(QModeToggle != null))
			{
				bool qModeAvailable = ClientController.Instance.QModeAvailable;
				bool qModeEnabled = ClientController.Instance.QModeEnabled;
				// When Q mode is unavailable the toggle is hidden and its handler is left as it
				// was.
				QModeToggle.gameObject.SetActive(qModeAvailable);
				if (qModeAvailable)
				{
					QModeToggle.SetValueChanged(null);
					QModeToggle.isOn = qModeEnabled;
					QModeToggle.interactable = true;
					QModeToggle.SetValueChanged(onQModeChanged);
				}
			}

			if (XDebug.Verify(PrivacyToggle != null))
			{
				PrivacyToggle.SetValueChanged(null);
				PrivacyToggle.interactable = hasPlayerData;
				// Any PrivacySetting above zero shows as on. For example, a stored 2 shows as on,
				// and switching it off writes 0, because onPrivacyChanged only writes 0 or 1.
				PrivacyToggle.isOn = ClientController.Instance.PrivacySetting > 0;
				PrivacyToggle.SetValueChanged(onPrivacyChanged);
			}

			if (XDebug.Verify(LeftToRightHandToggle != null))
			{
				LeftToRightHandToggle.SetValueChanged(null);
				LeftToRightHandToggle.isOn = ClientController.Instance.AutoArrangeHand;
				LeftToRightHandToggle.interactable = true;
				LeftToRightHandToggle.SetValueChanged(onLeftToRightHandChanged);
			}
			
			if (XDebug.Verify(VerticalDeckEditorToggle != null))
			{
				VerticalDeckEditorToggle.SetValueChanged(null);
				VerticalDeckEditorToggle.isOn = ClientController.Instance.VerticalDeckEditor;
				VerticalDeckEditorToggle.interactable = true;
				VerticalDeckEditorToggle.SetValueChanged(onVerticalDeckEditorChanged);
			}
			
			if (XDebug.Verify(DisplayFeaturedDecksToggle != null))
			{
				DisplayFeaturedDecksToggle.SetValueChanged(null);
				DisplayFeaturedDecksToggle.isOn = ClientController.Instance.DisplayFeaturedDecks;
				DisplayFeaturedDecksToggle.interactable = true;
				// This toggle uses an inline handler that writes the value it is passed, instead
				// of a named method that reads the toggle.
				DisplayFeaturedDecksToggle.SetValueChanged(delegate (bool value)
				{
					ClientController.Instance.DisplayFeaturedDecks = value;
				});
			}

			if (XDebug.Verify(SmoothScrollToggle != null))
			{
				SmoothScrollToggle.SetValueChanged(null);
				SmoothScrollToggle.isOn = ClientController.Instance.SmoothScroll;
				SmoothScrollToggle.interactable = true;
				SmoothScrollToggle.SetValueChanged(onSmoothScrollChanged);
			}
			
			if (XDebug.Verify(ScreenShakeToggle != null))
			{
				ScreenShakeToggle.SetValueChanged(null);
				ScreenShakeToggle.isOn = ClientController.Instance.ScreenShake;
				ScreenShakeToggle.interactable = true;
				ScreenShakeToggle.SetValueChanged(onScreenShakeChanged);
			}

			if (XDebug.Verify(AlwaysShowPrestigeTextToggle != null))
			{
				AlwaysShowPrestigeTextToggle.SetValueChanged(null);
				AlwaysShowPrestigeTextToggle.isOn = ClientController.Instance.AlwaysShowPrestigeText;
				AlwaysShowPrestigeTextToggle.interactable = true;
				AlwaysShowPrestigeTextToggle.SetValueChanged(onAlwaysShowPrestigeTextChanged);
			}

			if (XDebug.Verify(DisableAutoDeckPrestigeUpgradeToggle != null))
			{
				DisableAutoDeckPrestigeUpgradeToggle.SetValueChanged(null);
				DisableAutoDeckPrestigeUpgradeToggle.isOn = ClientController.Instance.DisableAutoDeckPrestigeUpgrade;
				DisableAutoDeckPrestigeUpgradeToggle.interactable = true;
				DisableAutoDeckPrestigeUpgradeToggle.SetValueChanged(onDisableAutoDeckPrestigeUpgradeChanged);
			}

			ProxyButton.VerifySetButtonClickHandler(ResetGamesButton, onClickResetGamesButton);
			ProxyButton.VerifySetButtonClickHandler(ResetWarningsButton, resetWarnings);
			
			// Resetting games also requires MainMenu2 to exist, so the button stays disabled in
			// any other context.
			ProxyButton.VerifySetButtonInteractable(ResetGamesButton, hasPlayerData && MainMenu2.IsInstantiated);
		}
		
		/// <summary>
		/// Settings are saved when the panel is disabled, not after each toggle change, so every
		/// change made while the panel was open is saved in one call.
		/// </summary>
		protected override void OnDisable()
		{
			base.OnDisable();
			applySettings();
		}
		
		private void onDifficultyChanged(bool value)
		{
			if (XDebug.Verify(DifficultyToggle != null))
			{
				// The method reads the toggle's isOn rather than the value argument. On maps to
				// Hard, and off maps to Easy.
				ClientController.Instance.SetDifficulty(DifficultyToggle.isOn ? GameDifficulty.Hard : GameDifficulty.Easy);
			}
		}
		
		private void onQModeChanged(bool value)
		{
			if (XDebug.Verify(QModeToggle != null))
			{
				ClientController.Instance.QModeEnabled = QModeToggle.isOn;
			}
		}

		private void onPrivacyChanged(bool value)
		{
			if (XDebug.Verify(PrivacyToggle != null))
			{
				ClientController.Instance.PrivacySetting = PrivacyToggle.isOn ? 1 : 0;
			}
		}

		private void onLeftToRightHandChanged(bool value)
		{
			if (XDebug.Verify(LeftToRightHandToggle != null))
			{
				ClientController.Instance.AutoArrangeHand = LeftToRightHandToggle.isOn;
				// If a game is running, the front player's hand is laid out again at once, so the
				// new arrangement setting is visible without waiting for the next layout.
				if (GameController.IsInstantiated)
				{
					Player player = GameController.Instance.FrontPlayer;
					if (XDebug.Verify(player != null))
					{
						BaseHand hand = player.Hand;
						if (XDebug.Verify(hand != null))
						{
							hand.AdjustCardPositions(false);
						}
					}
				}
			}
		}

		private void onVerticalDeckEditorChanged(bool value)
		{
			if (XDebug.Verify(VerticalDeckEditorToggle != null))
			{
				ClientController.Instance.VerticalDeckEditor = VerticalDeckEditorToggle.isOn;
			}
		}

		private void onSmoothScrollChanged(bool value)
		{
			if (XDebug.Verify(SmoothScrollToggle != null))
			{
				ClientController.Instance.SmoothScroll = SmoothScrollToggle.isOn;
			}
		}

		private void onScreenShakeChanged(bool value)
		{
			if (XDebug.Verify(ScreenShakeToggle != null))
			{
				ClientController.Instance.ScreenShake = ScreenShakeToggle.isOn;
			}
		}

		private void onAlwaysShowPrestigeTextChanged(bool value)
		{
			if (XDebug.Verify(AlwaysShowPrestigeTextToggle != null))
			{
				ClientController.Instance.AlwaysShowPrestigeText = AlwaysShowPrestigeTextToggle.isOn;
			}
		}

		private void onDisableAutoDeckPrestigeUpgradeChanged(bool value)
		{
			if (XDebug.Verify(DisableAutoDeckPrestigeUpgradeToggle != null))
			{
				ClientController.Instance.DisableAutoDeckPrestigeUpgrade = DisableAutoDeckPrestigeUpgradeToggle.isOn;
			}
		}		

		private void onClickResetGamesButton()
		{
			// The button is disabled while the dialog is open. It is enabled again either in the
			// OK completion callback or in the cancel handler.
			ResetGamesButton.Instance.interactable = false;
			GameDialog.Show(Localization.Get("ResetGamesDialogMessage"), Localization.Get("OK"), onClickResetGamesOk, Localization.Get("Cancel"), onClickResetGamesCancel, -1f, 0f);
		}
		
		private void onClickResetGamesOk(int token)
		{
			// The confirmation dialog stays open until ResetInProgressGames calls back. Then a
			// success message is shown, the confirmation dialog is closed by its token, and the
			// button is enabled again.
			ClientController.Instance.ResetInProgressGames(this, delegate ()
			{
				GameDialog.Show(Localization.Get("Success"), 1f, -1f);
				GameDialog.Hide(token);
				ResetGamesButton.Instance.interactable = true;
			} );
		}

		private void onClickResetGamesCancel(int token)
		{
			// Cancel only closes the dialog and enables the button again; nothing is reset.
			GameDialog.Hide(token);
			ResetGamesButton.Instance.interactable = true;
		}

		private void resetWarnings()
		{
			ResetWarningsButton.Instance.interactable = false;
			// This dialog has a single OK choice. Confirming it closes the dialog, clears the
			// stored coin-limit warning preferences and enables the button again.
			GameDialog.Show(Localization.Get("Reset"), Localization.Get("OK"), delegate (int tok)
			{
				GameDialog.Hide(tok);
				CoinLimitWarning.ClearPreferences();
				ResetWarningsButton.Instance.interactable = true;
			}, 0f, -1f);
		}
		
		private void applySettings()
		{
			// Settings are saved only when player data is loaded. Without it, changes made in the
			// panel are not saved here.
			if (ClientController.IsInstantiated && ClientController.Instance.HasPlayerData)
			{
				ClientController.Instance.SaveUserSettings();
			}
		}
	}
}
