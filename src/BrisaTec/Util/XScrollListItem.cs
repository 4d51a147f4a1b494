using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Util {
	/// <summary>
	/// A row of an XScrollList: a label, a value, a highlight shown while hovered, and a click that
	/// goes to the list's OnClick while the row is interactable.
	/// </summary>
	public class XScrollListItem : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler {
		public XTextLabel Label;
		public XPanel Highlight;

		bool interactable = true;

		public XScrollList ScrollList { get; set; }
		public int Value { get; set; }

		/// <summary>
		/// A text that is a localization key is shown localized.
		/// </summary>
		public virtual void Init(XScrollList scrollList, string text, int value) {
			ScrollList = scrollList;
			Value = value;
			if (Label != null)
				Label.Text = text != null && BrisaTec.Ccg.Localization.HasKey(text) ? BrisaTec.Ccg.Localization.Get(text) : text;
			if (Highlight != null)
				Highlight.Hide(true);
		}

		// A row shown again starts without the hover highlight.
		protected virtual void OnEnable() {
			if (Highlight != null)
				Highlight.Hide(true);
		}

		public virtual bool Interactable {
			get { return interactable; }
			set {
				interactable = value;
				if (!value && Highlight != null)
					Highlight.Hide(true);
			}
		}

		public virtual void OnPointerClick(PointerEventData eventData) {
			if (Interactable && ScrollList != null)
				ScrollList.Click(this);
		}

		public virtual void OnPointerEnter(PointerEventData eventData) {
			if (Interactable && Highlight != null)
				Highlight.Show();
		}

		public virtual void OnPointerExit(PointerEventData eventData) {
			if (Highlight != null)
				Highlight.Hide();
		}
	}
}
