/*
 * One icon button in a creature's action menu. Init binds it to the menu, the creature and an
 * ability index. Interactable, Visible and PointerInside refresh the Animator only when their
 * value changes. On hover over an interactable button, it projects the icon onto the battle mat
 * and makes that point the action target of the creature in the menu or being dragged; leaving
 * clears the target. Left clicks go to the menu. Pointer events that arrive before Init only
 * update the hover state.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    public class ActionMenuTarget : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler,
        IPointerUpHandler, IPointerClickHandler
    {
        public Image Icon;
        public Image Background;
        public Animator Animator;
        public RectTransform RectTransform;

        public CreatureActionMenu ActionMenu { get; private set; }
        public Creature Creature { get; private set; }
        public int AbilityIndex { get; private set; }

        /// <summary>
        /// A child object created on first hover and reused; its world position is the mat point
        /// under the icon.
        /// </summary>
        private GameObject StickyTarget;

        private bool initialized = false;

        private Coroutine updateAnimatorDelayedCoroutine;

        bool pointerInside;
        bool interactable;
        bool visible;

        private int frameCreated = int.MaxValue;

        /// <summary>
        /// Hashed once, so setting triggers avoids string lookups.
        /// </summary>
        static readonly int AnimatorParamHidden = Animator.StringToHash("Hidden");
        static readonly int AnimatorParamNormal = Animator.StringToHash("Normal");
        static readonly int AnimatorParamHover = Animator.StringToHash("Hover");
        static readonly int AnimatorParamPressed = Animator.StringToHash("Pressed");
        static readonly int AnimatorParamDisabled = Animator.StringToHash("Disabled");

        public void Init(CreatureActionMenu actionMenu, Creature creature, int abilityIndex, bool interactable, Sprite icon)
        {
            this.ActionMenu = actionMenu;
            this.Creature = creature;
            this.AbilityIndex = abilityIndex;
            this.Interactable = interactable;
            this.Visible = true;
            this.Icon.sprite = icon;
            RectTransform = GetComponent<RectTransform>();
            initialized = true;
        }

        public void FadeOutAndDestroy()
        {
            Visible = false;
            // Setting Visible first requests the Hidden trigger before the object is destroyed at
            // the end of the frame.
            UnityEngine.Object.Destroy(gameObject);
        }

        void Start()
        {
            frameCreated = Time.frameCount;
        }

        void OnEnable()
        {
            updateAnimator();
        }

        void updateAnimator()
        {
            // Triggers are not applied while the object is inactive; OnEnable calls this again, so
            // the right state is set once it becomes active.
            if (!isActiveAndEnabled)
            {
                return;
            }

            // Every trigger is reset first so that only the one chosen below is pending and
            // earlier requests cannot also fire.
            Animator.ResetTrigger(AnimatorParamHidden);
            Animator.ResetTrigger(AnimatorParamHover);
            Animator.ResetTrigger(AnimatorParamNormal);
            Animator.ResetTrigger(AnimatorParamPressed);
            Animator.ResetTrigger(AnimatorParamDisabled);

            if (Visible)
            {
                if (Interactable)
                {
                    if (PointerInside)
                    {
                        // In case mouse down happened over another button and then we moved to this button
                        if (Input.GetMouseButton((int)MouseButton.Left) && Creature.Dragging == false)
                        {
                            Animator.SetTrigger(AnimatorParamPressed);
                        }
                        else
                        {
                            Animator.SetTrigger(AnimatorParamHover);
                        }
                    }
                    else
                    {
                        Animator.SetTrigger(AnimatorParamNormal);
                    }
                }
                else
                {
                    Animator.SetTrigger(AnimatorParamDisabled);
                }
            }
            else
            {
                Animator.SetTrigger(AnimatorParamHidden);
            }
        }

        bool PointerInside
        {
            get { return pointerInside; }
            set
            {
                if (pointerInside != value)
                {
                    pointerInside = value;
                    updateAnimator();
                }
            }
        }

        public bool Interactable
        {
            get { return interactable; }
            set
            {
                if (interactable != value)
                {
                    interactable = value;
                    updateAnimator();
                }
            }
        }

        public bool Visible
        {
            get { return visible; }
            set
            {
                if (visible != value)
                {
                    visible = value;
                    updateAnimator();
                }
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            PointerInside = true;

            if (initialized == true)
            {
                if (Interactable)
                {
                    Creature actor = GetModalOrDraggingCreature();

                    if (actor != null)
                    {
                        if (StickyTarget == null)
                        {
                            StickyTarget = new GameObject("StickyTarget");
                            StickyTarget.transform.SetParent(transform);
                        }

                        // Raycast to mat from icon to assign action target
                        var plane = new Plane(Vector3.up, Util.SceneSingleton<GameController>.Instance.BattleMat.transform.position + Vector3.up * 0.06f);
                        Vector3 camPos = Camera.main.transform.position;
                        var iconPos = Icon.transform.position;
                        var rayDir = iconPos - camPos;
                        var ray = new Ray(camPos, rayDir);
                        float dist = 0f;
                        // If the ray misses the plane, the sticky target keeps its previous
                        // position but is still assigned.
                        if (plane.Raycast(ray, out dist))
                        {
                            StickyTarget.transform.position = ray.GetPoint(dist);
                        }

                        actor.SetActionTarget((StickyTarget));
                    }
                }

                ActionMenu.OnPointerEnter(this);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Exits that arrive after the game is no longer valid are ignored completely,
            // including the hover state.
            if (GameController.IsGameValid == false)
            {
                return;
            }

            PointerInside = false;

            if (initialized == true)
            {
                ActionMenu.OnPointerExit(this);

                if (Interactable)
                {
                    Creature actor = GetModalOrDraggingCreature();

                    if (actor != null)
                    {
                        actor.SetActionTarget(null);
                    }
                }

                // Also refreshes when PointerInside did not change, because the setter refreshes
                // only on a change.
                updateAnimator();
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (initialized == true)
            {
                if (Interactable && eventData.button == PointerEventData.InputButton.Left)
                {
                    ActionMenu.OnPointerClick();
                }
            }
        }

        /// <summary>
        /// Prefers the creature that owns the open action-menu modal, falls back to the creature
        /// being dragged, and may return null.
        /// </summary>
        public static Creature GetModalOrDraggingCreature()
        {
            Creature actor = ModalStates.Instance.GetActorForState<Creature>(ModalState.CreatureActionMenu);
            if (actor == null)
                actor = Util.SceneSingleton<GameController>.Instance.GetDraggingCreature();

            return actor;
        }

        public override string ToString()
        {
            return string.Format("ActionMenuTarget({0}[{1}])", this.Creature, this.AbilityIndex);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // PointerInside does not change on a press or release, so the Animator is refreshed
            // here to switch between Pressed and Hover.
            updateAnimator();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            updateAnimator();
        }
    }
}
