/*
 * A list-entry slug shows a card's upper-cased name, cropped art and a background picked by the
 * card's burn value. It owns a hidden full editor card that it pops up as a tooltip after a delay.
 * Init builds or adopts that card, parents and scales it, instances the art material, and hooks
 * the LerpToggleEditorCard completion event so the card is deactivated once it lerps off. Pointer
 * and drag events go to the slug container or the source card's container, and hover falls back to
 * local Focus/Unfocus when neither is set. Focus schedules a delayed show that positions the card
 * and turns the lerp on, while HideTooltip cancels it and lerps off. Zoom and Unzoom hand the card
 * to its own zoom animation, and the class also acts as the card's IEditorCardContainer.
 */
using BrisaTec;
using BrisaTec.Util;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Subclasses supply the concrete editor card through InstantiateCard and the art aspect used to
  /// crop the slug texture.
  /// </summary>
  public abstract class BaseCardSlug : MonoBehaviour, IEditorCardContainer, IPointerClickHandler, IEventSystemHandler, IPointerDownHandler, IPointerUpHandler, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, IPointerEnterHandler, IPointerExitHandler
  {
    public TextMeshProUGUI Name;
    public RawImage Art;
    public Canvas Canvas;
    public Image Background;

    /// <summary>
    /// Looked up on the same GameObject in Init. When it is null, the delayed show never activates
    /// the card and HideTooltip does nothing.
    /// </summary>
    private LerpToggleEditorCard CardLerp;
    /// <summary>
    /// Handle of the pending DelayedShowCard. It is cleared by the coroutine itself when it
    /// finishes and by StopDelayedShowCardCoroutine.
    /// </summary>
    private Coroutine DelayedShowCardCoroutine;
    public BaseEditorCard Card;

    /// <summary>
    /// Shared by all slugs and incremented on every Focus. The value is passed to DelayedShowCard,
    /// whose body does not read it.
    /// </summary>
    private static int ShowIdx;

    /// <summary>
    /// Per-slug copy of the Art material, so changing the texture offset and scale does not touch
    /// other graphics using the same asset. It is created once in Init and released in onDestroy.
    /// </summary>
    protected Material artMaterialInstance;

    #region Properties
    /// <summary>
    /// Reads through Card, so this and everything built on it (IsPathSlug, ToString) needs Card to
    /// be assigned first.
    /// </summary>
    public CardData CardData { get { return Card.CardData; } }
    public bool IsPathSlug
    {
      get
      {
        CardData cardData = CardData;
        return cardData != null && cardData.UsePathCard;
      }
    }
    #endregion

    public abstract BaseEditorCard InstantiateCard(CardData cardData);
    public abstract float ArtInverseAspectRatio { get; }

    /// <summary>
    /// Returns without creating anything when cardData is null. The card gets an info with count 1,
    /// and its gallery flag is false whenever no ClientController exists; it is then set up and
    /// adopted by the other Init.
    /// </summary>
    public void Init(CardData cardData, bool phantom = false)
    {
      if (!XDebug.Verify(cardData != null, default(ParamGuard))) return;

      BaseEditorCard card = InstantiateCard(cardData);

      bool allowGallery = ClientController.IsInstantiated && ClientController.Instance.AllowGallery(cardData.guid);

      card.info = new EditorCardInfo(cardData.guid, 1, true, allowGallery, phantom);
      card.Setup(false, true);
      Init(card);
    }

    /// <summary>
    /// Card must be assigned before CardScale is set, because the CardScale setter writes straight
    /// to Card's transform. The card starts inactive and only appears through DelayedShowCard or
    /// Zoom.
    /// </summary>
    public virtual void Init(BaseEditorCard card)
    {
      Card = card;
      Card.transform.SetParent(this.transform);
      Card.transform.localRotation = Quaternion.identity;
      CardScale = GameDatabase.Instance.uiData.CardSlugTooltipScale;
      Card.SetActive(false);
      Card.container = this;

      Name.text = Localization.Get(CardData.name).ToUpper();

      if (IsPathSlug &&
          string.IsNullOrEmpty(Name.text) &&
          MTSingleton<CardDatabase>.Instance.Relics.IsDefaultRelic(CardData.guid))
      {
        // Valid name may be null for generic "Path Card" case in Tutorial.
        // This is different from a default Nametag, which has a valid name. We want to use the generic text instead.
        Name.text = CardData.LocalizedPathCardTypeString;
      }

      this.name = $"CardSlug({CardData.name})";

      // The material is instanced only on the first Init, so later Init calls reuse the same copy.
      if (artMaterialInstance == null)
      {
        artMaterialInstance = Instantiate(Art.material);
        Art.material = artMaterialInstance;
      }

      // With an invalid slug the Art texture and material offset keep whatever they held before.
      if (CardData.slug.IsValid)
      {
        CardUtil.GetSlugTexture(CardData, ArtInverseAspectRatio, out Texture2D tex, out Vector2 offset, out Vector2 scale);

        Art.texture = tex;
        Art.material.mainTextureOffset = offset;
        Art.material.mainTextureScale = scale;
      }

      if (XDebug.Verify(Background != null))
        Background.material = new Material(GameDatabase.UiData.CardSlugBackgroundMaterials[(int)CardData.burn]);

      CardLerp = GetComponent<LerpToggleEditorCard>();

      if (CardLerp != null)
      {
        CardLerp.EditorCard = card;
        CardLerp.OnLerpComplete += OnCardLerpComplete;
      }
      else
      {
        XDebug.LogWarning("CardLerp null");
      }
    }

    /// <summary>
    /// Releases the instanced art material and removes the lerp-completion subscription added in
    /// Init.
    /// </summary>
    protected void onDestroy()
    {
      GameObjectUtil.SafeDestroyMaterial(ref artMaterialInstance);

      if (CardLerp != null)
      {
        CardLerp.OnLerpComplete -= OnCardLerpComplete;
      }
    }

    /// <summary>
    /// Repositions only while the card is idle and its tooltip collection is showing.
    /// </summary>
    public void Redraw()
    {
      if (Card.IsIdle && CardTooltipCollection.IsTooltipVisible(Card.gameObject))
      {
        positionCardAndTooltips();
      }
    }

    private Vector3 cardScale = Vector3.one;

    protected virtual void adjustCardSize(ref Vector3 cardSize) { }

    #region Positioning
    protected void positionCardAndTooltips()
    {
      // Set the right lossy scale
      Vector3 parentScale = transform.lossyScale;

      // In some cases it's difficult to calculate a correct and consistent lossy scale. If the canvas is available, we'll use that instead.
      if (XDebug.Verify(Canvas != null, default(ParamGuard)))
      {
        RectTransform canvasRect = Canvas.GetComponent<RectTransform>();

        if (XDebug.Verify(canvasRect != null, default(ParamGuard)))
        {
          parentScale = new Vector3(parentScale.x * canvasRect.sizeDelta.x, parentScale.y * canvasRect.sizeDelta.y, 1.0f) * 0.5f;
        }
      }

      // Starts from the collider size, which subclasses may change through adjustCardSize.
      Vector3 cardSize = Card.Collider.size;
      adjustCardSize(ref cardSize);

      CardPositioningParams yOffset = new CardPositioningParams
      {
        TooltipOffset = new Vector3(0.02f, 0.02f, 0),
        ViewportPaddingYpt = 35.0f,
        CardZOffset = -0.5f
      };

      // The slug's world position is the anchor, with an empty SAbilities and the card's current
      // energy. The returned tooltip placement is stored on the card.
      Card.TooltipPosition = CardPositioning.PositionCard(Card.gameObject, Card.CardData, new SAbilities(), Card.CardData.Energy, true, false, transform.position, parentScale, new EditorCardPosition(Card), cardSize, positioningParams: yOffset);
    }
    #endregion Positioning

    protected void resetCanvasMesh(Component obj)
    {
      var mesh = obj.gameObject.GetComponent<CanvasMesh>();

      if (mesh != null)
      {
        mesh.Reset();
      }
    }

    protected void resetTypogenicMesh(TypogenicText text)
    {
      // Toggling enabled cycles the component's disable and enable before the mesh is rebuilt.
      text.enabled = false;
      text.enabled = true;
      text.RebuildMesh();
    }

    /// <summary>
    /// Hover prefers the source card's container, then the slug container. The slug shows its own
    /// tooltip only when neither is set.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData)
    {
      if (Container != null)
      {
        Container.OnPointerEnter(eventData, SourceCard);
      }
      else if (SlugContainer != null)
      {
        SlugContainer.OnPointerEnter(eventData, this);
      }
      else
      {
        Focus();
      }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
      if (Container != null)
      {
        Container.OnPointerExit(eventData, SourceCard);
      }
      else if (SlugContainer != null)
      {
        SlugContainer.OnPointerExit(eventData, this);
      }
      else
      {
        Unfocus();
      }
    }

    /// <summary>
    /// A press always focuses the slug, whatever containers are set.
    /// </summary>
    public void OnPointerDown(PointerEventData eventData)
    {
      Focus();
    }

    public void OnPointerUp(PointerEventData eventData)
    {
    }

    /// <summary>
    /// Click and drag prefer the slug container first, which is the reverse of the hover order.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
      if (SlugContainer != null)
      {
        SlugContainer.OnPointerClick(eventData, this);
      }
      else if (Container != null)
      {
        Container.OnPointerClick(eventData, SourceCard);
      }
    }

    public void OnInitializePotentialDrag(PointerEventData eventData)
    {
      if (SlugContainer != null)
      {
        SlugContainer.OnInitializePotentialDrag(eventData, this);
      }
      else if (Container != null)
      {
        Container.OnInitializePotentialDrag(eventData, SourceCard);
      }
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
      if (SlugContainer != null)
      {
        SlugContainer.OnBeginDrag(eventData, this);
      }
      else if (Container != null)
      {
        // The tooltip is hidden before the source container takes over the drag.
        Unfocus();
        Container.OnBeginDrag(eventData, SourceCard);
      }
    }

    public void OnDrag(PointerEventData eventData)
    {
      if (SlugContainer != null)
      {
        SlugContainer.OnDrag(eventData, this);
      }
      else if (Container != null)
      {
        Container.OnDrag(eventData, SourceCard);
      }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
      if (SlugContainer != null)
      {
        SlugContainer.OnEndDrag(eventData, this);
      }
      else if (Container != null)
      {
        Container.OnEndDrag(eventData, SourceCard);
      }
    }

    #region Tooltip Visibility
    /// <summary>
    /// Does nothing while the source container is dragging. Any pending show is stopped before a
    /// new one starts, so repeated Focus calls restart the delay instead of stacking shows.
    /// </summary>
    public void Focus()
    {
      if (Container != null && Container.IsDraggingCard) return;

      if (SlugContainer != null)
      {
        SlugContainer.SetFocusSlug(this);
      }

      int showIdx = ShowIdx++;
      StopDelayedShowCardCoroutine();
      MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref DelayedShowCardCoroutine, DelayedShowCard(showIdx));
    }

    /// <summary>
    /// When the lerp is already fully off, the completion handler is called directly so the card is
    /// deactivated at once.
    /// </summary>
    public void HideTooltip()
    {
      StopDelayedShowCardCoroutine();

      if (CardLerp != null)
      {
        CardLerp.IsOn = false;
        Card.ShowTooltipCollection(false);

        if (Mathf.Approximately(CardLerp.ConversionProportion, 0.0f))
        {
          OnCardLerpComplete(false);
        }
      }
    }

    public void Unfocus()
    {
      HideTooltip();
    }

    public void Focus(bool value)
    {
      if (value)
        Focus();
      else
        Unfocus();
    }

    /// <summary>
    /// Raycasts the screen point through the Canvas's GraphicRaycaster. The result is true only
    /// when the canvas GameObject itself is among the hits, and false when there is no raycaster.
    /// </summary>
    public bool ContainsPoint(Vector3 point)
    {
      GraphicRaycaster raycaster = Canvas.GetComponent<GraphicRaycaster>();

      if (XDebug.Verify(raycaster != null, default(ParamGuard)))
      {
        PointerEventData ped = new PointerEventData(UnityEngine.EventSystems.EventSystem.current);
        ped.position = point;

        List<RaycastResult> results = new List<RaycastResult>();

        raycaster.Raycast(ped, results);

        bool containsTooltipCollection = false;

        foreach (RaycastResult result in results)
        {
          if (result.gameObject == Canvas.gameObject)
          {
            containsTooltipCollection = true;
            break;
          }
        }

        return containsTooltipCollection;
      }

      return false;
    }

    private void OnPointerDown(object sender, System.EventArgs e)
    {
      // we need to track if a slug is open and someone clicks somewhere besides the slug's canvas. This is for the edge case for when a user selects a card from the CardElement
      // on donor zone to move it into the workshop and a card slug pops up, a click anywhere (besides the card slug's canvas) should close the card slug. This is also true for workshop cards.
      if (Card != null &&
          Card.IsIdle &&
          !ContainsPoint(Input.mousePosition))
      {
        Unfocus();
      }
    }

    /// <summary>
    /// Container state is checked again after the wait, since dragging or CanFocus may change
    /// during the delay. Without a CardLerp nothing is shown, and the handle is cleared in every
    /// case.
    /// </summary>
    private IEnumerator DelayedShowCard(int showIdx)
    {
      yield return new WaitForSeconds(GameDatabase.UiData.TooltipDelay);

      bool shouldShow = true;

      if (Container != null && Container.IsDraggingCard)
        shouldShow = false;

      if (SlugContainer != null && SlugContainer.CanFocus == false)
        shouldShow = false;

      if (shouldShow && CardLerp != null)
      {
        positionCardAndTooltips();

        Card.SetActive(true);
        Card.ShowTooltipCollection(true);

        CardLerp.IsOn = true;
      }

      DelayedShowCardCoroutine = null;
    }

    private void OnCardLerpComplete(object sender, LerpCompleteArgs args)
    {
      OnCardLerpComplete(args.IsOn);
    }

    /// <summary>
    /// Only the off direction is handled here; activation happens in DelayedShowCard.
    /// </summary>
    private void OnCardLerpComplete(bool isOn)
    {
      if (!isOn)
      {
        Card.SetActive(false);
      }
    }

    public void StopDelayedShowCardCoroutine()
    {
      MonoBehaviourUtil.SafeStopCoroutine(this, ref DelayedShowCardCoroutine);
    }
    #endregion

    public override string ToString()
    {
      // These defaults stand in when there is no card data.
      string name = "(null)";
      GUID guid = GUID.Invalid;

      CardData cardData = CardData;
      if (cardData != null)
      {
        name = cardData.name;
        guid = cardData.guid;
      }

      return $"CardSlug({name}[{guid}])";
    }

    #region Zoom
    /// <summary>
    /// Returns null when there is no card. Otherwise it cancels any pending show, forces the lerp
    /// on, and restores the base scale and slug position before Card.Zoom. The callback is wrapped
    /// so onZoom also receives the card.
    /// </summary>
    public BaseEditorCard Zoom(Transform zoomTarget, CardInfoPanel cardInfoPanel, float zoomSpeed, System.Action<BaseEditorCard, bool> onZoom = null)
    {
      if (Card == null)
      {
        return null;
      }

      StopDelayedShowCardCoroutine();
      CardLerp.IsOn = true;
      Card.transform.localScale = CardScale;
      positionCardAndTooltips();
      Card.Setup(false, true);
      Card.Zoom(zoomTarget, cardInfoPanel, zoomSpeed, b => onZoom?.Invoke(Card, b));
      return Card;
    }

    public void Unzoom()
    {
      if (Card == null)
        return;

      // If the card art has an active anim path, the gallery is ended first.
      if (AnimPath.GetActive(Card.artMesh.gameObject) != null)
      {
        GalleryController.Instance.GalleryEnd();
      }

      // The resting spot is found by briefly applying CardScale and repositioning, then restoring
      // the current position and scale so the animation starts where the zoomed card is.
      Vector3 cardPos = Card.transform.position;
      Vector3 cardScale = Card.transform.localScale;
      Card.transform.localScale = CardScale;
      positionCardAndTooltips();
      Vector3 unzoomCardPos = Card.transform.position;
      Card.transform.position = cardPos;
      Card.transform.localScale = cardScale;
      Card.DisableInteractableHighlight();
      // The target scale is the parent's lossy scale times CardScale. For example, a parent of 0.5
      // and a CardScale of 2 give 1, or CardScale alone when there is no parent.
      Vector3 zoomCardScale = Vector3.Scale(Card.transform.parent != null ? Card.transform.parent.lossyScale : Vector3.one, CardScale);
      Card.Unzoom(unzoomCardPos, transform.rotation, zoomCardScale, GameDatabase.Instance.uiData.EditorUnzoomSpeed, zoomed => OnUnzoomed());
    }

    public virtual void OnUnzoomed()
    {
      Unfocus();
    }
    #endregion

    /// <summary>
    /// Set from outside the class. Its container is where hover, click and drag events are routed.
    /// </summary>
    public BaseEditorCard SourceCard { get; set; }

    public IEditorCardContainer Container
    {
      get
      {
        return SourceCard != null ? SourceCard.container : null;
      }
    }

    public ISlugContainer SlugContainer { get; set; }

    /// <summary>
    /// Setting the value applies it at once to Card's local scale, so Card must be non-null.
    /// </summary>
    public Vector3 CardScale
    {
      get
      {
        return cardScale;
      }
      set
      {
        cardScale = value;
        Card.transform.localScale = cardScale;
      }
    }

    #region IEditorCardContainer Implementation
    /// <summary>
    /// The slug acts as the container of its own card. SelectedCard and OnUnzoomed do work here,
    /// and the rest return null, false, 1 or nothing.
    /// </summary>
    public BaseEditorCard SelectedCard { get { return Card; } }

    public BaseEditorCard LastSelectedCard { get { return null; } }

    public bool IsDraggingCard { get { return false; } }

    public ParticleSystem NewCardVfx { get { return null; } }

    public void Select(BaseEditorCard card) { }

    public void OnPointerEnter(PointerEventData eventData, BaseEditorCard card) { }

    public void OnPointerExit(PointerEventData eventData, BaseEditorCard card) { }

    public void OnPointerClick(PointerEventData eventData, BaseEditorCard card) { }

    public void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card) { }

    public void OnBeginDrag(PointerEventData eventData, BaseEditorCard card) { }

    public void OnDrag(PointerEventData eventData, BaseEditorCard card) { }

    public void OnEndDrag(PointerEventData eventData, BaseEditorCard card) { }

    public void OnPointerDown(PointerEventData eventData, BaseEditorCard card) { }

    public void OnPointerUp(PointerEventData eventData, BaseEditorCard card) { }

    public bool IsFullyInView(BaseEditorCard card) { return false; }

    public void ScrollToTarget(BaseEditorCard card, bool instant) { }

    public void SetLastSelectedCard(BaseEditorCard card) { }

    public BaseEditorCard GetPrevCard(BaseEditorCard card, bool row, bool wrap) { return null; }

    public BaseEditorCard GetNextCard(BaseEditorCard card, bool row, bool wrap) { return null; }

    public float GetCanvasScaleFactor() { return 1.0f; }

    /// <summary>
    /// Forwards to the source card's container, passing SourceCard rather than the card it was
    /// given.
    /// </summary>
    public void OnUnzoomed(BaseEditorCard card)
    {
      if (Container != null)
        Container.OnUnzoomed(SourceCard);
    }
    #endregion
  }

  /// <summary>
  /// Text-building data that reports IsEditor as true, with one shared DefaultInstance.
  /// </summary>
  public class BuildCardTextDataBaseEditorCard : BuildCardTextDataBase
  {
    public override bool IsEditor { get { return true; } }
    public static readonly BuildCardTextDataBaseEditorCard DefaultInstance = new BuildCardTextDataBaseEditorCard();
  }
}
