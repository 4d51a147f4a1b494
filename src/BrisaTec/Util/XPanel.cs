/*
 * Wraps a UI RectTransform with show, hide, toggle, fade and move helpers that hand animation to
 * sibling XPanelFade and XPanelMove components, which are looked up with GetComponent on each
 * call. When a fader exists, visibility goes through XPanelFade.FadeTo, and the fader calls back
 * into this panel's Alpha property and its OnFadeBegin/OnFadeEnd hooks. Movement calls back into
 * AnchoredPosition and OnMoveBegin/OnMoveEnd in the same way. A single stored coroutine handle
 * ties delayed hiding to Show and immediate Hide, so either one cancels a pending delayed hide.
 * Static helpers convert between world and canvas-centered positions and rebind button click
 * handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace BrisaTec.Util {
	[RequireComponent(typeof(RectTransform))]
	public class XPanel : UIBehaviour
	{
		/// <summary>
		/// Handle of the pending HideAfterDelay coroutine. Show and an immediate Hide stop it so
		/// that a later show is not undone.
		/// </summary>
		Coroutine delayedHideCoroutine;

		// Fired when movement starts or stops
		public virtual void OnMoveBegin() {
		}
		/// <summary>
		/// Called by XPanelMove when a move finishes or is stopped. It is also called right after
		/// OnMoveBegin when the target is already reached.
		/// </summary>
		public virtual void OnMoveEnd() {
		}

		// Fired when fading starts or ends
		public virtual void OnFadeBegin() {
		}
		/// <summary>
		/// Besides the subclass hook, runs OnFadeEndAction each time a fade completes. The action
		/// stays set, so it runs again on every later fade.
		/// </summary>
		public virtual void OnFadeEnd() {
			OnFadeEndAction?.Invoke();
		}
		public Action OnFadeEndAction { get; set; }

		public RectTransform RectTransform {
			get { return GetComponent<RectTransform>(); }
		}

		/// <summary>
		/// Counts as interactable only when the CanvasGroup both accepts input and blocks raycasts.
		/// The setter drives both flags together and does nothing without a CanvasGroup.
		/// </summary>
		public virtual bool Interactable {
			get {
				CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
				if (!BrisaTec.XDebug.Verify(canvasGroup != null))
					return false;
				else
					return canvasGroup.interactable && canvasGroup.blocksRaycasts;
			}
			set {
				CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
				if (canvasGroup != null) {
					canvasGroup.interactable = value;
					canvasGroup.blocksRaycasts = value;
				}
			}
		}

		/// <summary>
		/// While a fade runs, its direction decides the result: fading in reports active even at
		/// alpha 0, and fading out reports inactive although the object is still enabled. Otherwise
		/// the GameObject's own active flag is used.
		/// </summary>
		public override bool IsActive() {
			XPanelFade fader = GetComponent<XPanelFade>();
			if (fader != null) {
				if (fader.FadingIn)
					return true;
				else if (fader.FadingOut)
					return false;
			}
			return gameObject.activeSelf;
		}

		/// <summary>
		/// Cancels any delayed hide first, then activates the object so the fader's Update can run.
		/// It then fades toward alpha 1 with expected origin 0 over the fader's FadeTime.
		/// </summary>
		public virtual void Show(bool immediate = false) {
			MonoBehaviourUtil.SafeStopCoroutine(this, ref delayedHideCoroutine);

			gameObject.SetActive(true);

			XPanelFade fader = GetComponent<XPanelFade>();
			if (fader != null)
				fader.FadeTo(1f, 0f, fader.FadeTime);
		}

		public bool DisableInteractableDuringFade = true;

		public virtual void Hide(bool immediate = false) {
			Hide(null, immediate);
		}
		/// <summary>
		/// Non-immediate hides use the fader's FadeTime. Immediate hides, and panels without a
		/// fader, pass 0, which the float overload treats as hide now.
		/// </summary>
		public virtual void Hide(Action onEndAction, bool immediate = false) {
			XPanelFade fader = GetComponent<XPanelFade>();
			float fadeTime = 0;
			if (!immediate && fader != null)
				fadeTime = fader.FadeTime;
			Hide(onEndAction, fadeTime);
		}

		public virtual void Hide(float fadeTime) {
			Hide(null, fadeTime);
		}
		/// <summary>
		/// When the time is near zero, the callback is withheld from the fader and invoked here
		/// once, after deactivation, so it never runs twice. With a nonzero time the fader owns the
		/// callback. Without a fader the callback runs at once and the active state is left as is.
		/// </summary>
		public virtual void Hide(Action onEndAction, float fadeTime) {
			XPanelFade fader = GetComponent<XPanelFade>();
			bool hideNow = XMath.Approximately(fadeTime, 0);
			if (fader != null)
				fader.FadeTo(0f, 1f, fadeTime, hideNow ? null : onEndAction);

			if (hideNow) {
				MonoBehaviourUtil.SafeStopCoroutine(this, ref delayedHideCoroutine);
				gameObject.SetActive(false);
				onEndAction?.Invoke();
			}
			else if (fader == null)
				onEndAction?.Invoke();
		}
		/// <summary>
		/// Starting again replaces any earlier delayed hide through the shared handle.
		/// </summary>
		public void HideAfterDelay(float delay) {
			MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref delayedHideCoroutine, delayedHide(delay));
		}
		IEnumerator delayedHide(float delay) {
			yield return new WaitForSeconds(delay);
			Hide();
		}

		/// <summary>
		/// alphaBegin is passed as the fader's expected origin, so the duration is scaled by how
		/// far the current alpha is from alphaEnd. A negative fadeTime means the fader's FadeTime
		/// is used.
		/// </summary>
		public void Fade(float alphaBegin, float alphaEnd, Action endAction, float fadeTime=-1f) {
			XPanelFade fader = GetComponent<XPanelFade>();

			if (fader != null)
				fader.FadeTo(alphaEnd, alphaBegin, fadeTime >= 0 ? fadeTime : fader.FadeTime, endAction);
		}

		/// <summary>
		/// Returns true when it chose to show. A running fade is reversed according to its
		/// direction rather than the active flag, since a panel that is fading out is still active.
		/// </summary>
		public virtual bool Toggle() {
			bool b = false;
			XPanelFade fader = GetComponent<XPanelFade>();
			if (fader != null) {
				if (fader.FadingIn) {
					Hide();
					return b;
				}
				else if (fader.FadingOut) {
					Show();
					b = true;
					return b;
				}
			}

			if (gameObject.activeSelf)
				Hide();
			else {
				Show();
				b = true;
			}
			return b;
		}

		public Vector2 AnchoredPosition {
			get {
				RectTransform transform = GetComponent<RectTransform>();
				if (!BrisaTec.XDebug.Verify(transform != null))
					return Vector2.zero;
				return transform.anchoredPosition;
			}
			set {
				RectTransform transform = GetComponent<RectTransform>();
				if (BrisaTec.XDebug.Verify(transform != null)) {
					transform.anchoredPosition = value;
				}
			}
		}

		public void MoveTo(Vector2 target, Vector2 expectedOrigin, float animationTime) {
			XPanelMove mover = GetComponent<XPanelMove>();
			if (!mover)
				mover = gameObject.AddComponent<XPanelMove>();
			if (BrisaTec.XDebug.Verify(mover != null)) {
				mover.MoveTo(target, expectedOrigin, animationTime);
			}
		}

		public void MoveTo(Vector2 target, float velocity) {
			XPanelMove mover = GetComponent<XPanelMove>();
			if (!mover)
				mover = gameObject.AddComponent<XPanelMove>();
			if (BrisaTec.XDebug.Verify(mover != null)) {
				mover.MoveTo(target, velocity);
			}
		}

		public void StopMovement() {
			XPanelMove mover = GetComponent<XPanelMove>();
			if (mover != null)
				mover.StopMovement();
		}

		/// <summary>
		/// Reads the laid-out rect size but writes sizeDelta, which equals that size only when the
		/// anchors do not stretch on that axis. Width behaves the same way.
		/// </summary>
		public float Height {
			get {
				RectTransform transform = GetComponent<RectTransform>();
				if (!BrisaTec.XDebug.Verify(transform != null))
					return 0;
				return transform.rect.height;
			}
			set {
				RectTransform transform = GetComponent<RectTransform>();
				if (BrisaTec.XDebug.Verify(transform != null)) {
					transform.sizeDelta = new Vector2(transform.sizeDelta.x, value);
				}
			}
		}

		public float Width {
			get {
				RectTransform transform = GetComponent<RectTransform>();
				if (!BrisaTec.XDebug.Verify(transform != null))
					return 0;
				return transform.rect.width;
			}
			set {
				RectTransform transform = GetComponent<RectTransform>();
				if (BrisaTec.XDebug.Verify(transform != null)) {
					transform.sizeDelta = new Vector2(value, transform.sizeDelta.y);
				}
			}
		}

		public float Alpha {
			get {
				CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
				// Without a CanvasGroup, alpha is inferred from the active flag as 1 or 0.
				if (!BrisaTec.XDebug.Verify(canvasGroup != null))
					return gameObject.activeSelf ? 1f : 0f;
				return canvasGroup.alpha;
			}
			set {
				CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
				if (!BrisaTec.XDebug.Verify(canvasGroup != null))
					return;
				// Input is cut as soon as alpha drops below 1 from full and is restored only when
				// alpha reaches 1 again. For example, 1 to 0.9 disables, 0.5 to 1 enables, and 0.3
				// to 0.6 leaves the flags unchanged.
				if (DisableInteractableDuringFade) {
					if (canvasGroup.alpha >= 1f && value < 1f) {
						canvasGroup.interactable = false;
						canvasGroup.blocksRaycasts = false;
					} else if (value >= 1f && canvasGroup.alpha < 1f) {
						canvasGroup.interactable = true;
						canvasGroup.blocksRaycasts = true;
					}
				}
				canvasGroup.alpha = value;
			}
		}

		public Color ImageColor
		{
			get {
				Image image = GetComponent<Image>();
				// Returns black when no Image is attached.
				return image ? image.color : Color.black;
			}
			set {
				Image image = GetComponent<Image>();
				if (image)
					image.color = value;
			}
		}

		public void DoNextFrame(Action action) {
			StartCoroutine(doNextFrame(action));
		}
		IEnumerator doNextFrame(Action action) {
			yield return TempObject.WaitForFixedUpdate;
			action();
		}

		/// <summary>
		/// Viewport coordinates run from 0 to 1. Subtracting 0.5 and scaling by the canvas rect
		/// gives an offset from the canvas center, so viewport x 0.75 on an 800-wide canvas gives
		/// 200.
		/// </summary>
		public static Vector2 WorldToCanvasPosition(Vector3 worldPos, Canvas canvas) {
			if (!BrisaTec.XDebug.Verify(canvas != null))
				return Vector2.zero;
			Camera camera = canvas.worldCamera;
			if (!BrisaTec.XDebug.Verify(camera != null))
				return Vector2.zero;
			RectTransform rt = canvas.GetComponent<RectTransform>();
			if (!BrisaTec.XDebug.Verify(rt))
				return Vector2.zero;
			Vector2 viewPortPosition = camera.WorldToViewportPoint(worldPos);
			return new Vector2((viewPortPosition.x - 0.5f) * rt.rect.width, (viewPortPosition.y - 0.5f) * rt.rect.height);
		}
		/// <summary>
		/// Inverse of WorldToCanvasPosition: the centered canvas position becomes a viewport point
		/// (x 200 of 800 gives 0.75). The result is the point dist units along the camera ray
		/// through that point, and failures return the origin.
		/// </summary>
		public static Vector3 CanvasToWorldPoint(Vector2 canvasPos, Canvas canvas, float dist) {
			if (!BrisaTec.XDebug.Verify(canvas != null))
				return Vector2.zero;
			Camera camera = canvas.worldCamera;
			if (!BrisaTec.XDebug.Verify(camera != null))
				return Vector2.zero;
			RectTransform rt = canvas.GetComponent<RectTransform>();
			if (!BrisaTec.XDebug.Verify(rt))
				return Vector2.zero;
			Vector2 newPos = new Vector2(canvasPos.x / rt.rect.width + 0.5f, canvasPos.y / rt.rect.height + 0.5f);
			Ray ray = camera.ViewportPointToRay(newPos);
			return ray.origin + ray.direction * dist;
		}

		/// <summary>
		/// Removes earlier listeners first, so repeated calls leave the given handler as the only
		/// code-added one. Returns whether the button was present.
		/// </summary>
		public static bool VerifySetButtonClickHandler(UnityEngine.UI.Button button, UnityAction clickHandler) {
			if (BrisaTec.XDebug.Verify(button != null)) {
				button.onClick.RemoveAllListeners();
				button.onClick.AddListener(clickHandler);
				return true;
			}
			return false;
		}
	}
}
