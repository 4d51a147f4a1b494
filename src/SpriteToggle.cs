/*
 * Shows a two-state toggle through one Image, picking among base, highlight and press sprites from
 * three flags: on or off, pointer inside, and left button down. Pointer handlers update the flags
 * and redraw, and a left click flips the state. OnToggled fires only on a real change of state.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg {

/// <summary>
/// A toggle that uses a sprite for its representation.
/// </summary>
public class SpriteToggle : MonoBehaviour,
	IPointerDownHandler, IEventSystemHandler, IPointerUpHandler,
	IPointerEnterHandler, IPointerExitHandler,
	IPointerClickHandler
{
	[System.Serializable]
	public class SpriteToggleEvent : UnityEvent<bool> { }

	[SerializeField]
	private bool isOn;

	[Tooltip("The sprite to display when toggled on.")]
	public Sprite SpriteOn;
	[Tooltip("The sprite to display when toggled off.")]
	public Sprite SpriteOff;

	[Tooltip("The highlight to display when moused over when on.")]
	public Sprite HighlightOn;	
	[Tooltip("The highlight to display when moused over when off.")]
	public Sprite HighlightOff;

	[Tooltip("The highlight to display when toggled on and pressed.")]
	public Sprite PressOn;
	[Tooltip("The highlight to display when toggled off and pressed.")]
	public Sprite PressOff;

	public Image TargetGraphic;

	private bool pointerInside;
	private bool pointerDown;

	[Tooltip("Raised when toggled.")]
	public SpriteToggleEvent OnToggled;


	public bool IsOn {
		get {
			return this.isOn;
		}
		set {
			// Setting the current value does nothing, so neither a redraw nor OnToggled happens.
			if (isOn != value) {
				isOn = value;
				UpdateSprite();
				RaiseOnToggledEvent();
			}
		}
	}

	public void Toggle() {
		IsOn = !isOn;
	}

	void Start() {
		UpdateSprite();
	}

	void UpdateSprite() {
		if (pointerDown) {
			UpdateSpritePointerDown();
		}
		else {
			UpdateSpritePointerUp();
		}
	}

	void UpdateSpritePointerInside() {
		if (isOn) {
			// A missing highlight sprite falls back to the plain sprite for that state.
			TargetGraphic.sprite = HighlightOn ?? SpriteOn;
		}
		else {
			TargetGraphic.sprite = HighlightOff ?? SpriteOff;
		}
	}

	void UpdateSpritePointerOutside() {
		if (isOn) {
			TargetGraphic.sprite = SpriteOn;
		}
		else {
			TargetGraphic.sprite = SpriteOff;
		}
	}

	void UpdateSpritePointerDown() {
		if (isOn) {
			// A missing press sprite falls back to the highlight while the pointer is inside, else
			// to the plain sprite.
			if (PressOn != null) {
				TargetGraphic.sprite = PressOn;
			}
			else if (pointerInside) {
				TargetGraphic.sprite = HighlightOn ?? SpriteOn;
			}
			else {
				TargetGraphic.sprite = SpriteOn;
			}
		}
		else {
			if (PressOff != null) {
				TargetGraphic.sprite = PressOff;
			}
			else if (pointerInside) {
				TargetGraphic.sprite = HighlightOff ?? SpriteOff;
			}
			else {
				TargetGraphic.sprite = SpriteOff;
			}
		}
	}

	void UpdateSpritePointerUp() {
		if (pointerInside) {
			UpdateSpritePointerInside();
		}
		else {
			UpdateSpritePointerOutside();
		}
	}

	public void OnPointerEnter(PointerEventData eventData) {
		pointerInside = true;
		UpdateSpritePointerInside();
	}

	public void OnPointerExit(PointerEventData eventData) {
		pointerInside = false;
		UpdateSpritePointerOutside();
	}

	public void OnPointerDown(PointerEventData eventData) {
		// Only the left button counts as a press, matching the left-only click.
		if (eventData.button == PointerEventData.InputButton.Left) {
			pointerDown = true;
			UpdateSpritePointerDown();
		}
	}

	public void OnPointerUp(PointerEventData eventData) {
		if (eventData.button == PointerEventData.InputButton.Left) {
			pointerDown = false;
			UpdateSpritePointerUp();
		}
	}

	public void OnPointerClick(PointerEventData eventData) {
		if (eventData.button == PointerEventData.InputButton.Left) {
			// The click comes after pointer-up, so the redraw shows the hover or plain sprite for
			// the new state.
			Toggle();
			UpdateSprite();
		}
	}

	void RaiseOnToggledEvent() {
		if (OnToggled != null) {
			OnToggled.Invoke(isOn);
		}
	}
}

}
