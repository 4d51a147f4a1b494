/*
 * Manages one on-screen stack of unopened card packs of one item type, keeping a live pack object
 * on the stack and listening to its pointer events. Picking up moves the stack pack into the
 * dragging slot, builds a replacement at once and decrements Quantity. A click sends the picked-up
 * pack straight to the altar. A drag moves it with the pointer on a plane; unless the altar marks
 * it opened, it animates back onto the stack and the count is restored. flyingBackPacks tracks
 * packs still travelling home, so the stack is not destroyed while they are on their way.
 */
using Moona;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;
namespace BrisaTec.Ccg
{
  public class PackOpeningStack : MonoBehaviour
  {
    /// <summary>
    /// Packs left on the stack, not counting the one being dragged or any flying back; UpdateLabel
    /// shows this value.
    /// </summary>
    public int Quantity;
    public UnityEngine.UI.Text Label;
    public Transform PackParent;
    private BrisaTec.GUID itemTypeGuid;
    /// <summary>
    /// The pack object sitting on the stack. It keeps its event handlers after it becomes the
    /// dragging pack, which is how drag events keep arriving from it.
    /// </summary>
    private CardPack stackPack;
    private CardPack draggingPack;
    private Dangly dangly;
    /// <summary>
    /// Cleared on each pointer press and set when a drag begins, so the click that can follow a
    /// drag does not also open a pack.
    /// </summary>
    private bool pointerDraggedInClickAction;
    /// <summary>
    /// Packs returning after an invalid drop; they are already subtracted from Quantity, so
    /// DestroyIfEmpty adds them back in.
    /// </summary>
    private int flyingBackPacks;
    public CardPack DraggingPack
    {
      get
      {
        return this.draggingPack;
      }
    }
    public BrisaTec.GUID ItemTypeGuid
    {
      get
      {
        // Read from the live stack pack rather than the stored field, so Initialize must have run
        // first.
        return this.stackPack.ItemTypeGuid;
      }
    }
    private Vector3 getStartDragPosition()
    {
      // Offsets the stack position by PackDragHeight along world negative Z; with the stack at z 0
      // and a height of 2, the pack is held at z -2.
      return this.transform.position - BrisaTec.Util.SceneSingleton<PackOpeningController>.Instance.PackDragHeight * Vector3.forward;
    }
    public void Initialize(BrisaTec.GUID itemTypeGuid)
    {
      // Must run before the stack is used, since the events, the label and ItemTypeGuid all depend
      // on the pack created here.
      this.itemTypeGuid = itemTypeGuid;
      this.stackPack = this.createPack();
      this.hookupPackEvents(this.stackPack);
    }
    private void OnDestroy()
    {
      this.unhookPackEvents(this.stackPack);
      BrisaTec.Util.GameObjectUtil.SafeDestroy<CardPack>(ref this.stackPack);
      BrisaTec.Util.GameObjectUtil.SafeDestroy<CardPack>(ref this.draggingPack);
    }
    private CardPack createPack()
    {
      // Passing false keeps the prefab's local placement relative to PackParent.
      CardPack cardPack = UnityEngine.Object.Instantiate<CardPack>(BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.prefabs.CardPack, this.PackParent, false);
      cardPack.Initialize(this.itemTypeGuid);
      return cardPack;
    }
    private static void enablePackColliders(CardPack pack, bool enable)
    {
      // Turning raycast targets and mesh colliders off stops a held pack from catching pointer
      // hits; turning them back on makes a returned pack clickable again.
      foreach (BrisaTec.Util.TouchableGraphic componentsInChild in pack.GetComponentsInChildren<BrisaTec.Util.TouchableGraphic>())
        componentsInChild.raycastTarget = enable;
      foreach (MeshCollider meshCollider in pack.GetComponentsInChildren<MeshCollider>())
        meshCollider.enabled = enable;
    }
    private void hookupPackEvents(CardPack pack)
    {
      if (!XDebug.Verify((UnityEngine.Object) pack != (UnityEngine.Object) null, new ParamGuard()))
        return;
      pack.OnBeginDragEvent += new System.EventHandler<PointerEventArgs>(this.OnPackBeginDrag);
      pack.OnDragEvent += new System.EventHandler<PointerEventArgs>(this.OnPackDrag);
      pack.OnEndDragEvent += new System.EventHandler<PointerEventArgs>(this.OnPackEndDrag);
      pack.OnPointerClickEvent += new System.EventHandler<PointerEventArgs>(this.OnPackClick);
      pack.OnPointerDownEvent += new System.EventHandler<PointerEventArgs>(this.OnPackPointerDown);
      pack.OnPointerUpEvent += new System.EventHandler<PointerEventArgs>(this.OnPackPointerUp);
    }
    private void unhookPackEvents(CardPack pack)
    {
      if (!((UnityEngine.Object) pack != (UnityEngine.Object) null))
        return;
      pack.OnBeginDragEvent -= new System.EventHandler<PointerEventArgs>(this.OnPackBeginDrag);
      pack.OnDragEvent -= new System.EventHandler<PointerEventArgs>(this.OnPackDrag);
      pack.OnEndDragEvent -= new System.EventHandler<PointerEventArgs>(this.OnPackEndDrag);
      pack.OnPointerClickEvent -= new System.EventHandler<PointerEventArgs>(this.OnPackClick);
      pack.OnPointerDownEvent -= new System.EventHandler<PointerEventArgs>(this.OnPackPointerDown);
      pack.OnPointerUpEvent -= new System.EventHandler<PointerEventArgs>(this.OnPackPointerUp);
    }
    private void pickUpDraggingPack()
    {
      // Any pack still in the dragging slot is discarded before the stack pack takes its place.
      if ((UnityEngine.Object) this.draggingPack != (UnityEngine.Object) null)
      {
        BrisaTec.Util.GameObjectUtil.SafeDestroy<CardPack>(ref this.draggingPack);
      }
      BrisaTec.Util.GlobalSingleton<BrisaTec.Ccg.AudioData>.Instance.PackOpeningClickPack?.Play2D();
      this.draggingPack = this.stackPack;
      CcgUtil.SetLayerRecursively(this.draggingPack.gameObject, Layers.AboveOverlay);
      // Detached from PackParent so its movement no longer follows the stack.
      this.draggingPack.transform.parent = (Transform) null;
      PackOpeningStack.enablePackColliders(this.draggingPack, false);
      this.draggingPack.AnimateDragging(true);
      // A replacement is built straight away so the stack always holds a pack object; its Art is
      // hidden once the count reaches zero.
      this.stackPack = this.createPack();
      this.hookupPackEvents(this.stackPack);
      --this.Quantity;
      this.UpdateLabel();
      if (this.Quantity != 0)
        return;
      this.stackPack.Art.SetActive(false);
    }
    public void AutoDragAndOpenPack()
    {
      if (this.Quantity == 0)
        return;
      // Records this stack on the controller before the pack leaves it.
      BrisaTec.Util.SceneSingleton<PackOpeningController>.Instance.LastPackOpeningStack = this;
      this.pickUpDraggingPack();
      BrisaTec.Util.GlobalSingleton<BrisaTec.Ccg.AudioData>.Instance.PackOpeningDragHoverStart?.Play2D();
      // Events are unhooked and the reference is dropped, so the altar animation takes over the
      // pack and OnDestroy will not destroy it.
      this.unhookPackEvents(this.draggingPack);
      PackOpenAltar packOpenAltar = BrisaTec.Util.SceneSingleton<PackOpeningController>.Instance.PackOpenAltar;
      packOpenAltar.OnThreatenOpen(true);
      packOpenAltar.AnimatePackToSocketAndOpen(this.DraggingPack, BrisaTec.Util.SceneSingleton<PackOpeningController>.Instance.PackToSocketTimeClick);
      this.draggingPack = (CardPack) null;
    }
    private void OnPackPointerDown(object sender, PointerEventArgs args)
    {
      // Reset on every press, so only a drag within this same press suppresses the click.
      this.pointerDraggedInClickAction = false;
    }
    private void OnPackPointerUp(object sender, PointerEventArgs args)
    {
    }
    private void OnPackClick(object sender, PointerEventArgs args)
    {
      if (this.pointerDraggedInClickAction)
        return;
      this.AutoDragAndOpenPack();
    }
    private void OnPackBeginDrag(object sender, PointerEventArgs args)
    {
      this.pointerDraggedInClickAction = true;
      // Nothing to pick up when the stack is empty.
      if (this.Quantity == 0)
      {
        // Clearing pointerDrag tells the event system to stop treating this press as a drag.
        args.Data.pointerDrag = (GameObject) null;
        return;
      }
      this.pickUpDraggingPack();
      // Placed at drag height right away so the pack does not jump on the first OnPackDrag.
      this.draggingPack.transform.position = this.getStartDragPosition();
      BrisaTec.Util.GlobalSingleton<BrisaTec.Ccg.AudioData>.Instance.PackOpeningDragHoverStart?.Play2D();
      BrisaTec.Util.GlobalSingleton<BrisaTec.Ccg.AudioData>.Instance.PackOpeningDragHoverLoop?.Play2D();
      // Any leftover dangly is destroyed first, so each stack has at most one.
      BrisaTec.Util.GameObjectUtil.SafeDestroy<Dangly>(ref this.dangly);
      this.dangly = UnityEngine.Object.Instantiate<Dangly>(BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.prefabs.Dangly, (Transform) null, false);
      this.dangly.transform.rotation = Quaternion.LookRotation(Vector3.up, new Vector3(0.0f, 0.0f, -1f));
      this.dangly.Init(this.DraggingPack.transform, BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.uiData.EditorDanglyScaler, new Vector3(0.0f, 0.0f, -1f));
      // Paired with the Clear in OnPackEndDrag.
      ModalStates.Instance.Set(ModalState.CardPackDragging, (object) this);
      BrisaTec.Util.SceneSingleton<PackOpeningController>.Instance.PackOpenAltar.OnPackDragBegin();
    }
    private void OnPackDrag(object sender, PointerEventArgs args)
    {
      if ((UnityEngine.Object) this.DraggingPack == (UnityEngine.Object) null)
      {
        args.Data.pointerDrag = (GameObject) null;
      }
      else
      {
        // The pack moves with the pointer on a plane through the start-drag point whose normal is
        // the stack's forward. If the camera ray is parallel to the plane or points away from it,
        // the pack stays where it was.
        Plane plane = new Plane(this.transform.forward, this.getStartDragPosition());
        Ray ray = Camera.main.ScreenPointToRay((Vector3) args.Data.position);
        float enter = 0.0f;
        if (!plane.Raycast(ray, out enter))
          return;
        this.DraggingPack.transform.position = ray.GetPoint(enter);
      }
    }
    private void OnPackEndDrag(object sender, PointerEventArgs args)
    {
      BrisaTec.Util.GameObjectUtil.SafeDestroy<Dangly>(ref this.dangly);
      BrisaTec.Util.SceneSingleton<PackOpeningController>.Instance.PackOpenAltar.OnPackDragEnd();
      ModalStates.Instance.Clear(ModalState.CardPackDragging);
      this.DraggingPack.AnimateDragging(false);
      BrisaTec.Util.GlobalSingleton<BrisaTec.Ccg.AudioData>.Instance.PackOpeningDragHoverLoop?.Stop(Moona.MUtil.StopMode.FadeOut, -1f, Moona.MUtil.EasingCurve.Linear);
      // An opened pack now belongs to the altar, so only the event links and the reference are
      // dropped.
      if (this.DraggingPack.Opened)
      {
        this.unhookPackEvents(this.draggingPack);
        this.draggingPack = (CardPack) null;
      }
      else
      {
        CardPack cardPack = this.draggingPack;
        this.draggingPack = (CardPack) null;
        ++this.flyingBackPacks;
        // Despite its name this is a distance. finishTime divides it by InvalidDropFlyBackSpeed: 3
        // units at speed 6 gives 0.5. A zero speed makes the animation finish at once instead of
        // dividing by zero.
        float speed = Vector3.Distance(this.transform.position, cardPack.transform.position);
        float num = BrisaTec.Util.SceneSingleton<PackOpeningController>.Instance.InvalidDropFlyBackSpeed;
        float finishTime = num != 0.0f ? speed / num : 0.0f;
        AnimPath.Node nodeInstance = new AnimPath.Node(this.PackParent.position, Quaternion.identity, finishTime, AnimPath.FieldFlags.None);
        // On finish, the returning pack replaces the stack pack created during pickup, which is
        // destroyed. Quantity and flyingBackPacks change together, so their sum stays the same.
        AnimPath.Animate(cardPack.gameObject, nodeInstance.AsEnmerable<AnimPath.Node>(), (System.Action) (() =>
        {
          BrisaTec.Util.GlobalSingleton<BrisaTec.Ccg.AudioData>.Instance.PackOpeningDropPack?.Play2D();
          BrisaTec.Util.GameObjectUtil.SafeDestroy<CardPack>(ref this.stackPack);
          this.stackPack = cardPack;
          this.stackPack.transform.parent = this.PackParent;
          PackOpeningStack.enablePackColliders(this.stackPack, true);
          ++this.Quantity;
          --this.flyingBackPacks;
          this.UpdateLabel();
          if (this.Quantity <= 0)
            return;
          // Art is shown again only when at least one pack remains, undoing the hide done in
          // pickUpDraggingPack.
          this.stackPack.Art.SetActive(true);
        }), AnimPath.PathFlags.CallFinishOnDestroy | AnimPath.PathFlags.CallFinishOnDisable | AnimPath.PathFlags.CallFinishOnCancel | AnimPath.PathFlags.CallFinishOnAppend | AnimPath.PathFlags.DisallowAppend | AnimPath.PathFlags.DestroyOnDisable | AnimPath.PathFlags.EaseIn);
      }
    }
    public void DestroyIfEmpty()
    {
      // A stack with Quantity 0 but one pack flying back sums to 1, so it is kept.
      if (this.Quantity + this.flyingBackPacks != 0)
        return;
      UnityEngine.Object.Destroy((UnityEngine.Object) this.gameObject);
    }
    public void UpdateLabel()
    {
      // With a quantity of 3, this shows the localized text for "CardPack_" plus the item type
      // name, followed by ": 3".
      this.Label.text = Localization.Get("CardPack_" + this.stackPack.ItemTypeName) + ": " + (object) this.Quantity;
    }
  }
}
