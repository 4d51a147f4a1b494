/*
 * Exposes a hide flag, a GameObject, and animation trigger and reset calls.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public interface TutorialHelper
    {
        bool HideTutorial { get; set; }
        GameObject gameObject { get; }

        void ResetAnimationTrigger();
        void TriggerAnimation();
    }
}
