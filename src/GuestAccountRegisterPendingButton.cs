/*
 * Provides a hover panel for a guest account whose email is still unverified. Entering the pointer
 * zone opens a subpanel through a lerp toggle and leaving closes it; the subpanel offers
 * resend-email and change-email buttons. The instructions text shows the player's email at Start
 * and again whenever OnEmailUpdated is called.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
	public class GuestAccountRegisterPendingButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		public XButton ResendEmailButton;
		public XButton ChangeEmailButton;
		public LerpToggleBase SubpanelLerpToggle;

		public Text Instructions;

		public RectTransform PointerZone;

		// Use this for initialization
		void Start()
		{
			if (XDebug.Verify(ResendEmailButton != null))
			{
				ResendEmailButton.SetClickAction(OnResendEmailButtonClicked);
			}
			if (XDebug.Verify(ChangeEmailButton != null))
			{
				ChangeEmailButton.SetClickAction(OnChangeEmailButtonClicked);
			}
			OnEmailUpdated();
		}

		public void OnEmailUpdated()
		{
			Instructions.text = Localization.GetFormatted("MainMenu_UnverifiedDesc", ClientController.Instance.PlayerData.Email);
		}

		private void OnResendEmailButtonClicked()
		{
			// The button stays disabled until the server callback returns, which blocks repeated
			// resend requests while one is pending.
			ResendEmailButton.interactable = false;
			ClientController.Instance.ResendAccountVerificationEmail((error) =>
			{   
				OnAccountVerificationEmailResent(error);
			});
		}

		void OnAccountVerificationEmailResent(string error)
		{
			ResendEmailButton.interactable = true;
			// A returned error string is used as a localization key; a null error shows the
			// success message. Closing the box also closes the subpanel.
			MainMenu2.Instance.MessageBox.Show(Localization.Get(error ?? "MainMenu_VerifyEmailResent"),
			() => {
				MainMenu2.Instance.MessageBox.Hide(0.25f);
				SubpanelLerpToggle.IsOn = false;
			});
		}

		private void OnChangeEmailButtonClicked()
		{
			// The subpanel is closed as the change-email panel opens.
			MainMenu2.Instance.ChangeEmailPanel.Show();
			SubpanelLerpToggle.IsOn = false;
		}

		private void OnDestroy()
		{
		}

		public void OnPointerEnter(PointerEventData eventData) {
			// The toggle is driven only by pointer enter and exit, so the subpanel follows the
			// hover.
			SubpanelLerpToggle.IsOn = true;
		}

		public void OnPointerExit(PointerEventData eventData) {
			SubpanelLerpToggle.IsOn = false;
		}
    }
}
