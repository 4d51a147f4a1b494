/*
 * A confirmation popup for rerolling one daily mission. Initialize turns off input on the panel's
 * canvas group, shows the popup, listens for full-screen overlay clicks and registers a modal
 * state with OnCancel as its cancel callback. Confirming asks the panel to reroll and then clears
 * that modal state, and an overlay click also clears it. OnCancel fades the toggle out and
 * restores panel input, and the popup destroys itself once the fade finishes.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class DailyMissionRerollConfirmation : MonoBehaviour
	{
		public LerpToggleBase LerpToggle;
		DailyMissionsPanel Panel; // Set by Panel
		DailyMission DailyMission; // Set by Panel
		CanvasGroup PanelCanvasGroup;

		/// <summary>
		/// Called from Panel when we are first instantiated by it.
		/// </summary>
		public void Initialize(DailyMissionsPanel panel, DailyMission dailyMission )
		{
			Panel = panel;
			DailyMission = dailyMission;
			PanelCanvasGroup = Panel.GetComponent<CanvasGroup>();
			// A panel without a CanvasGroup keeps taking input while the popup is open.
			if (PanelCanvasGroup != null)
			{
				PanelCanvasGroup.interactable = false;
				PanelCanvasGroup.blocksRaycasts = false;
			}
			gameObject.SetActive(true);
			FullScreenOverlay.Instance.OnPointerClickEvent += OnFullScreenOverlayClick;
			ModalStates.Instance.Set(ModalState.DailyMissionRerollConfirmation, null, OnCancel);
		  LerpToggle.IsOn = true;

		}

		#region UI Event Handlers (Set through unity editor)

		public void OnRerollClicked()
		{
			Panel.Reroll(DailyMission);
			ModalStates.Instance.Clear(ModalState.DailyMissionRerollConfirmation, null);
		}
		void OnFullScreenOverlayClick(object sender, System.EventArgs args)
		{
			// The popup unsubscribes first, so that later overlay clicks no longer run this
			// handler.
			FullScreenOverlay.Instance.OnPointerClickEvent -= OnFullScreenOverlayClick;
			ModalStates.Instance.Clear(ModalState.DailyMissionRerollConfirmation, null);
		}

		void OnCancel()
		{
			// The handler subscribes before the fade starts so that the completion event is not
			// missed.
			LerpToggle.OnLerpComplete += OnLerpComplete;
			LerpToggle.IsOn = false;
			if (PanelCanvasGroup != null)
			{
				PanelCanvasGroup.interactable = true;
				PanelCanvasGroup.blocksRaycasts = true;
			}
		}

		void OnLerpComplete( object sender, LerpCompleteArgs args )
		{
			// The handler unsubscribes before destruction so that the toggle holds no handler on a
			// destroyed object.
			LerpToggle.OnLerpComplete -= OnLerpComplete;
			Destroy(gameObject);

		}

		#endregion
	}
}
