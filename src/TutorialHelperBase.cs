/*
 * Base for tutorial helpers: it exposes the component's gameObject through the TutorialHelper
 * interface and sets or resets the animator's "Trigger" parameter. When HelperAnimator is missing,
 * XDebug.Verify fails and the call is skipped.
 */
using UnityEngine;

namespace BrisaTec.Ccg {
    public abstract class TutorialHelperBase : MonoBehaviour, TutorialHelper {
        protected Player TutorialPlayer;
        protected Animator HelperAnimator;

        /// <summary>
        /// The parameter names are hashed once and shared by all instances, so no string lookup
        /// happens on each call.
        /// </summary>
        protected static readonly int AnimatorParamShow = Animator.StringToHash("Show");
        protected static readonly int AnimatorParamTrigger = Animator.StringToHash("Trigger");

        public bool HideTutorial {
            get;
            set;
        }

        /// <summary>
        /// Explicit interface member that returns the component's own gameObject.
        /// </summary>
        UnityEngine.GameObject TutorialHelper.gameObject {
            get {
                return gameObject;
            }
        }

        public void ResetAnimationTrigger() {
            if (XDebug.Verify(HelperAnimator)) {
                HelperAnimator.ResetTrigger(AnimatorParamTrigger);
            }
        }

        public void TriggerAnimation() {
            if (XDebug.Verify(HelperAnimator)) {
                HelperAnimator.SetTrigger(AnimatorParamTrigger);
            }
        }
    }
}
