/*
 * Shows progress toward the daily-wins reward: the reward count, a bar up to
 * GameSettings.DailyWinRewards, and a completed label once the wins reach that count. It refreshes
 * when enabled and on each DailyWins property change, through a handler that is registered in
 * OnEnable and removed in OnDisable.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class DailySinglesMission : MonoBehaviour
	{
		public Text CardsText;
		public ProgressBar Progress;
		public Text CompletedText;
		public Animator Animator;

		private const string completedKey = "DailySingles_Completed";
		
		private void OnEnable()
		{
			updateDisplay(true);
			ClientController.Instance.RegisterPropertyChangeHandler(Property.DailyWins, propertyChangeHandler);
		}

		private void OnDisable()
		{
			// The handler is unregistered only while the application runs, so shutdown does not
			// reach ClientController.Instance.
			if (!ClientController.HasApplicationQuit)
				ClientController.Instance.UnregisterPropertyChangeHandler(Property.DailyWins, propertyChangeHandler);
		}

		public void propertyChangeHandler(Property property, int value)
		{
			updateDisplay(false);
		}

		private void updateDisplay(bool firstUpdate)
		{
			var animateUpdate = false;
			GameSettings gameSettings = ClientController.Instance.GameSettings;
			PlayerData playerData = ClientController.Instance.PlayerData;

			var newText = gameSettings.DailyWinRewards.ToString();
			// Each value is compared before it is assigned, so any change to the text, maximum or
			// current value marks the refresh as one to animate.
			animateUpdate = animateUpdate || CardsText.text != newText;
			CardsText.text = newText;

			// This flag means the threshold is reached. For example, with DailyWinRewards 3, 2
			// wins show a bar at 2/3, and 3 wins hide the bar and show the completed label.
			var hasPlayerData = playerData.DailyWins >= gameSettings.DailyWinRewards;
			Progress.gameObject.SetActive(!hasPlayerData);
			animateUpdate = animateUpdate || Progress.MaximumValue != gameSettings.DailyWinRewards;
			Progress.MaximumValue = gameSettings.DailyWinRewards;
			animateUpdate = animateUpdate || Progress.CurrentValue != playerData.DailyWins;
			Progress.CurrentValue = playerData.DailyWins;

			CompletedText.gameObject.SetActive(hasPlayerData);
			CompletedText.text = Localization.GetFormatted(completedKey, playerData.DailyWins);

			// The first refresh after enabling never animates.
			if (animateUpdate && !firstUpdate)
				Animator.SetTrigger("Update");
		}
	}
}
