using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Tab moves the selection from this widget to Next, Shift+Tab to Previous. StaticUpdate, run
	/// by a screen once a frame, does it for whatever is selected.
	/// </summary>
	public class UiNavigation : MonoBehaviour {
		public Selectable Next;
		public Selectable Previous;

		/// <summary>
		/// Selects the widget; an input field is also given the keyboard.
		/// </summary>
		public static void SetCurrent(Selectable selectable) {
			if (selectable == null || EventSystem.current == null)
				return;
			EventSystem.current.SetSelectedGameObject(selectable.gameObject);
			InputField inputField = selectable as InputField;
			if (inputField != null)
				inputField.ActivateInputField();
		}

		public static void StaticUpdate() {
			if (!Input.GetKeyDown(KeyCode.Tab) || EventSystem.current == null)
				return;
			GameObject current = EventSystem.current.currentSelectedGameObject;
			if (current == null)
				return;
			UiNavigation navigation = current.GetComponent<UiNavigation>();
			if (navigation == null)
				return;
			Selectable target = InputController.IsShiftModifier ? navigation.Previous : navigation.Next;
			if (target != null && target.IsInteractable() && target.gameObject.activeInHierarchy)
				SetCurrent(target);
		}
	}
}
