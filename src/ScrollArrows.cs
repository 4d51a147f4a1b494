/*
 * Shows or hides a pair of paging buttons for a ScrollRect according to how far its content has
 * scrolled, and makes each button throw the content with a velocity. Start wires the buttons'
 * clicks to pageUp and pageDown and subscribes OnScroll to the ScrollRect, so every scroll change
 * re-runs updateScrollButtonVisibility. Paging goes through setScrollRectVelocity along whichever
 * axis the ScrollRect uses.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class ScrollArrows : MonoBehaviour
    {
        public RectTransform Content { get { return ScrollRect.content; } }

        public ScrollRect ScrollRect;
        public LerpToggleBase ScrollUpButtonLerpToggle, ScrollDownButtonLerpToggle;

        /// <summary>
        /// Distance in content-local units the content must move past an end before that end's
        /// button turns on.
        /// </summary>
        public float ScrollButtonFadeThreshold = 30f;
        public float PageScrollVelocity = 2000, MaxPageScrollVelocity = 10000f;

        void Start()
        {
            if (XDebug.Verify(ScrollUpButtonLerpToggle != null && ScrollDownButtonLerpToggle != null))
            {
                Button upButton = ScrollUpButtonLerpToggle.GetComponentInChildren<Button>();
                Button downButton = ScrollDownButtonLerpToggle.GetComponentInChildren<Button>();

                if (XDebug.Verify(upButton != null && downButton != null))
                {
                    // Existing click listeners are removed so a click only runs the paging below.
                    upButton.onClick.RemoveAllListeners();
                    upButton.onClick.AddListener(() => { pageUp(); });

                    downButton.onClick.RemoveAllListeners();
                    downButton.onClick.AddListener(() => { pageDown(); });
                }
            }

            if (XDebug.Verify(ScrollRect != null))
            {
                ScrollRect.onValueChanged.AddListener(OnScroll);
            }
        }

        void OnEnable()
        {
            // Runs the visibility check via DoNextFrame instead of inside OnEnable itself.
            MonoBehaviourUtil.DoNextFrame(this, updateScrollButtonVisibility);
        }

        float pageScrollVelocity
        {
            get
            {
                // Scales with the viewport height even for horizontal scrolling: 2000 per 500
                // units of height, so a 250-high viewport gives 1000.
                return PageScrollVelocity * ScrollRect.viewport.rect.height / 500f;
            }
        }

        float curScrollVelocity
        {
            get
            {
                // Current velocity along the scroll axis, with any positive value reported as 0.
                if (!ScrollRect.vertical)
                {
                    return XMath.Min(0, ScrollRect.velocity.x);
                }
                else
                {
                    return XMath.Min(0, ScrollRect.velocity.y);
                }
            }
        }

        void setScrollRectVelocity(float velocity)
        {
            if (XDebug.Verify(ScrollRect!=null))
            {
                if (ScrollRect.vertical)
                {
                    // Nudges the normalized position just inside the 0 to 1 ends before the new
                    // velocity is set.
                    ScrollRect.verticalNormalizedPosition = Mathf.Clamp(ScrollRect.verticalNormalizedPosition, 0.001f, 0.999f);
                    ScrollRect.velocity = new Vector2(0, velocity);
                }
                else
                {
                    ScrollRect.horizontalNormalizedPosition = Mathf.Clamp(ScrollRect.horizontalNormalizedPosition, 0.001f, 0.999f);
                    ScrollRect.velocity = new Vector2(velocity, 0);
                }
            }
        }

        public void OnScroll(Vector2 delta)
        {
            updateScrollButtonVisibility();
        }

        void updateScrollButtonVisibility()
        {
            if (XDebug.Verify(ScrollUpButtonLerpToggle != null && ScrollDownButtonLerpToggle != null))
            {
                if (ScrollRect.vertical)
                {
                    ScrollUpButtonLerpToggle.IsOn = Content.localPosition.y > ScrollButtonFadeThreshold;
                    // For example, with content 1000 high, viewport 400 and threshold 30, the down
                    // button stays on while y is below 570.
                    ScrollDownButtonLerpToggle.IsOn = Content.localPosition.y < Content.rect.height - ScrollRect.viewport.rect.height - ScrollButtonFadeThreshold;
                }
                else
                {
                    ScrollUpButtonLerpToggle.IsOn = Content.localPosition.x < -ScrollButtonFadeThreshold;
                    // On when the content's right edge is more than the threshold beyond the
                    // viewport's right edge.
                    ScrollDownButtonLerpToggle.IsOn = Content.localPosition.x + Content.rect.width > ScrollRect.viewport.rect.width + ScrollButtonFadeThreshold;
                }
            }
        }

        void pageUp()
        {
            // With the current velocity at 0 and pageScrollVelocity 2000, this gives -2000,
            // clamped to no less than -MaxPageScrollVelocity.
            float newVelocity = XMath.Clamp(curScrollVelocity - pageScrollVelocity, -MaxPageScrollVelocity, 0);
            setScrollRectVelocity(newVelocity);
        }

        void pageDown()
        {
            // Adds the page velocity and clamps to 0 through MaxPageScrollVelocity.
            float newVelocity = XMath.Clamp(curScrollVelocity + pageScrollVelocity, 0, MaxPageScrollVelocity);
            setScrollRectVelocity(newVelocity);
        }
    }
}
