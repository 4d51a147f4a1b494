using System;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	public class CancelModalPanelClosedEventArgs : EventArgs {
		// true when the player closed the panel with its cancel button
		public bool Canceled { get; private set; }

		public CancelModalPanelClosedEventArgs(bool canceled) {
			Canceled = canceled;
		}
	}

	/// <summary>
	/// A modal "please wait" message with a cancel button, one instance made on first use. Closed
	/// fires each time the panel hides, telling whether the player cancelled.
	/// </summary>
	public class CancelModalPanel : XPanel {
		public Text Label;
		public ProxyButton CancelButton;

		static CancelModalPanel instance;
		bool canceled;

		public event EventHandler<CancelModalPanelClosedEventArgs> Closed;

		public static CancelModalPanel Instance {
			get { return instance; }
		}

		public static bool IsInstantiated {
			get { return instance != null; }
		}

		public string Text {
			get { return Label != null ? Label.text : null; }
			set {
				if (Label != null)
					Label.text = value;
			}
		}

		public static bool InstantiateAndShow(Transform parent, bool pushed, bool immediate) {
			if (!IsInstantiated) {
				instance = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.CancelModalPanel, parent, false);
				ProxyButton.VerifySetButtonClickHandler(instance.CancelButton, instance.onCancelClicked);
			}
			instance.canceled = false;
			instance.Show(immediate);
			ClientController.SetModalStateForPanel(EPanel.CancelModalPanel, ModalState.CancelModalPanel, instance, pushed, () => {
				instance.HideIfVisible(true, false);
			});
			return true;
		}

		/// <summary>
		/// A panel whose modal state is already gone was closed with Escape, which cancels like
		/// the button.
		/// </summary>
		public void HideIfVisible(bool popped, bool immediate) {
			if (popped && IsActive() && !ModalStates.Instance.IsActive(ModalState.CancelModalPanel, this))
				canceled = true;
			ClientController.ClearOrSuppressModalStateForPanel(ModalState.CancelModalPanel, this, popped);
			if (!IsActive())
				return;
			Hide(immediate);
			// Hidden under a pushed panel, it is not closed.
			if (!popped)
				return;
			bool wasCanceled = canceled;
			canceled = false;
			Closed?.Invoke(this, new CancelModalPanelClosedEventArgs(wasCanceled));
		}

		void onCancelClicked() {
			canceled = true;
			if (SceneSingleton<MainMenu2>.IsInstantiated)
				SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.CancelModalPanel);
			else
				HideIfVisible(true, false);
		}

		protected override void OnDestroy() {
			if (instance == this)
				instance = null;
			base.OnDestroy();
		}
	}
}
