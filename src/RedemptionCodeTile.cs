/*
 * A store tile where the player types a redemption code and submits it to the client controller.
 * Initialize wires the product and submit buttons and a state-transition listener, snaps the tile
 * closed, and sets Initialized one frame later. Zoom opens the details panel and focuses the code
 * field once that lerp completes; Unzoom reverses the toggles and button state. Submitting sets
 * the processing modal state and shows an overlay. The response either shows a localized error or
 * applies and displays the rewards, after which the overlay fades out and is deactivated.
 */
using BrisaTec.Util;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class RedemptionCodeTile : MonoBehaviour, IStoreTile
	{
		/// <summary>
		/// Hashed once, so highlight updates look up and set the animator parameter by integer id
		/// instead of by string.
		/// </summary>
		private static readonly int AnimatorBoolHighlight = Animator.StringToHash("Highlight");

		public Text Title;
		public MainMenuProxyButton ProductButton;
		public Animator ProductAnimator;
		public ProxyInputField ProxyCodeInputField;
		public ProxyButton ProxySubmitButton;
		public LerpToggleBase ProductButtonLerpToggle;
		public LerpToggleBase DetailsLerpToggle;
		public LerpToggleBase ProcessingLerpToggle;
		public RectTransform animRoot;

		/// <summary>
		/// Set true only by DeferredInitialized, one frame after Initialize queues it.
		/// </summary>
		private bool Initialized;
		
		public StorePanel StorePanel { get; private set; }

		public StoreDisplayData StoreDisplayData { get; private set; }

		public MonoBehaviour MonoBehaviour => this;

		public bool IsZoomable => true;

		public RectTransform AnimRoot => animRoot;

		public Vector2 ZoomOffset => Vector2.zero;

		/// <summary>
		/// The tile counts as zoomed while the store confirmation modal state is active, which
		/// suppresses hover highlighting.
		/// </summary>
		private bool IsZoomed() { return ModalStates.Instance.IsActive(ModalState.StoreConfirmation); }

		public bool IsQualifiedToShow => true;

		public void Initialize(StorePanel storePanel, StoreDisplayData storeDisplayData)
		{
			this.StorePanel = storePanel;
			this.StoreDisplayData = storeDisplayData;

			// Uses Name when DisplayName is null or empty; whichever is chosen is used as the key
			// for Localization.Get.
			UITextUtility.VerifySetText(Title, Localization.Get(!string.IsNullOrEmpty(this.StoreDisplayData.DisplayName) ? this.StoreDisplayData.DisplayName : this.StoreDisplayData.Name));
			ProxyButton.VerifySetButtonClickHandler(ProductButton, () =>
			{
				// A click is forwarded to the store panel with a new pointer event built on the
				// current event system.
				this.StorePanel.OnPointerClick(this, new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
			});
			ProductButton.Instance.OnStateTransitionEvent.AddListener(onProductButtonStateTransition);

			ProxyButton.VerifySetButtonClickHandler(ProxySubmitButton, OnSubmitButtonClicked);

			// start tile off
			if (DetailsLerpToggle != null)
				DetailsLerpToggle.SnapTo(0);
			// The button toggle is snapped to 0 first, so switching it on starts from the off
			// position while the details panel stays closed.
			if (ProductButtonLerpToggle != null)
			{
				ProductButtonLerpToggle.SnapTo(0);
				ProductButtonLerpToggle.IsOn = true;
			}

			OnStoreOpening();
			// Until the next frame, OnStoreOpening requeues itself each frame while the object is
			// active in the hierarchy.
			MonoBehaviourUtil.DoNextFrame(this, DeferredInitialized);
		}

		private void DeferredInitialized()
		{
			Initialized = true;
		}

		public void OnStoreOpening()
		{
			if (!Initialized && gameObject.activeInHierarchy)
			{
				MonoBehaviourUtil.DoNextFrame(this, OnStoreOpening);
				return;
			}
		}
		
		public void OnStoreOpened() { }

		public void OnStoreClosing() { }

		public void OnStoreClosed() { }

		/// <summary>
		/// Unsubscribes itself on the first completion toward on, so the code field is focused once
		/// per zoom; a completion toward off leaves the handler attached.
		/// </summary>
		private void onZoomed(object sender, LerpCompleteArgs args)
		{
			if (args.IsOn)
			{
				DetailsLerpToggle.OnLerpComplete -= onZoomed;
                if (XDebug.Verify(ProxyCodeInputField != null))
                {
                    ProxyCodeInputField.Instance.Select();
                }
			}
		}

		public void Zoom()
		{
			tryAnimatorSetBool(AnimatorBoolHighlight, false);
			if (ProductButtonLerpToggle != null)
				ProductButtonLerpToggle.IsOn = false;
			// onZoomed runs when this lerp completes, and it then focuses the code field.
			if (DetailsLerpToggle != null)
				DetailsLerpToggle.SetIsOnWithComplete(true, onZoomed);

			if (XDebug.Verify(ProductButton != null))
			{
				ProductButton.SetButtonForceSelected(true);
				ProductButton.Interactable = false;
			}

			StorePanel.SetInfoText(null, null);
		}

		public void Unzoom()
		{
			if (ProductButtonLerpToggle != null)
				ProductButtonLerpToggle.IsOn = true;
			if (DetailsLerpToggle != null)
				DetailsLerpToggle.IsOn = false;

			if (XDebug.Verify(ProductButton != null))
			{
				ProductButton.SetButtonForceSelected(false);
				ProductButton.Interactable = true;
			}
		}

		private void onProductButtonStateTransition(XButton.EState state)
		{
			// Highlighting needs both the Highlighted state and an inactive confirmation modal;
			// any other state clears the animator flag.
			bool isHighlighted = !IsZoomed() && state == XButton.EState.Highlighted;

			tryAnimatorSetBool(AnimatorBoolHighlight, isHighlighted);

			if (isHighlighted)
				updateStoreInfoText();
		}

		private void updateStoreInfoText() {
			StorePanel.SetInfoText(StoreTile.GetProductName(this.StoreDisplayData),
								   StoreTile.GetShortProductDescription(this.StoreDisplayData));
		}

		private void OnSubmitButtonClicked()
		{
			// Set before the request, and cleared only by HideProcessing, which both the error and
			// the rewards paths reach.
			ModalStates.Instance.Set(ModalState.StoreConfirmationProcessing);
			ProcessingLerpToggle.gameObject.SetActive(true);
			ProcessingLerpToggle.IsOn = true;

			if (XDebug.Verify(ProxyCodeInputField != null))
            {
                // The server reply comes back to OnCodeRedeemResponse as either an error string or
                // rewards.
                GlobalSingleton<ClientController>.Instance.RedeemCode(ProxyCodeInputField.Text, OnCodeRedeemResponse);
            }
        }

		private void OnCodeRedeemResponse(string error, Rewards rewards)
		{
			// Any non-null error, even an empty string, counts as failure: it is shown in an OK
			// dialog and the overlay is hidden, with the typed code left in the field.
			if (error != null)
			{
				GameDialog.ShowOk(Localization.TryLocalize(error));
				HideProcessing();
				return;
			}

			// Only a successful redemption clears the field.
			ProxyCodeInputField.Text = string.Empty;

			// The third argument is true only when the client is not standalone.
			GlobalSingleton<ClientController>.Instance.ApplyRewards(rewards,
			                                                        MatchType.None,
			                                                        !GlobalSingleton<ClientController>.Instance.IsStandAlone);
			// OnShownRewards runs when the rewards display calls back; it hides the rewards
			// controller and the processing overlay.
			RewardsController.InstantiateAndShow(null, rewards, OnShownRewards);
		}

		private void OnShownRewards()
		{
			SceneSingleton<RewardsController>.Instance.Hide();
			HideProcessing();
		}

		private void HideProcessing()
		{
			ModalStates.Instance.Clear(ModalState.StoreConfirmationProcessing);
			// The overlay is reactivated before fading out so the lerp can run;
			// OnProcessingLerpToggleComplete deactivates it when the fade to off finishes.
			ProcessingLerpToggle.gameObject.SetActive(true);
			ProcessingLerpToggle.SetIsOnWithComplete(false, OnProcessingLerpToggleComplete);
		}

	    public bool IsActiveSelf => gameObject.activeSelf;

	    public void SetActive(bool active)
	    {
	        gameObject.SetActive(active);
	    }

		private void OnProcessingLerpToggleComplete(object sender, LerpCompleteArgs args)
		{
			if (!args.IsOn)
			{
				ProcessingLerpToggle.OnLerpComplete -= OnProcessingLerpToggleComplete;
				ProcessingLerpToggle.gameObject.SetActive(false);
			}
		}

	    public void OnNotQualifiedToShow()
	    {
	        SetActive(false);
	    }

		private void tryAnimatorSetBool(int animParam, bool paramValue)
		{
			// Sets the bool only if the animator exists, is active and enabled, and declares a
			// parameter with that hash; otherwise the call does nothing.
			if (ProductAnimator != null && ProductAnimator.isActiveAndEnabled && ProductAnimator.parameters.Any(value => value.nameHash == animParam))
				ProductAnimator.SetBool(animParam, paramValue);
		}
	}
}
