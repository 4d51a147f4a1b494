/*
 * A booster pack object that passes Unity pointer and drag callbacks on as typed events, and
 * drives its open, show and hide animations. Initialize stores the item type and, for the core
 * pack, loads and links its art prefab. Every animator change is mirrored onto the art's own
 * animator when one was found. The art reports the opening back through OnOpened, which raises
 * OnOpenedEvent. The show and hide completion callbacks raise their events and then clear the
 * matching animator bool.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
////////////////////////////////////////////////////////////////////////

public class CardPack : MonoBehaviour,
	IPointerDownHandler, IPointerUpHandler,
	IPointerClickHandler,
	IBeginDragHandler, IDragHandler, IEndDragHandler,
	IPointerEnterHandler, IPointerExitHandler
{
    public bool MovedToSocket { get; set; }

    public event EventHandler<PointerEventArgs> OnPointerDownEvent;
	public event EventHandler<PointerEventArgs> OnPointerUpEvent;
	public event EventHandler<PointerEventArgs> OnBeginDragEvent;
	public event EventHandler<PointerEventArgs> OnDragEvent;
	public event EventHandler<PointerEventArgs> OnEndDragEvent;
	public event EventHandler<PointerEventArgs> OnPointerClickEvent;
	public event EventHandler<PointerEventArgs> OnPointerEnterEvent;
	public event EventHandler<PointerEventArgs> OnPointerExitEvent;
	public event EventHandler OnOpenedEvent;
	public event EventHandler AnimatedShown;
	public event EventHandler AnimatedHidden;

	public UnityEngine.Animator Animator;
	
	public TextTooltip Tooltip;
	public Transform ArtParent;
	public GameObject Art;

	public GUID ItemTypeGuid;
	public string ItemTypeName
	{
		get {
			string typeName = null;
			// Only the core booster pack has a type name, so other packs get no loaded art.
			if (ItemTypeGuid == Item.CoreBoosterPack) {
				typeName = "Core";
			}

			return typeName;
		}
	}
		
	public Transform CardSpawnTarget;
	public bool Opened;

	static int animatorParamDragging = Animator.StringToHash("Dragging");
	static int animatorParamThreatenOpen = Animator.StringToHash("ThreatenOpen");
	static int animatorParamOpen = Animator.StringToHash("Open");
	static int animatorParamHide = Animator.StringToHash("Hide");
	static int animatorParamShow = Animator.StringToHash("Show");
	Animator artAnimator;

	public void Initialize(GUID itemTypeGuid)
	{
		ItemTypeGuid = itemTypeGuid;

		string typeName = ItemTypeName;
		// Art that already exists is kept. New art is instantiated under ArtParent in local space
		// and linked back to this pack through its CardPackArt, so the art can report the opening.
		if (typeName != null && Art == null) {
			var artPrefab = GlobalSingleton<AssetBundleLoader>.Instance.Load<GameObject>("CardPacks/"+typeName);
			Art = UnityEngine.Object.Instantiate(artPrefab, ArtParent, false);
			Art.name = "Art";
            var cardPackArt = Art.GetComponentInChildren<CardPackArt>();
            if (XDebug.Verify(cardPackArt != null)) { cardPackArt.CardPack = this; }
		}
		
		if (Art != null) {
			// The art animator is looked up after any load, so Initialize must run before the
			// animation methods if the art is to follow them.
			artAnimator = Art.gameObject.GetComponentInChildren<Animator>();
		}
	}

	void OnDestroy()
	{
		// Subscribers are dropped so the destroyed pack no longer holds references to their
		// handlers.
		OnBeginDragEvent = null;
		OnDragEvent = null;
		OnEndDragEvent = null;
		OnPointerClickEvent = null;
		OnPointerEnterEvent = null;
		OnPointerExitEvent = null;
		OnOpenedEvent = null;

	}

	public void ThreatenOpen(bool threaten)
	{
		SetAnimatorParam(animatorParamThreatenOpen, threaten);
	}

	public void AnimateOpen()
	{
		SetAnimatorTrigger(animatorParamOpen);
	}

	public void OnOpened()
	{
		if (OnOpenedEvent != null)
		{
			OnOpenedEvent(this, EventArgs.Empty);
		}
	}

	public void AnimateShow()
	{
		SetAnimatorParam(animatorParamShow, true);
		if (Animator != null) {
			// Besides setting the Show bool, the state whose name hashes to Show is played at once
			// on both animators.
			Animator.Play(animatorParamShow);
		}
		if (artAnimator != null) {
			artAnimator.Play(animatorParamShow);
		}
	}

	public void OnAnimateShown()
	{
		if (AnimatedShown != null) {
			AnimatedShown(this, EventArgs.Empty);
		}
		// The bool is cleared after listeners run, so a later AnimateShow sets it from false
		// again.
		SetAnimatorParam(animatorParamShow, false);
	}
	
	public void AnimateHide()
	{
		SetAnimatorParam(animatorParamHide, true);
	}

	public void OnAnimateHidden()
	{
		if (AnimatedHidden != null) {
			AnimatedHidden(this, EventArgs.Empty);
		}
		SetAnimatorParam(animatorParamHide, false);
	}

	public void AnimateDragging(bool dragging)
	{
		SetAnimatorParam(animatorParamDragging, dragging);
	}
	
	void SetAnimatorParam(int param, bool value) {
		// Animator must be assigned, because it is used without a null check; the art animator is
		// optional.
		Animator.SetBool(param, value);
		if (artAnimator != null) {
			artAnimator.SetBool(param, value);
		}
	}

	void SetAnimatorTrigger(int param) {
		Animator.SetTrigger(param);
		if (artAnimator != null) {
			artAnimator.SetTrigger(param);
		}
	}
	
	public void OnPointerDown(PointerEventData eventData) {
		if (OnPointerDownEvent != null) {
			// Each pointer callback is wrapped with a type tag and raised only when it has
			// subscribers.
			OnPointerDownEvent(this, new PointerEventArgs(PointerEventType.Down, eventData));
		}
	}

	public void OnPointerUp(PointerEventData eventData) {
		if (OnPointerUpEvent != null) {
			OnPointerUpEvent(this, new PointerEventArgs(PointerEventType.Up, eventData));
		}
	}

	public void OnBeginDrag(PointerEventData eventData)
    {
		if (OnBeginDragEvent != null) {
			OnBeginDragEvent(this, new PointerEventArgs(PointerEventType.BeginDrag, eventData));
		}
	}
	
	public void OnDrag(PointerEventData eventData)
    {
		if (OnDragEvent != null) {
			OnDragEvent(this, new PointerEventArgs(PointerEventType.Drag, eventData));
		}
	}
	
	public void OnEndDrag(PointerEventData eventData)
    {
		if (OnEndDragEvent != null) {
			OnEndDragEvent(this, new PointerEventArgs(PointerEventType.EndDrag, eventData));
		}
	}
	
	public void OnPointerClick(PointerEventData eventData)
    {
		if (OnPointerClickEvent != null) {
			OnPointerClickEvent(this, new PointerEventArgs(PointerEventType.Click, eventData));
		}
	}

	public void OnPointerEnter(PointerEventData eventData)
    {
		if (OnPointerEnterEvent != null) {
			OnPointerEnterEvent(this, new PointerEventArgs(PointerEventType.Enter, eventData));
		}
	}
	
	public void OnPointerExit(PointerEventData eventData)
    {
		if (OnPointerExitEvent != null) {
			OnPointerExitEvent(this, new PointerEventArgs(PointerEventType.Exit, eventData));
		}
	}
}

} // namespace BrisaTec.Ccg
