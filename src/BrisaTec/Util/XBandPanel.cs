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

		protected EPanel panel;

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
			instance.panel = panel;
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

		public virtual void Show(bool immediate = false, object param = null) {
			base.Show(immediate);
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
