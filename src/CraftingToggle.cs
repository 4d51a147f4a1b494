/*
 * Cycles a three-state crafting selector through None, Unmake and Make on left click or submit,
 * showing one background per state and switching which symbol is visible and its colour. Every
 * state change goes through set, which stores the state, runs playEffect to fade the matching
 * background in and the other two out, plays the new state's sound and then fires onValueChanged.
 * Start and OnEnable redraw instantly and silently so the visuals match the serialized state.
 * Pointer handlers add hover and press sounds and show or hide a localized tooltip picked by the
 * current state.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec.Util;
using Moona;

namespace BrisaTec.Ccg {
    [RequireComponent(typeof(RectTransform))]
	public class CraftingToggle : Selectable, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, ISubmitHandler, ICanvasElement
	{
		/// <summary>
		/// None makes state changes snap with a zero-length fade; Fade cross-fades alpha over 0.1
		/// seconds.
		/// </summary>
		public enum ToggleTransition
        {
			None = 0,
			Fade
		}
		
        public Graphic BackgroundNone;
		public Graphic BackgroundUnmake;
		public Graphic BackgroundMake;		
		public Graphic SymbolUnmake;
		public Graphic SymbolMake;

		public MObject HoverSound;
		public MObject PressSound;
		public MObject ToggleNoneSound;
		public MObject ToggleUnmakeSound;
		public MObject ToggleMakeSound;
		/// <summary>
		/// These are localization keys passed to Localization.Get in updateTooltip; a null or empty
		/// key means no tooltip is shown for that state.
		/// </summary>
		public string MouseOverNone;
		public string MouseOverUnmake;
		public string MouseOverMake;

	    public ToggleTransition toggleTransition = ToggleTransition.Fade;

	    public class ToggleEvent : UnityEvent<bool>
	    {
	    }
		/// <summary>
		/// Invoked after each real state change made through State or ToggleNext, always with true,
		/// so listeners must read State to learn the new value.
		/// </summary>
		public ToggleEvent onValueChanged = new ToggleEvent();

		/// <summary>
		/// Serialized so the starting state can be chosen in the inspector; Start and OnEnable draw
		/// it.
		/// </summary>
		[SerializeField] private CraftingToggleState m_state;

		protected CraftingToggle() {}

        public virtual void Rebuild(CanvasUpdate executing) {}

		protected override void Start()
        {
            // Instant and without sounds, so a toggle sound does not play merely because the
            // control appears.
            playEffect(true, false);
        }

		protected override void OnEnable()
        {
			base.OnEnable();
			playEffect(true, false);
		}

		protected override void OnDisable()
		{
			base.OnDisable();
		}

		public CraftingToggleState State
		{
			// Routed through set, so assigning the current value does nothing, while a real change
			// plays effects and fires onValueChanged.
			set { set(value); }

			get { return m_state; }
		}

		/// <summary>
		/// Cycles None to Unmake to Make and back to None; any value outside those three members
		/// falls back to Unmake.
		/// </summary>
		private CraftingToggleState getNextState()
		{
			switch (m_state)
			{
				case CraftingToggleState.None:
					return CraftingToggleState.Unmake;

				case CraftingToggleState.Unmake:
					return CraftingToggleState.Make;

				case CraftingToggleState.Make:
					return CraftingToggleState.None;
			}
			return CraftingToggleState.Unmake;
		}

		public void ToggleNext()
		{
			// Inactive or non-interactable toggles ignore clicks and submits entirely.
			if (!IsActive() || !IsInteractable())
            {
				return;
			}

			set(getNextState());
		}

		private void set(CraftingToggleState value)
		{
			set(value, sendCallback: true);
		}

		private void set(CraftingToggleState value, bool sendCallback)
		{
			// Re-setting the same state plays no sound and raises no callback.
			if (m_state == value)
            {
				return;
			}

			m_state = value;

			// Sounds are on here; the fade is instant only when toggleTransition is None.
			playEffect(toggleTransition == ToggleTransition.None);

            if (sendCallback)
            {
                onValueChanged.Invoke(true);
            }
		}

        /// <summary>
        /// Fades a graphic's alpha to fully shown or hidden, ignoring time scale. Only the graphic
        /// being shown plays its sound, so a change plays the sound of the new state alone.
        /// </summary>
        private void playEffect(Graphic graphic, MObject sound, bool show, bool instant)
		{
            if (graphic == null)
            {
                return;
            }

			graphic.CrossFadeAlpha(show ? 1f : 0f, instant ? 0f : 0.1f, true);
			if (show && sound != null)
			{
				sound.Play2D();
			}
		}

        private void playEffect(bool instant)
        {
			playEffect(instant, true);
		}

        private void playEffect(bool instant, bool playSound)
        {
			playEffect(BackgroundNone, playSound ? ToggleNoneSound : null, m_state == CraftingToggleState.None, instant);
			playEffect(BackgroundUnmake, playSound ? ToggleUnmakeSound : null, m_state == CraftingToggleState.Unmake, instant);
			playEffect(BackgroundMake, playSound ? ToggleMakeSound : null, m_state == CraftingToggleState.Make, instant);

			// Symbols change only when both are assigned. None and Unmake both show the unmake
			// symbol, white for None and black for Unmake; Make shows the make symbol in black and
			// hides the other.
			if (SymbolUnmake != null && SymbolMake != null)
            {
				switch (m_state)
                {
					case CraftingToggleState.None:
						SymbolMake.gameObject.SetActive(false);
						SymbolUnmake.gameObject.SetActive(true);
						SymbolUnmake.color = Color.white;
						break;
					case CraftingToggleState.Unmake:
						SymbolMake.gameObject.SetActive(false);
						SymbolUnmake.gameObject.SetActive(true);
						SymbolUnmake.color = Color.black;
						break;
					case CraftingToggleState.Make:
						SymbolMake.gameObject.SetActive(true);
						SymbolMake.color = Color.black;
						SymbolUnmake.gameObject.SetActive(false);
						break;

				}
			}

			// Passing false refreshes a tooltip only if one is already visible, so its text
			// follows the new state without opening a new one.
			updateTooltip(false);
		}

		private void updateTooltip(bool show)
		{
			if (!show && !TooltipManager<UITooltip>.IsTooltipVisible(gameObject))
            {
				return;
			}

			string mouseOverString = null;
			switch (m_state)
			{
				case CraftingToggleState.None:
					mouseOverString = MouseOverNone;
					break;
				case CraftingToggleState.Unmake:
					mouseOverString = MouseOverUnmake;
					break;
				case CraftingToggleState.Make:
					mouseOverString = MouseOverMake;
					break;

			}

			if (!string.IsNullOrEmpty(mouseOverString))
			{
				// The tooltip is anchored 32 units above the object with a z offset of -1.
				TooltipManager<UITooltip>.ShowTooltip(gameObject, new Vector3(0, 32, -1), tooltip => tooltip.SetValues(Localization.Get(mouseOverString), TextAnchor.MiddleCenter));
			}
		}

		public override void OnPointerEnter(PointerEventData eventData)
		{
			if (IsInteractable())
			{
				base.OnPointerEnter(eventData);

				HoverSound?.Play2D();

				updateTooltip(true);
			}
		}

        public override void OnPointerExit(PointerEventData eventData)
        {
			// Exit hides the tooltip only while interactable; a control that became
			// non-interactable while hovered leaves it to other code.
			if (IsInteractable())
            {
				base.OnPointerExit(eventData);

				TooltipManager<UITooltip>.HideTooltip(gameObject);
			}
        }

		public override void OnPointerDown(PointerEventData eventData)
		{
			if (IsInteractable())
			{
				base.OnPointerDown(eventData);

				PressSound?.Play2D();
			}
		}

		public override void OnPointerUp(PointerEventData eventData)
		{
			if (IsInteractable())
			{
				base.OnPointerUp(eventData);
			}
		}

		// Trigger all registered callbacks.
		public virtual void OnPointerClick(PointerEventData eventData)
		{
			// Right and middle clicks are ignored; only the left button cycles the state.
			if (eventData.button != PointerEventData.InputButton.Left)
            {
				return;
			}

			ToggleNext();
		}

		public virtual void OnSubmit(BaseEventData eventData)
		{
			ToggleNext();
		}

        public void LayoutComplete() {}

        public void GraphicUpdateComplete() {}

        Transform ICanvasElement.transform => transform;
    }
}
