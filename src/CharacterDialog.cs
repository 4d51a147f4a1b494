/*
 * Shows a dialog with a portrait and text, driven by the animator's Show bool. A text change is
 * held as pending text and applied when OnChangeTextTrigger runs. Hide clears the bool and
 * deactivates the object in onHidden, either at once or when OnHideTrigger runs, and then calls a
 * one-shot completion callback. The advance indicator fades in and out and turns clickability of
 * the area on or off, and Click raises OnClickEvent.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class CharacterDialog : MonoBehaviour
	{
		public Animator DialogAnimator;
		public RawImage DialogPortrait;
		public Text DialogText;
		public LerpToggleCanvasGroup AdvanceIndicatorLerp;
		public GameObject ClickableArea;
		private static readonly int AnimatorParamChangeText = Animator.StringToHash("Change Text");
		private static readonly int AnimatorParamShow = Animator.StringToHash("Show");

		/// <summary>
		/// Holds the text waiting for OnChangeTextTrigger; the flag keeps the animator trigger from
		/// being set again while a change is pending.
		/// </summary>
		private string PendingDialogText;
		private bool ChangeTextTriggered;

		private Action onHideComplete;

		public event EventHandler OnClickEvent;

		public Texture portrait { get { return DialogPortrait ? DialogPortrait.texture : null; } }

		public bool Shown { get; private set; }

		private void Awake()
		{
			// Start hidden by default. It will be enabled when advance indicator is shown.
			if (XDebug.Verify(AdvanceIndicatorLerp != null))
				AdvanceIndicatorLerp.gameObject.SetActive(false);
			// Clicks are ignored until ShowAdvanceIndicator turns the raycast target on.
			setClickable(false);
		}

		public void SetDuration(float duration)
		{
		}

		public void Click()
		{
			if (OnClickEvent != null)
				OnClickEvent(this, EventArgs.Empty);
		}

		private void setClickable(bool clickable)
		{
			if (XDebug.Verify(ClickableArea != null))
			{
				var touchable = ClickableArea.GetComponent<Util.TouchableGraphic>();
				if (XDebug.Verify(touchable != null))
					touchable.raycastTarget = clickable;
			}
		}

		public void ChangeText(string text)
		{
			PendingDialogText = text;
			// If this is called again before OnChangeTextTrigger runs, only the pending text is
			// replaced, so the latest text wins and the trigger is set once.
			if (!ChangeTextTriggered)
			{
				DialogAnimator.SetTrigger(AnimatorParamChangeText);
				ChangeTextTriggered = true;
			}
		}

		public void ShowAdvanceIndicator(bool clickable)
		{
			if (XDebug.Verify(AdvanceIndicatorLerp != null))
			{
				// Drops a pending fade-out callback from HideAdvanceIndicator so it cannot
				// deactivate the indicator after it is shown again.
				AdvanceIndicatorLerp.ClearOnLerpComplete();
				AdvanceIndicatorLerp.gameObject.SetActive(true);
				AdvanceIndicatorLerp.IsOn = true;
			}
			setClickable(clickable);
		}

		public void HideAdvanceIndicator()
		{
			if (XDebug.Verify(AdvanceIndicatorLerp != null))
			{
				// The indicator object is only deactivated after the fade-out completes.
				AdvanceIndicatorLerp.SetIsOnWithComplete(false, (s, a) =>
				{
					AdvanceIndicatorLerp.gameObject.SetActive(false);
				});
			}
			setClickable(false);
		}

		public void Show(GUID framing, string text, float duration)
		{
			var portraitTexture = CardUtil.LoadTexture(framing, ArtTextureQuality.Default);
			var uvRect = ArtDatabase.Instance.GetUVRect(framing, portraitTexture, 1f, false);
			Show(portraitTexture, uvRect, text, duration);
		}

		public void SetPortrait(Texture2D portrait, Rect uvRect)
		{
			if (XDebug.Verify(DialogPortrait != null))
			{
				DialogPortrait.texture = portrait;
				DialogPortrait.uvRect = uvRect;
			}
		}

		public void Show(Texture2D portrait, Rect uvRect, string text, float duration)
		{
			SetPortrait(portrait, uvRect);
			Show(text, duration);
		}

		public void Show(string text, float duration)
		{
			XDebug.Verify(onHideComplete == null);
			onHideComplete = null;

			Shown = true;
			gameObject.SetActive(true);
			if (XDebug.Verify(DialogText != null))
				DialogText.text = text;
			if (XDebug.Verify(DialogAnimator != null))
			{
				// Clears any text change left over from the previous showing so a stale trigger
				// cannot replace the new text.
				PendingDialogText = "";
				DialogAnimator.ResetTrigger(AnimatorParamChangeText);
				ChangeTextTriggered = false;
				DialogAnimator.SetBool(AnimatorParamShow, true);
			}
			SetDuration(duration);
		}

		private void OnChangeTextTrigger()
		{
			// Ignored when no text change is pending.
			if (ChangeTextTriggered)
			{
				if (XDebug.Verify(DialogText != null))
					DialogText.text = PendingDialogText;
				PendingDialogText = "";
				ChangeTextTriggered = false;
			}
		}

		private void OnHideTrigger()
		{
			onHidden();
		}

		private void onHidden()
		{
			gameObject.SetActive(false);

			if (onHideComplete != null)
			{
				// Cleared before the call so the callback can call Show or Hide again without
				// finding a callback still pending.
				var complete = onHideComplete;
				onHideComplete = null;
				complete();
			}
		}

		public void Hide(bool immediate = false, Action hideComplete = null)
		{
			XDebug.Verify(Shown);
			XDebug.Verify(onHideComplete == null);

			Shown = false;

			// An inactive object does not play its animator, so OnHideTrigger would never run and
			// the callback would be lost.
			if (!gameObject.activeSelf)
				immediate = true;

			onHideComplete = hideComplete;
			DialogAnimator.SetBool(AnimatorParamShow, false);
			if (immediate)
				onHidden();
		}
	}
}
