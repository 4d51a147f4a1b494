/*
 * Lets pointer drags spin the ground around its Y axis, or hands the drag to the camera orbitter
 * when CameraOrbits is set. While dragging, each frame it projects the pointer onto the y=0 plane
 * and rotates by the signed angle between the last and current intercepts, scaled down near the
 * centre. After release the ground coasts at the last velocity, slowed by AngularDrag and clamped
 * to AngularVelocityMax. A pointer press stops either kind of motion.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    public class CrucibleGround : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler

    {
        public CrucibleCameraOrbitter CrucibleCameraOrbitter;
        public bool CameraOrbits;
        /// <summary>
        /// Degrees per second about Y. It is set from drag motion and used for coasting after
        /// release.
        /// </summary>
        public float AngularVelocity { get; set; } = 0.0f;
        public float AngularDrag;
        [Tooltip("Minimum angular velocity when releasing. Otherwise, stop")]
        public float AngularVelocityReleaseMin;
        public float AngularVelocityMax;
        public float NoPointerTrackDistanceMin;
        public float NoPointerTrackDistanceMax;

        private bool dragging = false;
        private Vector3 lastPointerIntercept;

        private void Update()
        {
            if (dragging)
            {
                Vector3 pointerIntercept = GetPointerIntercept();
                float lastInterceptAngle = Mathf.Atan2(lastPointerIntercept.z, lastPointerIntercept.x);
                // Vector3.Angle is unsigned, so the sign of the change in atan2 heading supplies
                // the direction.
                float multiplier = Mathf.Sign(Mathf.Atan2(pointerIntercept.z, pointerIntercept.x) - lastInterceptAngle);
                float angularDeltaDegrees = -Vector3.Angle(lastPointerIntercept, pointerIntercept) * multiplier;
                // For example, with Min 1, Max 4 and an intercept 3 units from the origin, the
                // coefficient is (3-1)/4 = 0.5, so half the angle is applied. Mathf.Lerp clamps it
                // to 0..1, so drags within 1 unit don't rotate, and drags 5 or more units out
                // rotate fully.
                float intercectGroundCoefficient = (pointerIntercept.magnitude - NoPointerTrackDistanceMin) / NoPointerTrackDistanceMax;
                float actualAngularDeltaDegrees = Mathf.Lerp(0.0f, angularDeltaDegrees, intercectGroundCoefficient);
                // This per-frame rate becomes the coasting speed after release.
                AngularVelocity = actualAngularDeltaDegrees / Time.deltaTime;
                transform.rotation *= Quaternion.Euler(0.0f, actualAngularDeltaDegrees, 0.0f);
                lastPointerIntercept = pointerIntercept;

                // Runs every dragging frame, so a slow final frame leaves a zero velocity and the
                // ground stops dead on release.
                if (Mathf.Abs(AngularVelocity) < AngularVelocityReleaseMin)
                {
                    AngularVelocity = 0.0f;
                }
            }
            else
            {
                if (AngularVelocity != 0.0f)
                {
                    // With a drag of 90 and a 0.02 s frame, each frame removes 1.8. Any speed
                    // within ±1.8 snaps to zero rather than overshooting past it.
                    float deltaDrag = AngularDrag * Time.deltaTime;
                    if (AngularVelocity < deltaDrag && AngularVelocity > -deltaDrag)
                    {
                        AngularVelocity = 0.0f;
                    }
                    else
                    {
                        AngularVelocity -= deltaDrag * Mathf.Sign(AngularVelocity);
                    }

                    // The clamp applies only while coasting, so a fast drag is capped on the first
                    // frame after release.
                    AngularVelocity = Mathf.Clamp(AngularVelocity, -AngularVelocityMax, AngularVelocityMax);
                    transform.Rotate(0.0f, AngularVelocity * Time.deltaTime, 0.0f);
                }
            }
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (CameraOrbits)
            {
                CrucibleCameraOrbitter.TrackPointerPosition(true);
            }
            else
            {
                dragging = true;
                lastPointerIntercept = GetPointerIntercept();
            }
        }

        /// <summary>
        /// Left empty; the EventSystem only sends begin and end drag events to objects that
        /// implement IDragHandler.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (CameraOrbits)
            {
                CrucibleCameraOrbitter.TrackPointerPosition(false);
            }
            else
            {
                dragging = false;
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (CameraOrbits)
            {
                CrucibleCameraOrbitter.Stop();
            }
            else
            {
                AngularVelocity = 0.0f;
            }
        }

        private Vector3 GetPointerIntercept()
        {
            Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            Plane plane = new Plane(Vector3.up, 0.0f);
            if (plane.Raycast(ray, out float enter))
            {
                return ray.GetPoint(enter);
            }

            // When the ray misses the plane the result is the origin, which gives a coefficient
            // clamped to 0 and so no rotation.
            return Vector3.zero;
        }
    }
}
