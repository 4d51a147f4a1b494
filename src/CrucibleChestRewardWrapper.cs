/*
 * Wraps one reward visual with a caption and an animator. Initialize sets the reward transform and
 * caption and stores a callback. Hide fires the "Hide" trigger, and two animation events forward
 * the end of the show animation to the callback and destroy the object once it is hidden.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class CrucibleChestRewardWrapper : MonoBehaviour
    {
        private static readonly int animatorParamHide = Animator.StringToHash("Hide");

        public Transform Reward;
        public TypogenicText Text;
        public Animator Animator;

        private System.Action onAnimated;

        public void Initialize(Transform reward, string text, int quantity, System.Action onAnimated)
        {
            Reward = reward;

            // Only a quantity of exactly 1 omits the suffix. For example, quantity 3 gives
            // "text×3", and 0 also gets "×0".
            if (quantity == 1)
            {
                Text.Text = text;
            }
            else
            {
                Text.Text = $"{text}×{quantity}";
            }

            this.onAnimated = onAnimated;
        }

        public void Hide()
        {
            // Without an Animator the trigger is skipped, so the hide animation and its OnHidden
            // destruction don't play.
            if (XDebug.Verify(Animator != null))
            {
                Animator.SetTrigger(animatorParamHide);
            }
        }

        // animation event
        public void OnAnimated()
        {
            if (onAnimated != null)
            {
                onAnimated();
            }
        }

        // animation event
        public void OnHidden()
        {
            Destroy(gameObject);
        }
    }
}
