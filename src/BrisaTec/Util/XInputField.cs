using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Util {
	/// <summary>
	/// An InputField with an optional button that clears the text, shown only while there is text
	/// to clear.
	/// </summary>
	public class XInputField : InputField {
		public Button ClearTextButton;

		XInputFieldEvents events;
		bool enableClearTextButton;

		public InputField InputField {
			get { return this; }
		}

		public bool Interactable {
			get { return interactable; }
			set { interactable = value; }
		}

		public bool EnableClearTextButton {
			get { return enableClearTextButton; }
			set {
				enableClearTextButton = value;
				updateClearTextButton();
			}
		}

		/// <summary>
		/// The events are raised after the field's own listeners.
		/// </summary>
		public void AddEvents(XInputFieldEvents events) {
			this.events = events;
		}

		protected override void Start() {
			base.Start();
			onValueChanged.AddListener(value => {
				updateClearTextButton();
				events?.onValueChanged.Invoke(value);
			});
			onEndEdit.AddListener(value => events?.onEndEdit.Invoke(value));
			if (ClearTextButton != null)
				ClearTextButton.onClick.AddListener(() => text = string.Empty);
			updateClearTextButton();
		}

		public override void OnSelect(BaseEventData eventData) {
			base.OnSelect(eventData);
			events?.onSelect.Invoke(eventData);
		}

		public override void OnDeselect(BaseEventData eventData) {
			base.OnDeselect(eventData);
			events?.onDeselect.Invoke(eventData);
		}

		void updateClearTextButton() {
			if (ClearTextButton != null)
				ClearTextButton.gameObject.SetActive(enableClearTextButton && !string.IsNullOrEmpty(text));
		}
	}
}
