using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Daily missions tile for the weekly chest: opens it when it can be opened, and otherwise
	/// says why not (cooldown or emblems). TileInteractable off keeps the open button disabled.
	/// </summary>
	public class WeeklyChestMission : MonoBehaviour
	{
		public Button OpenButton;
		public Text StatusText;

		private bool tileInteractable = true;

		public bool TileInteractable
		{
			get { return tileInteractable; }
			set
			{
				tileInteractable = value;
				updateDisplay();
			}
		}

		private void Awake()
		{
			if (XDebug.Verify(OpenButton != null))
				OpenButton.onClick.AddListener(onClickOpen);
		}

		private void OnEnable()
		{
			updateDisplay();
		}

		private void updateDisplay()
		{
			string error = ClientController.Instance.SStoreWeeklyChest?.CanOpen();
			if (OpenButton != null)
				OpenButton.interactable = tileInteractable && error == null;
			if (StatusText != null)
				StatusText.text = error != null ? Localization.Get(error) : string.Empty;
		}

		private void onClickOpen()
		{
			if (!tileInteractable)
				return;
			OpenButton.interactable = false;
			ClientController.Instance.OpenWeeklyChest((rewards, error) =>
			{
				if (error == null)
				{
					ClientController.Instance.ApplyRewards(rewards, MatchType.None, !ClientController.Instance.IsStandAlone);
					RewardsController.InstantiateAndShow(null, rewards, () => RewardsController.Instance.Hide());
				}
				if (this == null)
					return;
				updateDisplay();
				if (error != null && StatusText != null)
					StatusText.text = Localization.Get(error);
			});
		}
	}
}
