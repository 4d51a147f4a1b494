/*
 * Turns pointer events on a 3D sprite into OnClick calls, while the Interactable setter and the
 * hover handlers both recolour the sprite through updateColor.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg {
	/// <summary>
	/// A clickable sprite in the 3D scene. While not interactable it is greyed and ignores the
	/// pointer.
	/// </summary>
	public class ButtonSprite : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler {
		public SpriteRenderer Sprite;
		public Color NormalColor = Color.white;
		public Color HoverColor = Color.white;
		public Color DisabledColor = Color.gray;
		public UnityEvent OnClick = new UnityEvent();

		bool interactable = true;
		bool hovered;

		public bool Interactable {
			get { return interactable; }
			set {
				interactable = value;
				// A disabled collider is no longer hit by a physics raycaster, so the pointer
				// passes through; the colour is refreshed at once.
				Collider c = GetComponent<Collider>();
				if (c != null)
					c.enabled = value;
				updateColor();
			}
		}

		public void OnPointerClick(PointerEventData eventData) {
			if (interactable)
				OnClick.Invoke();
		}

		public void OnPointerEnter(PointerEventData eventData) {
			hovered = true;
			updateColor();
		}

		public void OnPointerExit(PointerEventData eventData) {
			hovered = false;
			updateColor();
		}

		/// <summary>
		/// Disabled takes precedence over hover: a hovered sprite that is not interactable still
		/// shows DisabledColor.
		/// </summary>
		void updateColor() {
			if (Sprite != null)
				Sprite.color = !interactable ? DisabledColor : hovered ? HoverColor : NormalColor;
		}
	}
}
