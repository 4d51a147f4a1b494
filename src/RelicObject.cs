/*
 * Represents a relic in a match as an entity that holds a single path card and acts as that card's
 * container, placing it at a tooltip anchor. Init registers the object with GameController, and
 * OnDestroy hides its tooltip and removes the entity again. Pointer enter selects the relic and
 * starts a delayed tooltip. Pointer exit unselects it unless the card is zoomed, and a click
 * selects it and zooms the card. The default relic skips all three. Unzooming returns the card to
 * the in-play state, then either reshows the tooltip or shows the card, depending on whether the
 * pointer is still over the relic.
 */
using System;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    public abstract class RelicObject : Entity, IEntity, ICardContainer, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, ISelectableObject, IZoomableObject
    {
        /// <summary>
        /// Starts invalid, is set in Init, and is the key used to remove the entity in OnDestroy.
        /// </summary>
        private IID iid = IID.Invalid;
        private Player owner;
        /// <summary>
        /// Set only by AddLogical, not by Init. The card passed to Init is used only to register
        /// zoom awareness.
        /// </summary>
        private PathCard card;
        private Transform cardTooltipTarget;

        /// <summary>
        /// Tracks whether the pointer is over the relic. The delayed tooltip condition and onUnzoom
        /// both read it.
        /// </summary>
        private bool pointerInside;

        protected virtual void Start()
        {}

        /// <summary>
        /// Does nothing unless both player and card are non-null. A null tooltipTarget still
        /// registers the entity but leaves the anchor unset, and card placement and tooltips rely
        /// on that anchor.
        /// </summary>
        public virtual void Init(Player player, IID iid, PathCard card, Transform tooltipTarget)
        {
            if (XDebug.Verify(player != null && card != null))
            {
                owner = player;
                this.iid = iid;

                if (XDebug.Verify(tooltipTarget != null))
                {
                    cardTooltipTarget = tooltipTarget;
                }

                GameController.AddEntity(this);
                gameObject.SetActive(true);

                card.SetContainerZoomAware(this);
            }
        }

        /// <summary>
        /// Undoes Init's registration by Iid. It also runs when Init did not complete, in which
        /// case Iid is still invalid.
        /// </summary>
        public virtual void OnDestroy()
        {
            CardTooltipController.Hide(this);
            GameController.RemoveEntity(Iid);
        }

        #region Entity stuff

        public override IEntity IEntity { get { return this; } }

        public IID Iid { get { return iid; } }
        public string Desc { get { return string.Format("{0}[{1}]", Name, Iid); } }
        /// <summary>
        /// Taken from the controller, which is always the owner here.
        /// </summary>
        public int PlayerIdx { get { return Controller.Index; } }

        public bool HasCard { get { return true; } }
        public BaseCard Card { get { return card; } }
        public GUID CardGuid { get { return this.Card != null ? this.Card.CardGuid : GUID.Invalid; } }
        public CardData CardData { get { return this.Card?.CardData; } }
        public int Lane { get { return -1; } }

        public SAbilities Abilities { get { return this.Card.Abilities; } }
        public ActionTarget.Type ActionTargetType {
            get {
                // Missing card data, or card data of any type other than Path, is treated as a
                // power target.
                if (this.CardData == null || this.CardData.type != CardType.Path) {
                    // Cards displayed and activated on the match screen are what we deal with.
                    // There shouldn't be any other types of CardData houssed in RelicObjects.
                    return ActionTarget.Type.Power;
                }
                return ActionTarget.Type.Path;
            }
        }
        public ActionTarget BuildActionTarget() { return ActionTarget.BuildRelic(this); }

        public UnityEngine.MonoBehaviour ToMonoBehaviour() { return this; }
        public Transform Transform { get { return this.transform; } }
        public string Name { get { return this.CardData?.name ?? string.Empty; } }
        public Player Controller { get { return owner; } }
        public Player Owner { get { return owner; } }

        private bool Zoomed { get { return this.Card != null && this.Card.Zoomed; } }
        private bool Zooming { get { return this.Card != null && this.Card.Zooming; } }
        private bool Unzooming { get { return this.Card != null && this.Card.Unzooming; } }
        /// <summary>
        /// Idle means the card is in play, and CanBeZoomed requires it.
        /// </summary>
        private bool Idle { get { return this.Card != null && this.Card.InPlay; } }

        #endregion // Entity stuff

        #region ICardContainer

        Transform ICardContainer.transform { get { return base.transform; } }

        /// <summary>
        /// Accepts only a PathCard. Any other card fails the check and the current card is kept.
        /// RemoveLogical does not clear it.
        /// </summary>
        public void AddLogical(BaseCard baseCard)
        {
            PathCard targetCard = baseCard as PathCard;
            if (!XDebug.Verify(targetCard != null))
            {
                return;
            }

            card = targetCard;
        }

        public void RemoveLogical(BaseCard card)
        { }

        public void Select(BaseCard card, SelectionController selector)
        { }

        public void Unselect(BaseCard card, SelectionController selector)
        { }

        public bool SelectNext(int dir)
        { return false; }

        /// <summary>
        /// Index 0 for the held card and -1 for anything else. VisualIndex follows the same rule.
        /// </summary>
        public int LogicalIndex(BaseCard card)
        {
            return this.card == card ? 0 : -1;
        }

        public int VisualIndex(BaseCard card)
        {
            return this.card == card ? 0 : -1;
        }

        public Transform PlaceholderParent { get { return cardTooltipTarget; } }

        /// <summary>
        /// Only the held card whose VisualContainer is this relic is parented under the tooltip
        /// anchor. The index argument is ignored.
        /// </summary>
        public void AddVisual(BaseCard card, int index)
        {
            if (!XDebug.Verify(card != null && card.VisualContainer == this && Card == card))
            {
                return; // early out
            }

            card.transform.SetParent(cardTooltipTarget);
        }

        public void RemoveVisual(BaseCard card)
        {
            if (!XDebug.Verify(card != null && card.VisualContainer == this && Card == card))
            {
                return; // early out
            }

            // Detaches the card to the scene root.
            this.Card.transform.SetParent(null);
        }

        public void GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            CardTooltipController.GetCardPosition(card, cardTooltipTarget, out pos, out rot, out sca);
        }

        /// <summary>
        /// Positions a placeholder exactly as its card would be positioned.
        /// </summary>
        public void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            XDebug.Verify(placeholder.card != null);
            GetCardPosition(placeholder.card, out pos, out rot, out sca);
        }

        public void Unzoom(BaseCard card)
        {
            if (XDebug.Verify(card != null && card == Card))
            {
                Unzoom();
            }
        }

        #endregion // ICardContainer

        #region IZoomableObject

        public bool IsZoomed { get { return Zoomed; } }

        public bool CanBeZoomed()
        {
            return Idle;
        }

        /// <summary>
        /// Unzooming is allowed while the zoom is still animating as well as once it has finished.
        /// </summary>
        public bool CanBeUnzoomed()
        {
            return Zooming || Zoomed;
        }

        #endregion // IZoomableObject

        #region ISelectableObject

        public bool IsSelectable(SelectionController controller)
        {
            return true;
        }

        public virtual void OnSelected(SelectionController controller)
        {
        }

        public virtual void OnUnselected(SelectionController controller)
        {
        }

        #endregion // ISelectableObject

        #region IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Ignored outside a match or when there is no front player. In that case pointerInside
            // is left unchanged.
            if (!SceneSingleton<GameController>.IsInstantiated || SelectionController.FrontPlayer == null)
            {
                return;
            }

            pointerInside = true;

            // Default relics get no selection or tooltip. Nothing is selected while the owner's
            // hand has captured the pointer.
            if (card != null && !MTSingleton<CardDatabase>.Instance.Relics.IsDefaultRelic(card.CardGuid) && !Owner.Hand.PointerCaptured)
            {
                SelectionController.FrontPlayer.TrySelect(this);
                ShowCardTooltip(true);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Checks IsGameValid instead of the instantiation test used on enter and click. An
            // early return here leaves pointerInside as it was.
            if (!GameController.IsGameValid || SelectionController.FrontPlayer == null)
            {
                return;
            }

            if (card != null && !MTSingleton<CardDatabase>.Instance.Relics.IsDefaultRelic(card.CardGuid))
            {
                // A zoomed relic stays selected when the pointer leaves.
                if (SceneSingleton<GameController>.Instance != null && !Zoomed)
                {
                    SelectionController.FrontPlayer.Unselect(this);
                }
                ShowCardTooltip(false);
            }

            pointerInside = false;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (!SceneSingleton<GameController>.IsInstantiated || SelectionController.FrontPlayer == null)
            {
                return;
            }

            if (card != null && !MTSingleton<CardDatabase>.Instance.Relics.IsDefaultRelic(card.CardGuid))
            {
                SelectionController.FrontPlayer.TrySelect(this);
                Zoom();
            }
        }

        #endregion // IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler

        #region Card tooltip

        protected void ShowCardTooltip(bool show, bool lerp=true)
        {
            if (show)
            {
                // The condition passed in is true only while the pointer is inside and the card is
                // not zoomed.
                CardTooltipController.ShowDelayed(this, cardTooltipTarget, card, false, () => pointerInside && !Zoomed);
            }
            else
            {
                CardTooltipController.Hide(this, lerp);
            }
        }

        #endregion // Card tooltip

        #region Spell

        /// <summary>
        /// Hides the tooltip, then zooms the card. The card must be set first.
        /// </summary>
        public void Zoom()
        {
            ShowCardTooltip(false);
            card.Zoom();
        }

        public void Unzoom()
        {
            if (XDebug.Verify(card != null))
            {
                // Returns the card to InPlay on the default layer, and onUnzoom runs afterwards.
                card.Unzoom(CardState.InPlay, Layers.Default, false, onUnzoom);
            }
        }

        /// <summary>
        /// If the pointer is still over the relic the tooltip comes back. Otherwise the card is
        /// shown through ShowCard(0, true).
        /// </summary>
        private void onUnzoom()
        {
            if (pointerInside)
            {
                ShowCardTooltip(true);
            }
            else if (XDebug.Verify(card != null && card.gameObject != null))
            {
                card.ShowCard(0, true);
            }
        }

        #endregion Spell

        /// <summary>
        /// Writes the energy onto the card and refreshes its text, so a card must be held.
        /// Subclasses can override this hook and the two empty update hooks that follow.
        /// </summary>
        public virtual void UpdateEnergy(int energy)
        {
            card.Energy = energy;
            card.UpdateText();
        }

        public virtual void UpdateHasAction(bool hasAction)
        {
        }

        public virtual void UpdateFreeActivations(int freeActivations)
        {
        }

        /// <summary>
        /// Skipped when no card is held.
        /// </summary>
        public void OverwriteAbilities(SAbilities source)
        {
            if (this.Card != null)
            {
                this.Card.OverwriteAbilities(source);
            }
        }
    }
}
