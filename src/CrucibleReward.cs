/*
 * Shows a crucible reward text under the controller's reward target and holds the CrucibleReward
 * modal state until the player presses anywhere. A press clears that state, and OnModalStateEnd,
 * registered as the end handler for that state, triggers the End animation, runs the caller's
 * callback and destroys the object.
 */
using System;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class CrucibleReward : MonoBehaviour
    {
        private static readonly int animatorParamEnd = Animator.StringToHash("End");

        public TypogenicText Text;
        public Animator Animator;

        private Action callback;

        public void Initialize(long amount, string text, Action callback)
        {
            this.callback = callback;
            Text.Text = text;

            transform.SetParent(SceneSingleton<CrucibleController>.Instance.RewardTarget, false);

            ModalStates.Instance.Set(ModalState.CrucibleReward, this, OnModalStateEnd);

            GlobalSingleton<InputController>.Instance.OnPointerDown += OnPointerDown;
        }

        private void OnDestroy()
        {
            // Unsubscribing keeps the global input controller from calling into a destroyed
            // reward.
            GlobalSingleton<InputController>.Instance.OnPointerDown -= OnPointerDown;
        }

        private void OnPointerDown(object sender, EventArgs args)
        {
            ModalStates.Instance.Clear(ModalState.CrucibleReward);
        }

        private void OnModalStateEnd()
        {
            Animator.SetTrigger(animatorParamEnd);
            callback?.Invoke();
            Destroy(gameObject);
        }
    }
}
