using UnityEngine;
using BrisaTec.Ccg;

namespace BrisaTec.Util {
	/// <summary>
	/// A main-menu band panel with one instance at a time: InstantiateAndShow makes it from a
	/// prefab under the load-in parent on first use and sets the load-in modal state for it with the
	/// instance as actor; HideIfVisible clears that state when popped and only suppresses it when
	/// another panel is pushed over it.
	/// </summary>
	public class XBandPanel<T> : XPanel where T : XBandPanel<T> {
		protected static T instance;

		// Seconds the panel takes to slide off screen
		public float MoveTime = 0.4f;
		// Hiding slides the panel off to the right instead of just fading it
		public bool EnableOffscreenMove;

		bool panelShown;
		Vector2? onscreenPosition;

		public bool PanelShown {
			get { return panelShown; }
		}

		public bool PanelHidden {
			get { return !panelShown; }
		}

		public static T Instance {
			get { return instance; }
		}

		public static bool IsInstantiated {
			get { return instance != null; }
		}

		public static bool InstantiateAndShow(EPanel panel, T prefab, Transform parent, bool pushed, bool immediate = false, object param = null) {
			if (instance == null) {
				if (!XDebug.Verify(prefab != null) || !XDebug.Verify(parent != null))
					return false;
				instance = Instantiate(prefab, parent);
				if (!XDebug.Verify(instance != null))
					return false;
			}
			ClientController.SetModalStateForPanel(panel, ModalState.MainMenuLoadInPanel, instance, pushed, () => { HideIfVisible(true); });
			instance.Show(immediate, param);
			return true;
		}

		public static void HideIfVisible(bool popped) {
			if (instance == null)
				return;
			ClientController.ClearOrSuppressModalStateForPanel(ModalState.MainMenuLoadInPanel, instance, popped);
			if (instance.IsActive())
				instance.Hide(false);
		}

		public override void Show(bool immediate = false) {
			Show(immediate, null);
		}

		/// <summary>
		/// A panel that slid off screen slides back.
		/// </summary>
		public virtual void Show(bool immediate = false, object param = null) {
			panelShown = true;
			base.Show(immediate);
			if (onscreenPosition.HasValue) {
				if (immediate) {
					StopMovement();
					AnchoredPosition = onscreenPosition.Value;
				} else
					MoveTo(onscreenPosition.Value, AnchoredPosition, MoveTime);
				onscreenPosition = null;
			}
		}

		public override void Hide(bool immediate = false) {
			panelShown = false;
			if (immediate || !EnableOffscreenMove || !gameObject.activeSelf) {
				base.Hide(immediate);
				return;
			}
			if (!onscreenPosition.HasValue)
				onscreenPosition = AnchoredPosition;
			RectTransform parent = transform.parent as RectTransform;
			float distance = parent != null ? parent.rect.width : Width;
			MoveTo(onscreenPosition.Value + new Vector2(distance, 0f), AnchoredPosition, MoveTime);
			if (GetComponent<XPanelFade>() != null)
				base.Hide(null, MoveTime);
			else
				MonoBehaviourUtil.DoAfterDelay(this, MoveTime, () => {
					if (!panelShown)
						gameObject.SetActive(false);
				});
		}

		protected override void Awake() {
			base.Awake();
			if (instance == null)
				instance = (T)this;
		}

		protected override void OnDestroy() {
			if (instance == this)
				instance = null;
			base.OnDestroy();
		}
	}
}
