/*
 * Wraps a ScrollRect with up and down page buttons. Awake wires the Button under each lerp toggle
 * to pageUp or pageDown. OnScroll fades those toggles in or out based on where the content sits.
 * Paging works by adding velocity to the ScrollRect rather than setting its position. The
 * horizontal flag decides which axis all of this uses.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	public class BaseScrollView : MonoBehaviour {

		public ScrollRect ScrollRect;
		public LerpToggleBase ScrollUpButtonLerpToggle;
		public LerpToggleBase ScrollDownButtonLerpToggle;

		public float ScrollButtonFadeThreshold = 30.0f;

		public float PageScrollVelocity = 2000.0f;
		public float MaxPageScrollVelocity = 10000.0f;

		public RectTransform Content { get { return ScrollRect.content; } }

		public virtual void Awake() {
			if(XDebug.Verify(ScrollUpButtonLerpToggle != null && ScrollDownButtonLerpToggle != null)) {
				Button upButton = ScrollUpButtonLerpToggle.GetComponentInChildren<Button>();
				Button downButton = ScrollDownButtonLerpToggle.GetComponentInChildren<Button>();
				if(XDebug.Verify(upButton != null && downButton != null)) {
					// Clearing listeners first keeps a button from firing pageUp or pageDown more
					// than once.
					upButton.onClick.RemoveAllListeners();
					upButton.onClick.AddListener(() => pageUp());
					downButton.onClick.RemoveAllListeners();
					downButton.onClick.AddListener(() => pageDown());
				}
			}
		}

		public virtual void OnScroll(Vector2 delta) {
			updateScrollButtonVisibility();
		}

		private void updateScrollButtonVisibility() {
			// Visibility is left unchanged while the card zoom modal is active.
			if(!ModalStates.Instance.IsActive(ModalState.CardZoom) && ScrollUpButtonLerpToggle != null && ScrollDownButtonLerpToggle != null) {
				if(ScrollRect.horizontal) {
					ScrollUpButtonLerpToggle.IsOn = Content.localPosition.x < -ScrollButtonFadeThreshold;
					ScrollDownButtonLerpToggle.IsOn = Content.localPosition.x + Content.rect.width > ScrollRect.viewport.rect.width + ScrollButtonFadeThreshold;
				} else {
					// Vertical example: threshold 30, content 1000 high, viewport 500. Up shows
					// once y > 30, and down shows while y < 470.
					ScrollUpButtonLerpToggle.IsOn = Content.localPosition.y > ScrollButtonFadeThreshold;
					ScrollDownButtonLerpToggle.IsOn = Content.localPosition.y < Content.rect.height - ScrollRect.viewport.rect.height - ScrollButtonFadeThreshold;
				}
			}
		}

		private void setScrollRectVelocity(float velocity) {
			if(XDebug.Verify(ScrollRect != null)) {
				if(ScrollRect.horizontal) {
					// We need to clamp the normalized position slightly away so we can get velocities corresponding to any point in the scroll rect
					ScrollRect.horizontalNormalizedPosition = Mathf.Clamp(ScrollRect.horizontalNormalizedPosition, 0.001f, 0.999f);
					ScrollRect.velocity = new Vector2(velocity, 0);
				} else {
					// We need to clamp the normalized position slightly away so we can get velocities corresponding to any point in the scroll rect
					ScrollRect.verticalNormalizedPosition = Mathf.Clamp(ScrollRect.verticalNormalizedPosition, 0.001f, 0.999f);
					ScrollRect.velocity = new Vector2(0, velocity);
				}
			}
		}

		private float pageScrollVelocity {
			get {
				// Scales with viewport height against 500, even on the horizontal axis. A
				// 1000-high viewport gives 2000 * 2 = 4000.
				return PageScrollVelocity * ScrollRect.viewport.rect.height / 500.0f;
			}
		}

		private void pageUp() {
			if(ScrollRect.horizontal) {
				// Velocity already moving the same way is kept and the page step is added, so
				// repeated presses build up to MaxPageScrollVelocity. Velocity in the opposite
				// direction is dropped to 0 first.
				float velocity = XMath.Clamp(XMath.Max(0.0f, ScrollRect.velocity.x) + pageScrollVelocity, 0.0f, MaxPageScrollVelocity);
				setScrollRectVelocity(velocity);
			} else {
				float velocity = XMath.Clamp(XMath.Min(0.0f, ScrollRect.velocity.y) - pageScrollVelocity, -MaxPageScrollVelocity, 0.0f);
				setScrollRectVelocity(velocity);
			}
		}

		private void pageDown() {
			if(ScrollRect.horizontal) {
				// Mirrors pageUp with the opposite sign on each axis.
				float velocity = XMath.Clamp(XMath.Min(0.0f, ScrollRect.velocity.x) - pageScrollVelocity, -MaxPageScrollVelocity, 0.0f);
				setScrollRectVelocity(velocity);
			} else {
				float velocity = XMath.Clamp(XMath.Max(0.0f, ScrollRect.velocity.y) + pageScrollVelocity, 0.0f, MaxPageScrollVelocity);
				setScrollRectVelocity(velocity);
			}
		}
	}
}
