/*
 * Keeps a player's hand of cards in two orderings: a logical list of Card objects, and the visual
 * order of this object's child transforms, where placeholders can stand in for cards that are
 * still animating. Cards join and leave through separate logical and visual add and remove calls,
 * and the visual calls expect the card's logical container to already be this hand. After
 * membership, selection or settings change, AdjustCardPositions walks the children and asks the
 * subclass's GetPositionInHand for each pose. GetCardPosition works out the index, selection and
 * visibility passed to that call. Selection goes through HandCardSelect actions run by
 * GamePerformer. A card that arrives while a card wheel sourced from this hand is active is given
 * to the wheel instead of being laid out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec.Util;
using Moona;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Subclasses supply the layout through GetPositionInHand and may override how cards are added
	/// visually, how positions are adjusted, the fan count and the insertion index.
	/// </summary>
	public abstract class BaseHand : MonoBehaviour, IEnumerable<Card>, IBeginPlayPhaseHandler, IEndPlayPhaseHandler, ISettingsChangeHandler, ICardContainer
	{
		/// <summary>
		/// When set, cards are rotated upside down (LookRotation with -up), the selected card keeps
		/// its fan angle, and tooltips are never shown.
		/// </summary>
		public bool back = false;
		public Canvas Canvas;

		protected List<Card> cards = new List<Card>();
		protected RectTransform rectTransform;

		public Player Player { get; private set; }

		/// <summary>
		/// Inverse of the canvas local scale, set in updateHandDimensions; for example, a canvas
		/// scale of 0.5 gives 2.
		/// </summary>
		protected Vector3 cardscale;
		protected float cardwidth;
		protected Rect handRect;
		protected bool keyboardSelection;
		protected bool touchMode;

		public event EventHandler<PointerEventArgs> OnPointerEvent;

		public void Init(Player player) { Player = player; }

		/// <summary>
		/// Index is the card's sibling index, or -1 when it is not a child of this hand; revealed
		/// is the card's own visibility.
		/// </summary>
		public abstract void GetPositionInHand(int index, out Vector3 pos, out Quaternion rot, out Vector3 sca, bool selected, bool revealed);

		/// <summary>
		/// The front player's UI selection wins; otherwise this hand's Player's selection is used.
		/// Either way the result is null unless the card's visual container is this hand.
		/// </summary>
		public Card SelectedCard
		{
			get
			{
				Card selected = LocalUiSelectedCard;
				if (selected != null) return selected;

				if (!(Player?.SelectionController?.SelectedObject is Card selectedCard))
					return null;

				if (selectedCard.VisualContainer != this)
					return null;

				return selectedCard;
			}
		}

		/// <summary>
		/// Only the front player's selection counts here, so a selection held by another player's
		/// controller is ignored.
		/// </summary>
		public Card LocalUiSelectedCard
		{
			get
			{
				var selectedCard = SelectionController.FrontPlayer?.SelectedObject as Card;
				if (selectedCard?.VisualContainer != this)
					return null;

				return selectedCard;
			}
		}
		public List<Card> Cards { get { return cards; } }
		public int FrontCardIdx { get; set; }
		public bool AutoArrangeHandOverride { get; set; }
		public int Count { get { return Cards.Count; } }
		/// <summary>
		/// Counts every child, placeholders included, so it can differ from Count while cards are
		/// animating in or out.
		/// </summary>
		public int VisualCount { get { return transform.childCount; } }

		protected float SelectedCardStart = 0f;
		/// <summary>
		/// Combines world scale with the canvas compensation; for example, a lossy scale of 0.01
		/// and a cardscale of 2 give 0.02 on each of x and y.
		/// </summary>
		public Vector3 CardScale { get { return new Vector3(transform.lossyScale.x * cardscale.x, transform.lossyScale.y * cardscale.y, 1f); } }
		/// <summary>
		/// Null both when there is no game controller and when the wheel belongs to another
		/// container, so callers need only a null check.
		/// </summary>
		public CardWheel CardWheel
		{
			get
			{
				if (GameController.Instance == null)
					return null;

				CardWheel wheel = GameController.Instance.CardWheel;
				if (wheel == null || wheel.Source != this)
					return null;

				return wheel;
			}
		}

		/// <summary>
		/// A replay forces visibility, but only after the player and game-started checks have
		/// passed.
		/// </summary>
		public bool IsVisible()
		{
			bool forceRevealedInReplay = false;

			if (GameController.Instance.IsReplay)
			{
				//If we are in a replay, always present all cards as revealed.
				forceRevealedInReplay = true;
			}

			if (Player == null || !GameController.Instance.IsGameStarted)
				return false;
			
			// Seeing hidden information from this player's index reveals the hand to the local
			// player.
			if (forceRevealedInReplay || (GameController.Instance.LocalPlayer != null && GameController.Instance.LocalPlayer.CanSeeHiddenInfoFrom(Player.Index)))
				return true;
			
            // Remaining cases in order: recorder replay reveals, a revealed hand reveals,
            // spectators see nothing more, and in a live game the front player sees their own
            // hand.
            if (GameController.Instance != null)
            {
                if (GameRecorder.IsReplay)
                    return true;
                
				if (Player.IsHandRevealed)
					return true;

                if (GameRecorder.IsSpectator)
                    return false;
                
				if (GameRecorder.IsLive && Player.IsFrontPlayer)
				{
					return true;
				}
            }

			return false;
		}

		public bool IsInteractionAllowed
		{
			get
			{
				// Interaction requires a valid, started game and a front player before any modal
				// state is checked.
				if (!GameController.IsGameValid || !GameController.Instance.SGame.IsGameStarted || SelectionController.FrontPlayer == null)
					return false;

				// don't allow if any of these modal states are in effect
				if (ModalStates.Instance.IsActive(ModalState.CreatureDragging)
					|| ModalStates.Instance.IsActive(ModalState.CreatureActionMenu)
					|| ModalStates.Instance.IsActive(ModalState.CardWheel)
					|| ModalStates.Instance.IsActive(ModalState.CardWheelModal)
					|| ModalStates.Instance.IsActive(ModalState.TriggeredActivateTargeting)
					|| ModalStates.Instance.IsActive(ModalState.CreatureActivateAbilityTargeting)
					|| ModalStates.Instance.IsActive(ModalState.PlayerModifierActivateTargeting)
					|| ModalStates.Instance.IsActive(ModalState.PowerActivateTargeting))
					return false;

				// A hidden hand still allows interaction if at least one of its cards is visible
				// on its own.
				if (IsVisible())
					return true;

				foreach (Card card in Cards)
					if (card.IsVisible)
						return true;

				return false;
			}
		}

		public void Show(bool visible)
		{
			gameObject.SetActive(visible);
		}

		/// <summary>
		/// Adds the requirement that the hand belongs to a local human player.
		/// </summary>
		public bool IsPlayable
		{
			get { return IsInteractionAllowed && Player.IsLocal && !Player.IsAi; }
		}

		public bool IsPointerOverHandZone()
		{
			return FramePointerData.Current.GetRaycastResults().Exists(r => r.gameObject == gameObject);
		}

		/// <summary>
		/// Returns true if pointer raycast is hitting this hand precisely.
		/// </summary>
		public bool IsPointerDirectlyOverHand()
		{
			// Picks the nearest hit that carries a Graphic; hits at an equal or greater distance
			// are skipped, so an earlier hit wins a tie. Example: a card Graphic at distance 3 in
			// front of the hand at 5 selects the card, so this returns false.
			var raycastResults = FramePointerData.Current.GetRaycastResults();
			int directIdx = -1;
			for (int i = 0; i < raycastResults.Count; ++i)
			{
				var hit = raycastResults[i];
				if (directIdx != -1 && hit.distance >= raycastResults[directIdx].distance)
					continue;
				
				var graphic = hit.gameObject.GetComponent<Graphic>();
				if (graphic == null)
					continue;

				directIdx = i;
			}

			if (directIdx != -1)
				return raycastResults[directIdx].gameObject == gameObject;

			return false;
		}

		/// <summary>
		/// Exposed for readers here; only subclasses set it.
		/// </summary>
		public bool PointerCaptured { get; protected set; } = false;

		protected virtual void Start()
		{
			// Must run before updateHandDimensions, which reads rectTransform.
			rectTransform = GetComponent<RectTransform>();
			SetBackgroundColor(GameDatabase.Instance.uiData.HandBackgroundColor);
		}
		protected virtual void OnDestroy() {}

		protected BaseHand() {}

		Transform ICardContainer.transform { get { return transform; } }

		protected void UpdateTooltips()
		{
			// show tooltip when the delay has passed, and card is in the right position (see below)
			Card card = SelectedCard;
			// Shows the tooltip only once the delay since the last Select has passed, the card has
			// finished moving into its slot and is not being dragged, and no earlier attempt found
			// that it had no tooltips.
			if (card != null && !card.TriedToShowTooltipsButHadNone && !card.IsTooltipCollectionShown && VisualContains(card)
				&& isAtDesiredPosition(card)
				&& !card.Dragging && !back && card.IsVisible && Time.time > SelectedCardStart + GameDatabase.Instance.uiData.TooltipDelay)
				card.ShowTooltipCollection(card.IsZoomed);
		}

		public virtual void SetSelectionDelay(float delay){}

		private bool isAtDesiredPosition(Card card)
		{
			// Compares exactly, so a card still animating toward its slot does not count as
			// arrived.
			card.VisualContainer.GetCardPosition(card, out var pos, out var rot, out var sca);
			//if card is not a child of the hand or it's not supposed to be in the hand don't show the tooltip
			return card.transform.position == pos && card.transform.rotation == rot && card.transform.localScale == sca;
		}

		protected bool trySelectFromUi(Card card)
		{
			// Returns early when the card is already the UI selection, so no repeat action is
			// performed.
			if (card == LocalUiSelectedCard)
				return true;
			
			var selectionController = SelectionController.FrontPlayer;
			
			// The result is whatever the controller reports after the action runs, which can be
			// false if the action did not select the card.
			GamePerformer.Instance.Perform(new HandCardSelect(selectionController.Player, card, true));

			return selectionController.IsSelected(card);
		}

		protected bool canUnselect(Card card)
		{
			// Cards in motion, zoom or casting keep their selection, as do cards whose visual
			// container is another container.
			if (card == null || card.Dragging || card.Zooming || card.Zoomed || card.Casting || card.PendingCast || card.VisualContainer != this)
				return false;
			if (GetVisualIndexInHand(card) < 0)
				return false;

			return true;
		}

		protected bool tryUnselectFromUi()
		{
			if (!GameController.IsGameValid || SelectionController.FrontPlayer == null)
				return false;

			Card selectedCard = LocalUiSelectedCard;
			if (selectedCard == null || !canUnselect(selectedCard))
				return false;

			// Goes through unselect, which deselects only if the card is still the front player's
			// UI selection.
			unselect(SelectionController.FrontPlayer, selectedCard);
			return true;
		}

		/// <summary>
		/// The controller supplies only the player for the action; the check always uses the front
		/// player's UI selection.
		/// </summary>
		protected void unselect(SelectionController controller, Card card)
		{
			if (card == LocalUiSelectedCard)
				GamePerformer.Instance.Perform(new HandCardSelect(controller.Player, card, false));
		}

		private delegate void DoCardFunc(Card card);
		private delegate void DoPlaceholderFunc(Placeholder placeholder);

		/// <summary>
		/// No bounds check, so an index outside Cards throws.
		/// </summary>
		public Card GetLogicalCard(int index)
		{
			return Cards[index];
		}

		/// <summary>
		/// A placeholder child resolves to the card it stands in for, so visual indices still map
		/// to cards during animations.
		/// </summary>
		public Card GetVisualCard(int index)
		{
			if (index < 0 || index >= VisualCount)
			{
				XDebug.LogError($"Invalid card index:{index}  max:{VisualCount - 1}");
				return null;
			}

			var childTr = transform.GetChild(index);
			var childCard = childTr.GetComponent<Card>();

			if (childCard != null)
				return childCard;

			var childPh = childTr.GetComponent<Placeholder>();
			if (childPh != null)
				return childPh.card as Card;

			return null;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public IEnumerator<Card> GetEnumerator()
		{
			return Cards.GetEnumerator();
		}

		public Transform PlaceholderParent { get { return transform; } }

		/// <summary>
		/// A child with a Card goes to doFunc; a child without one is checked for a Placeholder
		/// only when placeholderFunc is given.
		/// </summary>
		private void ForEachVisualCard(DoCardFunc doFunc, DoPlaceholderFunc placeholderFunc = null)
		{
            foreach (Transform childTr in transform)
            {
				var childCard = childTr.GetComponent<Card>();
				
				if (childCard != null)
					doFunc(childCard);
					
				else if (placeholderFunc != null)
				{
					var childPh = childTr.GetComponent<Placeholder>();
					if (childPh != null)
						placeholderFunc(childPh);
				}
            }
		}

		private void ForEachLogicalCard(DoCardFunc doFunc)
		{
			// Null entries in the logical list are skipped.
			foreach (Card card in Cards)
                if (card != null)
					doFunc(card);
		}

		public int LogicalIndex(BaseCard baseCard)
		{
			Card card = baseCard as Card;
			if (!XDebug.Verify(card != null))
				return -1;

			int idx = Cards.IndexOf(card);
			if (idx < 0)
				return -1;

			return idx;
		}

		/// <summary>
		/// Only children with a Card component match, so placeholder slots never return their
		/// card's index here, unlike GetVisualCard.
		/// </summary>
		public int VisualIndex(BaseCard baseCard)
		{
			if (baseCard == null)
				return -1;

			Card card = baseCard as Card;
			if (!XDebug.Verify(card != null))
				return -1;

			for (int i = 0; i < transform.childCount; ++i)
				if (transform.GetChild(i).GetComponent<Card>() == card)
					return i;

			return -1;
		}

		public bool LogicalContains(Card card)
		{
			return LogicalIndex(card) != -1;
		}

		public bool VisualContains(Card card)
		{
			return VisualIndex(card) != -1;
		}

		/// <summary>
		/// Membership is judged by the transform parent, so a card that is logically in the hand
		/// but still animating elsewhere is not returned.
		/// </summary>
		public Card GetCardInHand(IID iid)
		{
			if (!GameController.IsGameValid)
				return null;
			
			var card = GameController.Instance.TryGetObject<Card>(iid);
			if (card != null && card.transform.parent == transform)
				return card;

			return null;
		}

		public int GetVisualIndexInHand(BaseCard baseCard)
		{
			Card card = baseCard as Card;
			if (!XDebug.Verify(card != null))
				return -1;

			if (card.transform.parent != transform)
				return -1;

			return card.transform.GetSiblingIndex();
		}

		public int GetLogicalIndexInHand(BaseCard baseCard)
		{
			Card card = baseCard as Card;
			if (!XDebug.Verify(card != null))
				return -1;

			return Cards.IndexOf(card);
		}

		/// <summary>
		/// The card's logical container must already be this hand; adding a card already in the
		/// list changes nothing but the count refresh.
		/// </summary>
		public void AddLogical(BaseCard baseCard)
		{
			Card card = baseCard as Card;
			if (!XDebug.Verify(card != null && card.LogicalContainer == this))
				return;

			if (!Cards.Contains(card))
				Cards.Add(card);

			// make sure deck button counts are synched up
			if (Player != null &&Player.HandButton != null)
				Player.HandButton.UpdateCount(Count);
		}

		/// <summary>
		/// MoveCard re-lays the hand itself when the card actually moves; otherwise a layout pass
		/// is still needed for the new child.
		/// </summary>
		protected virtual void onAddVisual(Card card, int index)
		{
			if (!MoveCard(card, index))
				AdjustCardPositions(false);
			
			if (Player != null)
			{
				if (Player.ManaBar != null)
					Player.ManaBar.OnAddCardToHand();

				Player.UpdatePlayerModifierActionIndicators();
			}
		}

		public void AddVisual(BaseCard baseCard, int index)
		{
			Card card = baseCard as Card;
			if (!XDebug.Verify(card != null && card.LogicalContainer == this))
				return;
			
			// Reparenting and the sibling index are set before the wheel check, so a diverted card
			// is still a child at the requested index.
			card.transform.SetParent(transform);
			card.transform.SetSiblingIndex(index);
			card.SetLayer(Layers.Default);
			card.UpdateCastableHighlight();

			if (divertToCardWheel(card))
				return;

			onAddVisual(card, index);
		}

		public void RemoveLogical(BaseCard baseCard)
		{
			Card card = baseCard as Card;
			if (!XDebug.Verify(card != null && card.LogicalContainer == this))
				return;

			// The card's logical container must still be this hand when it is removed, and a card
			// missing from the list is reported.
			if (XDebug.Verify(Cards.Contains(card)))
			{
				Cards.Remove(card);

				// Keeps the wheel from holding a card that has left the hand.
				if (card.IsInCardWheel())
					GameController.Instance.CardWheel.RemoveCard(card);

				// make sure deck button counts are synched up
				if (Player != null && Player.HandButton != null)
					Player.HandButton.UpdateCount(Count);
			}
		}

		public void RemoveVisual(BaseCard baseCard)
		{
			Card card = baseCard as Card;
			if (!XDebug.Verify(card != null && card.VisualContainer == this))
				return;

			if (!XDebug.Verify(card.transform.parent == transform, "Card {0}'s parent transform is {1}. Expected {2}", card, card.transform.parent, this))
				return;
			
			// Keeps the front index in range when the front card leaves. Example: after logical
			// removal drops Count from 5 to 4, a front index of 4 becomes 3.
			if (card.transform.GetSiblingIndex() == FrontCardIdx)
				FrontCardIdx = FrontCardIdx >= Count ? FrontCardIdx - 1 : FrontCardIdx;

			// Any running animation is cancelled before the card is detached, so it cannot keep
			// moving the card after it leaves.
			AnimPath.Cancel(card.gameObject, true);
			card.transform.SetParent(null);

			AdjustCardPositions(false);
			
			// Clears the mana bar glows when the removed card was the selected card.
			if (card == SelectedCard)
				Player.ManaBar.ClearGlows();
		}

		public void Unzoom(BaseCard baseCard)
		{
			Card card = baseCard as Card;
			if (XDebug.Verify(card != null))
				card.Unzoom(CardState.IdleInHand, Layers.Default, false, () =>
				{
					if (card.IsInHand)
						card.UpdateCastableHighlight();
				});
		}

		/// <summary>
		/// Asserts the card is in the list and clears its container through SetContainerZoomAware;
		/// TryRemove does the same but does nothing for a card that is absent.
		/// </summary>
		public void Remove(Card card)
		{
			if (XDebug.Verify(Cards.Contains(card)))
			{
				card.SetContainerZoomAware(null, 0);
				AdjustCardPositions(false);
			}
		}

		public void TryRemove(Card card)
		{
			if (Cards.Contains(card))
			{
				card.SetContainerZoomAware(null, 0);
				AdjustCardPositions(false);
			}
		}

		/// <summary>
		/// Height is taken as an absolute value, and nothing happens unless the rect has changed
		/// since the last call.
		/// </summary>
		protected void updateHandDimensions()
		{
			var newHandRect = rectTransform.rect;
			newHandRect.height = Math.Abs(newHandRect.height);
			if (newHandRect == handRect)
				return;

			handRect = newHandRect;

			if (Canvas != null)
			{
				var canvasScale = Canvas.transform.localScale;
				// Cards are scaled by the inverse of the canvas scale so they keep their size
				// whatever the canvas scaling.
				cardscale = new Vector3(1 / canvasScale.x, 1 / canvasScale.y, 1 / canvasScale.z);
				cardwidth = cardscale.x;
			}
			else
			{
				cardscale = Vector3.one;
				cardwidth = 1f;
			}

			// Snaps cards instantly, because a size change should not animate.
			AdjustCardPositions(true);
		}

		/// <summary>
		/// Settings can change both the layout and which cards are castable.
		/// </summary>
		public void OnSettingsChange()
		{
			AdjustCardPositions(true);
			UpdateCastableHighlights();
		}

        public void UpdateCastableHighlights()
        {
	        ForEachLogicalCard((card) =>
	        {
		        card.UpdateCastableHighlight();
	        });
        }

		public void UpdateBurnButtons()
		{
			ForEachLogicalCard((card) =>
			{
				card.UpdateBurnButton();
			});
		}

		/// <summary>
		/// Start and end of the play phase both refresh burn buttons and castable highlights.
		/// </summary>
		public void OnBeginPlayPhase(bool resume)
		{
			UpdateBurnButtons();
			UpdateCastableHighlights();
		}

		public void OnEndPlayPhase()
		{
			UpdateBurnButtons();
			UpdateCastableHighlights();
		}

		/// <summary>
		/// Fan angle is in radians and dir steps in quarter turns around Z. Example: angle 0.1 and
		/// dir 0 give about 5.73 degrees; in a hidden hand they become about -5.73 degrees with a
		/// 180 degree Y flip to show the back. A selected card in a front hand gets angle 0 and dir
		/// 0, so it stands upright.
		/// </summary>
		protected Quaternion getCardRotation(bool selected, bool revealed, float angle, float dir)
		{
			var revealedInHand = IsVisible() || revealed;

			Quaternion rot;
			if (back)
				rot = Quaternion.LookRotation(transform.forward, -transform.up);
			else
				rot = Quaternion.LookRotation(transform.forward, transform.up);

			if (!selected || back)
			{
				if (!revealedInHand)
				{
					angle = -angle;
					dir *= -1f;
				}
			}
			else
			{
				angle = 0f;
				dir = 0f;
			}

			var rot2 = Quaternion.Euler(0, revealedInHand ? 0 : 180, angle * Mathf.Rad2Deg - 90f * dir);
			// The extra rotation is applied only when it is valid; otherwise the base facing is
			// kept.
			if (rot2.IsValid())
				rot *= rot2;

			return rot;
		}

		/// <summary>
		/// Runs two steps on the card's Position channel: a flight at initialDelay lasting
		/// animLength, then the hand insert at initialDelay plus animLength. For example, a zoom
		/// time of 1.0 and an end of 0.25 give a 0.75 second flight.
		/// </summary>
		public void PresentDrawCardFromWheel(IID cardIid, uint revealed, uint revealedStealth, Presentation presentation, float initialDelay)
		{
			if (!presentation.IsActive)
				return;

			var visualPosition = 0;
			GameDatabase.UIData uiData = GameDatabase.Instance.uiData;
			float animLength = uiData.DrawZoomTime - uiData.DrawZoomEnd;
			presentation.Sequence(cardIid, PresentationChannel.Position, initialDelay, animLength, () =>
			{
				var card = GameController.Instance.GetObject<Card>(cardIid);
				if (XDebug.Verify(card != null))
				{
					AnimPath.Cancel(card.gameObject, true);

					if (GameDatabase.Instance.prefabs.CardDrawFromWheel != null)
					{
						FxParams o = new FxParams { Source = new FxEntity(card) };
						FxRoot.PlayFromPrefab(GameDatabase.Instance.prefabs.CardDrawFromWheel, o);
					}

					var owner = card.Owner;
					// Captured here and read by the second step, so the card lands at the slot
					// that was last when the flight began.
					visualPosition = owner.Hand.VisualCount;
					card.SetLogicalContainer(owner.Hand);
					card.SetReveal(revealed, revealedStealth);
					card.BeginDraw();

					//we are adding the card to our array here but we don't put it in the owner's hand yet
					//we are going just completing the animation first, and at the end we are putting it in the hand
					GameController.TrackCard(owner.Index, owner.Index, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.Hand);
					// The card flies toward a placeholder in the hand, so the target moves if the
					// hand is re-laid out during the flight.
					var placeholder = card.CreatePlaceholder(owner.Hand, 0);
					var path = new AnimPath.Node(placeholder.transform, animLength, AnimPath.FieldFlags.Position | AnimPath.FieldFlags.Rotation);
					AnimPath.Animate(card.gameObject, new[] {path}, null);
				}
			});

			presentation.Sequence(cardIid, PresentationChannel.Position, initialDelay + animLength, 0f, () =>
			{
				var card = GameController.Instance.GetObject<Card>(cardIid);
				if (XDebug.Verify(card != null))
				{
					//We need to destroy placeholder before adding the card to the hand in order to make sure it gets sent to the right position
					card.DestroyPlaceholder();
					card.SetVisualContainer(card.Owner.Hand, visualPosition);
					card.GoIdleAfterDraw();
				}
			});
		}

		/// <summary>
		/// Returns true only when the active wheel accepted the card; otherwise the caller lays the
		/// card out normally.
		/// </summary>
		private bool divertToCardWheel(Card card)
		{
			var cardWheel = CardWheel;
			if (cardWheel != null && cardWheel.IsActive)
			{
				card.transform.localScale = cardscale;
				if (cardWheel.AddCard(card))
				{
					var animPath = card.GetComponent<AnimPath>();
					if (animPath != null)
					{
						const float delayAdjustment = 0.05f;
						// Starts the sound slightly before the animation ends, clamped at zero.
						// Example: a FinishTime of 0.3 gives a delay of 0.25.
						float delay = XMath.Max(0, animPath.FinishTime - delayAdjustment);
						AudioData.Instance.GameplayCardToHand?.Play(card.transform, -1f/*volume*/, 1/*pitch*/, delay);
					}

					return true;
				}
			}
			return false;
		}

		public void PutCardInHand(Card card, float animLength = 0f)
		{
			TargetingController.Instance.CancelCastingArrows(card.Iid);
			card.UpdateBurnButton();

			// When this returns true, the rest of the placement is skipped.
			if (card.SetContainerZoomAware(this, Count))
				return;
			card.ShowCard();

			if (divertToCardWheel(card))
				return;

			// Runs after the container change so the pose reflects the card's new place in the
			// hand.
			GetCardPosition(card, out var pos, out var rot, out var sca);
			if (animLength > 0f)
			{
				card.Draw(new AnimPath.Node(pos, rot, sca, animLength));
			}
			else
			{
				card.SetPosition(pos);
				card.transform.rotation = rot;
				card.transform.localScale = sca;
				card.GoIdleAfterDraw();
			}

			GameController.TrackCard(card.Owner.Index, this.Player.Index, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.Hand);
		}

		/// <summary>
		/// An out-of-range index is logged and clamped. Sibling order and list order are moved to
		/// the same index, and the method returns true only when the card actually moved.
		/// </summary>
		public bool MoveCard(Card card, int insertionIndex)
		{
			if (Cards.Contains(card))
			{
				if (!XDebug.Verify(insertionIndex >= 0 && insertionIndex < Cards.Count))
					insertionIndex = Mathf.Clamp(insertionIndex, 0, Cards.Count);

				int originalIndex = Cards.IndexOf(card);
				if (originalIndex != insertionIndex)
				{
					// Deselects the moved card and sets it as the front card before re-laying the
					// hand.
					card.transform.SetSiblingIndex(insertionIndex);
					(Cards).Move(originalIndex, insertionIndex);
					unselect(SelectionController.FrontPlayer, card);

					FrontCardIdx = Cards.IndexOf(card);
					AdjustCardPositions(false);
					
					return true;
				}
			}

			return false;
		}

		protected virtual int getCardFanCount() { return cards.Count; }

		protected Vector2 getLocalPointerPosition(Vector3 position)
		{
			Vector2 localPos;
			// Converts screen coordinates using the main camera.
			RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, position, Camera.main, out localPos);
			return localPos;
		}

		protected virtual int adjustIndexForInsertion(int index) { return index; }


		void ICardContainer.Select(BaseCard baseCard, SelectionController selector)
		{
			Card card = baseCard as Card;
			if (!XDebug.Verify(card != null))
				return;

			// Restarts the tooltip delay from the moment of selection.
			SelectedCardStart = Time.time;

			if (selector == SelectionController.FrontPlayer)
			{
				AudioData.Instance.GameplayCardHoverOn?.Play(card.transform.position);

				if (card.IsRevealed(Player))
					Player.ManaBar.InitGlows(card);
			}

			// The sound and glows play for any front-player selection, but the layout changes only
			// if this card is the one SelectedCard resolves to.
			if (card != SelectedCard) return;

			FrontCardIdx = Cards.IndexOf(card);
			AdjustCardPositions(false);
		}

		public void Unselect(BaseCard baseCard, SelectionController selector)
		{
			Card card = baseCard as Card;
			if (!XDebug.Verify(card != null))
				return;

			if (selector == SelectionController.FrontPlayer)
			{
				var pendingCard = SelectionController.FrontPlayer.PendingSelectObject as Card;

				// No hover-off sound plays when the pending selection is another card in this
				// hand, such as when moving along the hand.
				if (pendingCard == null || pendingCard.VisualContainer != this)
					AudioData.Instance.GameplayCardHoverOff?.Play(card.transform.position);
				
				Player.ManaBar.ClearGlows();
			}

			card.HideTooltipCollection();
			AdjustCardPositions(false);
			// Infinity blocks tooltips until the next Select sets a real time.
			SelectedCardStart = Mathf.Infinity;
		}

		/// <summary>
		/// Moves by dir from the current visual slot, or starts at an end when nothing is selected,
		/// and there is no wraparound. Example: slot 2 with dir -1 goes to 1; with nothing
		/// selected, dir 1 and four children go to 3.
		/// </summary>
		public bool SelectNext(int dir)
		{
			Card card = LocalUiSelectedCard;

			int handVisualIdx = -1;
			if (card != null)
			{
				handVisualIdx = GetVisualIndexInHand(card) + dir;
			}
			else if (0 < VisualCount)
			{
				handVisualIdx = dir <= 0 ? 0 : VisualCount - 1;
			}

			if (handVisualIdx >= 0 && handVisualIdx < VisualCount)
			{
				Card newCard = GetVisualCard(handVisualIdx);
				if (newCard != null)
				{
					keyboardSelection = true;
					return trySelectFromUi(newCard);
				}
			}

			return false;
		}

		public void GetCardPosition(BaseCard baseCard, out Vector3 pos, out Quaternion rot, out Vector3 sca)
		{
			int index = -1;
			bool visible = true;
			bool selected = false;
			Card card = baseCard as Card;
			if (XDebug.Verify(card != null))
			{
				index = GetVisualIndexInHand(card);
				// When interaction is blocked, a back player's hand still raises the card its own
				// controller has selected.
				if (IsInteractionAllowed)
				{
					selected = (card == SelectedCard);
				}
				else if (Player != null && Player.IsBackPlayer)
				{
					selected = (card == Player.SelectionController.SelectedObject);
				}
				visible = card.IsVisible;
			}

			GetPositionInHand(index, out pos, out rot, out sca, selected, visible);
		}

		public void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca)
		{
			// The placeholder's sibling index overrides the logical index once it sits under this
			// hand. Placeholders are never posed as selected.
			int index = GetLogicalIndexInHand(placeholder.card);
			if (placeholder.transform.parent == transform)
				index = placeholder.transform.GetSiblingIndex();

			bool visible = true;
			Card card = placeholder.card as Card;
			if (card != null)
				visible = card.IsVisible;

			GetPositionInHand(index, out pos, out rot, out sca, false, visible);
		}

		private void AdjustPlaceholderPosition(Placeholder placeholder)
		{
			// Only placeholders whose card belongs logically to this hand are positioned.
			if (placeholder.card != null && placeholder.card.LogicalContainer == this)
			{
				GetCardPosition(placeholder, out var pos, out var rot, out var sca);
				placeholder.transform.position = pos;
				placeholder.transform.rotation = rot;
				placeholder.transform.localScale = sca;
			}
		}

		public virtual void AdjustCardPositions(bool instant = false)
		{
			ForEachVisualCard((card) =>
			{
				// Every child card updates its hidden state, but only cards that belong logically
				// here and allow adjustment are moved.
				card.UpdateHidden();
				if (card.LogicalContainer == this && card.CanAdjust)
				{
					GetCardPosition(card, out var pos, out var rot, out var sca);
					card.Adjust(pos, rot, sca, instant);
				}
			},
			(placeholder) =>
			{
				AdjustPlaceholderPosition(placeholder);
			});
		}

		public void SetBackgroundColor(Color color)
		{
			// Assumes a TouchableGraphic on the same object.
			transform.GetComponent<TouchableGraphic>().color = color;
		}

		public void UnzoomToHand(Card card)
		{
			if (!GameController.IsGameValid || SelectionController.FrontPlayer == null)
				return;
			
			// A card unzoomed back over the hand keeps its selection; one released elsewhere is
			// deselected.
			if (!IsPointerDirectlyOverHand())
				unselect(SelectionController.FrontPlayer, card);
		}

		protected void raiseOnPointerEvent(PointerEventArgs args)
		{
			OnPointerEvent?.Invoke(this, args);
		}

		public virtual void CancelDragCard() {}

		public void RefreshCardText()
		{
			foreach (Card card in cards)
			{
				// Cards waiting to be cast keep their current text.
				if (!card.PendingCast)
					card.RefreshCardText();
			}
		}

		public override string ToString()
		{
			return string.Format("Hand(Player:{0}, Count: {1})", Player.Index, Count);
		}

		public bool Validate(SPlayer splayer)
		{
			// Only a count mismatch returns false; any other mismatch is reported through
			// XDebug.Verify while checking goes on.
			if (!XDebug.Verify(splayer.hand.Count == Count, "Player {0} Hand mismatch (Presentation:{1}  SGame:{2})", splayer.Desc, Count, splayer.hand.Count))
				return false;

			var iidLookupS = new Dictionary<IID, SCard>();
			foreach (var scard in splayer.hand)
			{
				XDebug.Verify(!iidLookupS.ContainsKey(scard.Iid), "Duplicate card in Hand:{0} IID:{1}", splayer.Desc, scard.Iid);
				iidLookupS.Add(scard.Iid, scard);
			}

			var iidLookupC = new Dictionary<IID, Card>();
			foreach (var card in Cards)
			{
				XDebug.Verify(!iidLookupC.ContainsKey(card.Iid), "Duplicate card in Hand:{0} IID:{1}", Player.Desc, card.Iid);
				if (XDebug.Verify(iidLookupS.ContainsKey(card.Iid), "Hand mismatch SPlayer:{0} missing Card:{1}", splayer.Desc, card.Desc))
				{
					card.Validate(iidLookupS[card.Iid]);
				}
				iidLookupC.Add(card.Iid, card);
			}

			// The second pass checks the reverse direction, catching server cards that have no
			// client card.
			foreach (var scard in splayer.hand)
			{
				if (XDebug.Verify(iidLookupC.ContainsKey(scard.Iid), "Hand mismatch Player:{0} missing SCard:{1}", splayer.Desc, scard.Desc))
				{
					iidLookupC[scard.Iid].Validate(scard);
				}
			}

			return true;
		}

	}	// class BaseHand

}	// namespace
