/*
 * Gives one player's modifier slot its place on the board, as a game entity and as a pointer
 * target. Initialize registers the slot with GameController and places the tooltip anchor, and
 * SetPlayerModifier parents a modifier and its chain of sub-modifiers under the slot. Show and
 * Hide drive the animator's "Show" flag. OnShown and OnHidden then finish the change, but only if
 * the shown flag hasn't flipped back in the meantime. Pointer and drag events go straight to the
 * held modifier and are ignored while the slot is empty.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {

public class PlayerModifierSlot : Entity, IEntity, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    /// <summary>
    /// Set by Initialize; serialized so it can also come from the inspector.
    /// </summary>
    [SerializeField] private IID iid;
    public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.PlayerModifierSlot; } }
    /// <summary>
    /// A slot never holds a card, so every card-related member returns its empty form: null,
    /// GUID.Invalid, false, or -1 for the lane.
    /// </summary>
    public BaseCard Card { get { return null; } }
    public CardData CardData { get { return null; } }
    public GUID CardGuid { get { return GUID.Invalid; } }
    public string Desc
    {
        get { return string.Format("Player[{0}].ModifierSlot[{1}]", PlayerIdx, SlotIndex); }
    }
    public bool HasCard { get { return false; } }
    public override IEntity IEntity { get { return this; } }
    public int Lane { get { return -1; } }
    /// <summary>
    /// Builds a new empty value on each read rather than caching one.
    /// </summary>
    public SAbilities Abilities { get { return new SAbilities(); } }

    [SerializeField]
    private int playerIndex;

    public int PlayerIdx => playerIndex;

    public Transform Transform { get { return transform; } }

    public IID Iid => iid;

    public ActionTarget BuildActionTarget() { return ActionTarget.BuildPlayerModifierSlot(this); }
    public MonoBehaviour ToMonoBehaviour() { return this; }

    public int slotIndex;

    public Transform TooltipTarget;
    public Animator Animator;
    public GameObject Art;
    public HighlightSelector HighlightSelector;
    public TargetableObject TargetableObject;

    private Coroutine showCoroutine;

    private bool initialized;
    private bool show;
    /// <summary>
    /// Hashed once and shared by all slots so the animator calls avoid a string lookup.
    /// </summary>
    private static int animatorParamShow = Animator.StringToHash("Show");

    PlayerModifier playerModifier;
    public int SlotIndex => slotIndex;
    public PlayerModifier PlayerModifier => playerModifier;

    VectorOffset tooltipOffset;

    /// <summary>
    /// The id and player index are assigned before the slot is registered, so the entity
    /// GameController receives already carries them.
    /// </summary>
    public void Initialize(IID iid, int playerIndex)
    {
        this.iid = iid;
        this.playerIndex = playerIndex;
        GameController.AddEntity(this);

        if (XDebug.Verify(TooltipTarget != null))
        {
            tooltipOffset = TooltipTarget.GetComponent<VectorOffset>();
            UpdateTooltipTargetPositionAndRotation();
        }

        if (XDebug.Verify(TargetableObject != null))
        {
            // Awake is called by hand before Init so the targetable component is set up before it
            // is bound to this slot, whatever order Unity runs it in.
            TargetableObject.Awake();
            TargetableObject.Init(this);
        }
    }

    /// <summary>
    /// Places the tooltip anchor at the slot plus an optional VectorOffset; for example, a slot at
    /// (1,0,2) with offset (0,0.5,0) gives (1,0.5,2). Without the component the offset is zero.
    /// </summary>
    public void UpdateTooltipTargetPositionAndRotation()
    {
        if (XDebug.Verify(TooltipTarget != null))
        {
            TooltipTarget.position = transform.position + (tooltipOffset != null ? tooltipOffset.Offset : Vector3.zero);
            TooltipTarget.rotation = transform.rotation;
        }
    }

    /// <summary>
    /// Refreshes the anchor before reading it, so callers get the slot's current pose; without an
    /// anchor it falls back to the slot's own transform.
    /// </summary>
    public void GetTooltipTargetPositionAndRotation(out Vector3 pos, out Quaternion rot)
    {
        if (XDebug.Verify(TooltipTarget != null))
        {
            UpdateTooltipTargetPositionAndRotation();
            pos = TooltipTarget.position;
            rot = TooltipTarget.rotation;
        }
        else
        {
            pos = transform.position;
            rot = transform.rotation;
        }
    }

    /// <summary>
    /// Assigning the same modifier again does nothing. Passing null only drops the reference and
    /// leaves the previous modifier's parent and Slot untouched.
    /// </summary>
    public void SetPlayerModifier(PlayerModifier playerModifier)
    {
        if (this.playerModifier != playerModifier)
        {
            this.playerModifier = playerModifier;
            if (this.playerModifier != null)
            {
                playerModifier.Index = SlotIndex;
                playerModifier.transform.SetParent(transform);
                playerModifier.transform.localPosition = Vector3.zero;
                playerModifier.transform.localScale = Vector3.one;
                playerModifier.Slot = this;
                // The head modifier goes first among the slot's children; the loop below appends
                // each sub-modifier after it, keeping chain order.
                playerModifier.transform.SetAsFirstSibling();

                var subModifier = playerModifier.SubEntity as PlayerModifier;
                while (subModifier != null)
                {
                    subModifier.Slot = this;
                    subModifier.transform.SetParent(transform);
                    subModifier.transform.localPosition = Vector3.zero;
                    subModifier.transform.localScale = Vector3.one;
                    subModifier.transform.SetAsLastSibling();
                    subModifier = subModifier.SubEntity as PlayerModifier;
                }
                playerModifier.UpdateActionIndicators();
            }
        }
    }

    /// <summary>
    /// On the first Show the art stays hidden and the animation waits one fixed update in
    /// showDelayed; later Shows turn on the art and animate at once.
    /// </summary>
    public void Show()
    {
        if (!show)
        {
            show = true;
            SetActive(true);

            if (!initialized)
            {
                this.SafeStartSingleCoroutine(ref showCoroutine, showDelayed());

                initialized = true;
                Art.SetActive(false);
            }
            else
            {
                Art.SetActive(true);
                doShow();
            }
        }
    }

    private IEnumerator showDelayed()
    {
        yield return TempObject.WaitForFixedUpdate;
        Art.SetActive(true);
        doShow();
    }

    private void doShow()
    {
        Animator.enabled = true;
        Animator.SetBool(animatorParamShow, true);
    }

    /// <summary>
    /// Only turns the animator off if no Hide came in meanwhile, so a hide animation already under
    /// way isn't frozen.
    /// </summary>
    public void OnShown()
    {
        if (show)
        {
            Animator.enabled = false;
        }
    }

    public void Hide()
    {
        if (show)
        {
            show = false;
            // Stops a pending showDelayed so it can't turn the art back on and set Show after this
            // Hide.
            this.SafeStopCoroutine(ref showCoroutine);

            Animator.enabled = true;
            Animator.SetBool(animatorParamShow, false);
        }
    }

    /// <summary>
    /// Deactivates only if the slot is still hidden, so a Show that came after the Hide keeps the
    /// object active.
    /// </summary>
    public void OnHidden()
    {
        if (!show)
        {
            SetActive(false);
        }
    }

    public void SetActive(bool active)
    {
        gameObject.SetActive(active);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (PlayerModifier != null)
        {
            PlayerModifier.OnPointerEnter(eventData);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Exit events are dropped while the game is not valid.
        if (!GameController.IsGameValid)
            return;
        if (PlayerModifier != null)
        {
            PlayerModifier.OnPointerExit(eventData);
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (PlayerModifier != null)
        {
            PlayerModifier.OnPointerDown(eventData);
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (PlayerModifier != null)
        {
            PlayerModifier.OnPointerClick(eventData);
        }
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (PlayerModifier != null)
        {
            PlayerModifier.OnBeginDrag(eventData);
        }
        else
        {
            // With no modifier, clearing pointerDrag means the event system has no object to send
            // later drag events to.
            eventData.pointerDrag = null;
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (PlayerModifier != null)
        {
            PlayerModifier.OnDrag(eventData);
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (PlayerModifier != null)
        {
            PlayerModifier.OnEndDrag(eventData);
        }
    }

    public override string ToString()
    {
        return string.Format("Player[{0}].ModifierSlot[{1}]", PlayerIdx, SlotIndex);
    }
}

}
