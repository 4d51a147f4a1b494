/*
 * Each input event passes through the same steps: a usability check (the button is active and
 * interactable), an optional sound, the replaceable per-event action, the InteractableEvents given
 * to AddEvents, and finally the base Button handler, so onClick listeners run last. Click and the
 * hotkey poll in Update both send a synthetic left click through OnPointerClick. OnSubmit falls
 * back to the click action when no submit action is set. DoStateTransition copies Selectable's
 * state into CurrentSelectionState and raises OnStateTransitionEvent only when the state changes.
 */
using System;
using BrisaTec.Ccg;
using Moona;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Util {
	/// <summary>
	/// A Button with one replaceable action per event (click, submit, select, pointer ...), press
	/// and hover sounds, a tooltip and a gamepad hotkey. The actions run before onClick's listeners.
	/// </summary>
	public class XButton : Button {
		// The Selectable transition states, in the same order
		public enum EState {
			Normal,
			Highlighted,
			Pressed,
			Selected,
			Disabled,
		}

		/// <summary>
		/// Serializable so the inspector can show the event and wire its listeners.
		/// </summary>
		[Serializable]
		public class StateTransitionEvent : UnityEvent<EState> {
		}

		public MObject PressSound;
		public MObject ReleaseSound;
		public MObject HoverSound;

		public string Tooltip;
		public Vector2 TooltipBias;
		public bool IsTooltipShownWhenNotInteractable;

		// Input manager name of the gamepad input that clicks the button
		public string HotkeyBinding;
		// Shows the hotkey's glyph when one is bound
		public Image HotkeyHint;

		public StateTransitionEvent OnStateTransitionEvent = new StateTransitionEvent();

		public UnityAction<BaseEventData> submitAction;
		public UnityAction<BaseEventData> selectAction;
		public UnityAction<BaseEventData> deselectAction;
		public UnityAction<PointerEventData> clickAction;
		public UnityAction<PointerEventData> pointerEnterAction;
		public UnityAction<PointerEventData> pointerExitAction;
		public UnityAction<PointerEventData> pointerDownAction;

		/// <summary>
		/// Null until AddEvents is called; every handler skips it through ?. while it is null.
		/// </summary>
		InteractableEvents events;

		/// <summary>
		/// Starts as Normal (0) and is updated only by DoStateTransition.
		/// </summary>
		public EState CurrentSelectionState { get; private set; }

		public bool Interactable {
			get { return interactable; }
			set { interactable = value; }
		}

		public static bool VerifySetClickAction(XButton button, UnityAction action) {
			if (XDebug.Verify(button != null)) {
				button.SetClickAction(action);
				return true;
			}
			return false;
		}

		public static bool VerifySetButtonInteractable(XButton button, bool value) {
			if (XDebug.Verify(button != null)) {
				button.Interactable = value;
				return true;
			}
			return false;
		}

		// The label is whichever text component the button holds.
		public void SetText(string text) {
			// The search includes inactive children, and every kind of label found gets the text,
			// so a button holding both a Text and a TextMeshPro label updates both.
			Text label = GetComponentInChildren<Text>(true);
			if (label != null)
				label.text = text;
			TMPro.TextMeshProUGUI tmp = GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
			if (tmp != null)
				tmp.text = text;
			TypogenicText typogenic = GetComponentInChildren<TypogenicText>(true);
			if (typogenic != null)
				typogenic.Text = text;
		}

		public void SetTextColor(Color color) {
			Text label = GetComponentInChildren<Text>(true);
			if (label != null)
				label.color = color;
			TMPro.TextMeshProUGUI tmp = GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
			if (tmp != null)
				tmp.color = color;
			TypogenicText typogenic = GetComponentInChildren<TypogenicText>(true);
			if (typogenic != null)
				typogenic.SetColor(color);
		}

		// A null action clears the click action.
		public void SetClickAction(UnityAction action) {
			// The wrapper drops the event data so a parameterless action fits clickAction's
			// signature.
			clickAction = action == null ? null : (UnityAction<PointerEventData>)(eventData => action());
		}

		public void SetClickAction<TEventData>(UnityAction<TEventData> action) where TEventData : PointerEventData {
			// The action is used as is when it already takes a PointerEventData; otherwise it is
			// wrapped, and the wrapper casts each event's data to TEventData.
			clickAction = action as UnityAction<PointerEventData>;
			if (clickAction == null && action != null)
				clickAction = eventData => action((TEventData)eventData);
		}

		public void SetSubmitAction(UnityAction<BaseEventData> action) {
			submitAction = action;
		}

		public void SetSelectAction(UnityAction<BaseEventData> action) {
			selectAction = action;
		}

		public void SetDeselectAction(UnityAction<BaseEventData> action) {
			deselectAction = action;
		}

		public void SetPointerEnterAction(UnityAction<PointerEventData> action) {
			pointerEnterAction = action;
		}

		public void SetPointerExitAction(UnityAction<PointerEventData> action) {
			pointerExitAction = action;
		}

		public void SetPointerDownAction(UnityAction<PointerEventData> action) {
			pointerDownAction = action;
		}

		/// <summary>
		/// The events are raised along with the actions, after them.
		/// </summary>
		public void AddEvents(InteractableEvents events) {
			this.events = events;
		}

		public void SetHotkeyBinding(string binding, InputController.EGamepadInput input) {
			HotkeyBinding = binding;
			if (HotkeyHint != null)
				HotkeyHint.gameObject.SetActive(!string.IsNullOrEmpty(binding));
		}

		/// <summary>
		/// Clicks the button as a left click would.
		/// </summary>
		public void Click() {
			OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
		}

		/// <summary>
		/// Gates clicks, submits, presses, the hover sound and the hotkey.
		/// </summary>
		bool isUsable {
			get { return IsActive() && IsInteractable(); }
		}

		public override void OnPointerClick(PointerEventData eventData) {
			// Right and middle clicks are ignored entirely, including onClick.
			if (eventData.button != PointerEventData.InputButton.Left || !isUsable)
				return;
			// The release sound plays here and the press sound in OnPointerDown, so one mouse
			// click plays both.
			ReleaseSound?.Play2D();
			clickAction?.Invoke(eventData);
			events?.onClick.Invoke(eventData);
			base.OnPointerClick(eventData);
		}

		public override void OnSubmit(BaseEventData eventData) {
			if (!isUsable)
				return;
			PressSound?.Play2D();
			submitAction?.Invoke(eventData);
			events?.onSubmit.Invoke(eventData);
			// A submit clicks the button when it has a click action and nothing else answers.
			if (submitAction == null && clickAction != null)
				clickAction(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
			// Button's own submit handling then invokes onClick, so in both paths the listeners
			// run after the action.
			base.OnSubmit(eventData);
		}

		public override void OnSelect(BaseEventData eventData) {
			// Base runs first so the selection state is already updated when the action and events
			// run.
			base.OnSelect(eventData);
			selectAction?.Invoke(eventData);
			events?.onSelect.Invoke(eventData);
		}

		public override void OnDeselect(BaseEventData eventData) {
			base.OnDeselect(eventData);
			deselectAction?.Invoke(eventData);
			events?.onDeselect.Invoke(eventData);
		}

		public override void OnPointerDown(PointerEventData eventData) {
			base.OnPointerDown(eventData);
			if (eventData.button != PointerEventData.InputButton.Left || !isUsable)
				return;
			PressSound?.Play2D();
			pointerDownAction?.Invoke(eventData);
			events?.onPointerDown.Invoke(eventData);
		}

		public override void OnPointerEnter(PointerEventData eventData) {
			base.OnPointerEnter(eventData);
			// Only the hover sound depends on usability; the enter action and events also run on a
			// disabled button.
			if (isUsable)
				HoverSound?.Play2D();
			pointerEnterAction?.Invoke(eventData);
			events?.onPointerEnter.Invoke(eventData);
			// Tooltip is a localization key, looked up on each hover; a disabled button shows it
			// only when IsTooltipShownWhenNotInteractable is set.
			if (!string.IsNullOrEmpty(Tooltip) && (IsInteractable() || IsTooltipShownWhenNotInteractable)) {
				string text = Localization.Get(Tooltip);
				TooltipManager<UITooltip>.ShowTooltip(gameObject, TooltipBias, tooltip => tooltip.SetValues(text, TextAnchor.MiddleCenter));
			}
		}

		public override void OnPointerExit(PointerEventData eventData) {
			base.OnPointerExit(eventData);
			pointerExitAction?.Invoke(eventData);
			events?.onPointerExit.Invoke(eventData);
			// This is not tied to interactability, so a tooltip shown on a disabled button is also
			// hidden.
			if (!string.IsNullOrEmpty(Tooltip))
				TooltipManager<UITooltip>.HideTooltip(gameObject);
		}

		protected override void DoStateTransition(SelectionState state, bool instant) {
			base.DoStateTransition(state, instant);
			// The cast works because EState keeps SelectionState's order; Pressed, for example, is
			// 2 in both.
			EState newState = (EState)(int)state;
			// Repeated transitions to the same state update nothing and raise no event.
			if (newState != CurrentSelectionState) {
				CurrentSelectionState = newState;
				OnStateTransitionEvent.Invoke(newState);
			}
		}

		protected virtual void Update() {
			// GetButtonDown is true only on the frame the input goes down, so holding the input
			// clicks once; going through Click applies the same guards and sounds as a mouse
			// click.
			if (!string.IsNullOrEmpty(HotkeyBinding) && isUsable && Input.GetButtonDown(HotkeyBinding))
				Click();
		}
	}
}
