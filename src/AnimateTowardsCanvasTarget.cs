using System;
using UnityEngine;
using UnityEngine.UI;


namespace BrisaTec.Ccg
{
    /// <summary>
    /// Animates an object toward a set of ui (rect transform) target
    /// </summary>
    public class AnimateTowardsCanvasTarget : MonoBehaviour
    {
        private bool              IsInitialized;
        private bool              IsScheduledForDestroy;

        private RectTransform     ToAnimateRectTransform;

        private Vector2           TargetSize;

        private float             Duration;

        private Vector2           StartSize;
        private Vector2           StartAnchor;
        private Vector2           TargetAnchor;

        private Action            Callback;

        private float             StartTime;

        /// <summary>
        /// Ends any running animator on the object first. That snaps it to its old target and fires
        /// its callback, and only then does the new animation start.
        /// </summary>
        public static void Animate(GameObject toAnimate, RectTransform target, Vector2 targetSize, float duration, Action callback)
        {
            AnimateTowardsCanvasTarget[] animators = toAnimate.GetComponents<AnimateTowardsCanvasTarget>();
            if (animators != null)
            {
                foreach (AnimateTowardsCanvasTarget animator in animators)
                {
                    // Skips animators already cleaned up, so their callbacks do not run twice.
                    if (animator.IsScheduledForDestroy == false)
                    {
                        animator.Cleanup();
                    }
                }
            }

            RectTransform toAnimateRectTransform = toAnimate.GetComponent<RectTransform>();
            // Without a RectTransform, nothing is added and the callback never fires.
            if (XDebug.Verify(toAnimateRectTransform != null))
            {
                AnimateTowardsCanvasTarget to_anim = toAnimate.AddComponent<AnimateTowardsCanvasTarget>();
                to_anim.Initialize(toAnimate, toAnimateRectTransform, target, targetSize, duration, callback);
            }
        }


        private void Initialize(GameObject toAnimate, RectTransform toAnimateRectTransform, RectTransform target, Vector2 targetSize, float duration, Action callback)
        {
            if (!IsInitialized)
            {
                this.ToAnimateRectTransform   = toAnimateRectTransform;

                this.TargetSize               = targetSize;

                this.Duration                 = duration;
                this.Callback                 = callback;

                this.StartTime                = Time.time;
                this.StartSize                = this.ToAnimateRectTransform.sizeDelta;
                this.StartAnchor              = this.ToAnimateRectTransform.anchoredPosition;
                // The target's world position becomes an anchoredPosition in this rect's parent
                // space, as seen through Camera.main.
                this.TargetAnchor             = WorldPointToLocalRectPoint(this.ToAnimateRectTransform, target.position, Camera.main);

                IsInitialized                 = true;
            }
        }


        private void Update()
        {
            if(IsScheduledForDestroy == false)
            {
                float now = Time.time;
                // t goes past 1 on the last frame, but Vector2.Lerp clamps it. A Duration of 0
                // makes t infinite or NaN. Cleanup still runs on the next check and snaps the rect
                // to the target.
                float t = (now - StartTime) / Duration;

                ToAnimateRectTransform.anchoredPosition = Vector2.Lerp(StartAnchor, TargetAnchor, t);
                ToAnimateRectTransform.sizeDelta = Vector2.Lerp(StartSize, TargetSize, t);

                // Cleanup always runs at the end, so the final pose is exact even if frame timing
                // stops short of t equal to 1.
                if(now > StartTime + Duration)
                {
                    Cleanup();
                }
            }
        }


        private void Cleanup()
        {
            // Snap to final position just in case we're not completely there
            ToAnimateRectTransform.anchoredPosition = TargetAnchor;
            ToAnimateRectTransform.sizeDelta = TargetSize;


            IsScheduledForDestroy = true;

            if(Callback != null)
            {
                // The callback runs before the component is removed. If it starts a new Animate on
                // this object, this animator is already flagged, so it is skipped there.
                Callback();
            }

            //
            // This command will remove the component - so this cannot be the last line in the function
            // as there might be other work to do, thus the IsScheduledForDestroy flag here, this will prevent
            // this component from executing any code.
            //
            Destroy(this);

            // Destroy is deferred to the end of the frame. This flag stops Update and Animate from
            // using this component in the meantime.
            IsScheduledForDestroy = true;
        }


        /// <summary>
        /// Returns Vector2.zero when the rect has no RectTransform parent.
        /// </summary>
        private static Vector2 WorldPointToLocalRectPoint(RectTransform rect, Vector3 worldPoint, Camera camera)
        {
            // Nominal case. Derive a position on the RectTransform parent that matches what the position should be
            Vector2     localPoint = Vector2.zero;
            bool        success;

            RectTransform rectTransformParent = rect.parent as RectTransform;

            if (XDebug.Verify(rectTransformParent != null))
            {
                Vector3 screen_point = camera.WorldToScreenPoint(worldPoint);
                success = RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransformParent, screen_point, camera, out localPoint);
                XDebug.Verify(success);
            }

            return localPoint;
        }
    }
}
