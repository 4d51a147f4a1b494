/*
 * Shows a chest's rewards one at a time, each on a pointer press. Open stores the items and
 * callback, moves the chest to the controller's reward target and sets a modal state with the
 * node's DestroyChest as its handler. Pointer presses are only listened to once that move ends.
 * Each press hides the previous wrapper and spawns a new one holding a gold or core pack visual,
 * and presses are ignored until that wrapper reports its animation done. The press after the last
 * item hides the wrapper, clears the modal state, unsubscribes and invokes the callback.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class CrucibleChest : MonoBehaviour
    {
        public Transform ItemSpawnTarget;

        private CrucibleController controller;
        private CrucibleNode node;
        private List<Item> items = null;
        private int itemIndex = 0;
        private bool animatingItem = false;
        private CrucibleChestRewardWrapper rewardWrapper;
        private System.Action callback;

        /// <summary>
        /// Must run before Open, which reads controller.RewardTarget,
        /// controller.NodeRewardToDisplayTime and node.DestroyChest.
        /// </summary>
        public void Initialize(CrucibleController controller, CrucibleNode node)
        {
            this.controller = controller;
            this.node = node;
        }

        /// <summary>
        /// Drops the subscription if the chest is destroyed while still listening. It is skipped
        /// when no InputController instance exists.
        /// </summary>
        private void OnDestroy()
        {
            if (InputController.Instance != null)
            {
                InputController.Instance.OnPointerDown -= OnPointerDown;
            }
        }

        public void Open(List<Item> items, System.Action callback)
        {
            this.items = items;
            this.callback = callback;

            AnimPath.Animate(gameObject, new AnimPath.Node(controller.RewardTarget.position, controller.RewardTarget.rotation,
                controller.NodeRewardToDisplayTime), OnReachedDisplayTarget);

            ModalStates.Instance.Set(ModalState.CrucibleReward, this, node.DestroyChest);
        }

        private void OnReachedDisplayTarget()
        {
            // Subscribing only after arrival means presses during the move to the display target
            // do nothing.
            InputController.Instance.OnPointerDown += OnPointerDown;
        }

        private void OnPointerDown(object sender, System.EventArgs args)
        {
            // The branch depends on whether an unshown item remains. With 2 items, presses 1 and 2
            // reveal them and press 3 closes; a null list closes on the first press.
            if (items != null && itemIndex < items.Count)
            {
                // A press while animatingItem is set is dropped entirely, neither revealing the
                // next item nor closing.
                if (!animatingItem)
                {
                    if (rewardWrapper != null)
                    {
                        rewardWrapper.Hide();
                    }

                    Item item = items[itemIndex];
                    // The index advances before the visual is chosen, so an item of an
                    // unrecognized type is skipped rather than retried.
                    ++itemIndex;

                    rewardWrapper = Instantiate(
                        GameDatabase.Instance.prefabs.CrucibleChestRewardWrapper,
                        ItemSpawnTarget,
                        false);

                    Transform instanceTarget = rewardWrapper.Reward;
                    animatingItem = true;

                    string itemText = string.Empty;

                    GameObject itemInstance = null;
                    if (item.ItemTypeGuid == Item.Gold)
                    {
                        itemText = Localization.Get("Crucible_RewardGold");
                        itemInstance = Instantiate(GameDatabase.Instance.prefabs.CrucibleChestRewardGold, instanceTarget, false);
                    }
                    else if (item.ItemTypeGuid == Item.CoreBoosterPack)
                    {
                        itemText = Localization.Get("Crucible_RewardCorePack");
                        itemInstance = Instantiate(GameDatabase.Instance.prefabs.CrucibleChestRewardCorePack, instanceTarget, false);
                    }

                    // Types other than gold and core pack get no visual. The empty wrapper is
                    // destroyed and the busy flag reset, so the next press moves on to the
                    // following item.
                    if (itemInstance == null)
                    {
                        Destroy(rewardWrapper.gameObject);
                        rewardWrapper = null;
                        animatingItem = false;
                        return;
                    }

                    // OnItemAnimated is handed over as the wrapper's callback, which clears
                    // animatingItem once the reveal animation finishes.
                    rewardWrapper.Initialize(
                        itemInstance.transform,
                        itemText,
                        item.Quantity,
                        OnItemAnimated);

                    return;
                }
            }
            else
            {
                if (rewardWrapper != null)
                {
                    rewardWrapper.Hide();
                }

                ModalStates.Instance.Clear(ModalState.CrucibleReward);

                // Unsubscribing here keeps later presses from running the close branch again and
                // calling the callback twice.
                InputController.Instance.OnPointerDown -= OnPointerDown;

                if (callback != null)
                {
                    callback();
                }
            }
        }

        private void OnItemAnimated()
        {
            animatingItem = false;
        }
    }
}
