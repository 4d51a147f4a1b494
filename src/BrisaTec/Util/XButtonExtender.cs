using UnityEngine;
using UnityEngine.Events;

namespace BrisaTec.Util {
	/// <summary>
	/// Gives a layout a handle on the XButton it holds, on the same GameObject or below it.
	/// </summary>
	public class XButtonExtender : MonoBehaviour {
		XButton button;

		public XButton Button {
			get {
				if (button == null)
					button = GetComponentInChildren<XButton>(true);
				return button;
			}
		}

		public bool Interactable {
			get { return Button != null && Button.Interactable; }
			set {
				if (Button != null)
					Button.Interactable = value;
			}
		}

		public void SetClickAction(UnityAction action) {
			if (XDebug.Verify(Button != null))
				Button.SetClickAction(action);
		}
	}
}
