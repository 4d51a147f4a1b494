/*
 * Snaps a LerpToggleBase to Value every time Value changes, which is checked each frame; without
 * an assigned target it uses a LerpToggle on the same object.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class AnimateLerpToggle : MonoBehaviour
    {
        public float Value;
        public LerpToggleBase TargetLerpToggle;

        /// <summary>
        /// NaN equals nothing, not even itself, so the first Update always snaps.
        /// </summary>
        float lastValue = Mathf.NaN;

        protected virtual void OnEnable()
        {
            if (TargetLerpToggle == null)
            {
                TargetLerpToggle = GetComponent<LerpToggle>();
            }
        }

        public void Update()
        {
            if (lastValue != Value)
            {
                if (TargetLerpToggle != null)
                {
                    TargetLerpToggle.SnapTo(Value);
                }
                lastValue = Value;
            }
        }
    }
}
