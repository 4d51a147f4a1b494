/*
 * Keeps a player's discard pile for the table view: an ordered card list whose last entry is the
 * newest card, a stack model and a count label. Add moves a card into the pile by snapping it or
 * animating it along a two-leg arc to topCardTarget, and finishAdd then marks it idle, records it
 * with the card tracker and calls UpdateStack. UpdateStack shows only the newest idle card, raises
 * the stack by one step per card and puts the state back to Idle once every card is idle. A click
 * calls Zoom, which moves through Zooming and Zoomed and opens the shared card wheel on the pile.
 * Closing the wheel sends the cards back through Add. Init must run before use, and Start sets the
 * per-card stack offset.
 */
using BrisaTec;
using BrisaTec.Util;
using Moona;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
	public class Graveyard : Entity, IEntity, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler, ICardContainer, ISelectableObject, IZoomableObject
	{
		public Graveyard()
		{

		}

		/// <summary>
		/// Divisor for the collider depth in Start: a depth of 0.25 and 100 cards give a stack step
		/// of 0.0025 per card.
		/// </summary>
		public int expectedMaxGraveyardCount = 100;

		public Transform Stack;

		/// <summary>
		/// Ordered oldest to newest, so the last index is the top card; Zoom hands the list to the
		/// wheel reversed so the top card comes first.
		/// </summary>
		private readonly List<Card> cards = new List<Card>();

		/// <summary>
		/// Cards shown on the top-card slot that are kept out of the cards list, so they change
		/// neither the count, the stack height nor Validate.
		/// </summary>
		private readonly List<Card> tempCards = new List<Card>();

		public GameObject Model;

		/// <summary>
		/// Peak lift of the midpoint of Add's arc, scaled down for short moves.
		/// </summary>
		public float moveHeight = 1f;

		public Transform topCardTarget;

		public Transform CardTooltipTarget;

		public LerpToggle TargetableHighlight;

		public LerpToggle TargetedHighlight;

		public TypogenicText CountText;

		public LerpToggleBase CountLerp;

		private IID iid;

		private Player owner;

		/// <summary>
		/// Zoom lifecycle; UpdateStack resets it to Idle only when every card in the list is idle.
		/// </summary>
		private Graveyard.State state;

		private bool pointerInside;

		/// <summary>
		/// Height of one card in the stack, set in Start from the collider depth.
		/// </summary>
		private float perCardOff;

		/// <summary>
		/// Local y of Stack as it was in Start; UpdateStack adds per-card steps to it.
		/// </summary>
		private float stackBaseOffset;

		/// <summary>
		/// Sentinel for Add's time argument meaning "use GraveyardAddTimeSec from the UI data".
		/// </summary>
		public const float DefaultAddTime = -1f;

		public override IEntity IEntity
		{
			get
			{
				return this;
			}
		}

		Transform ICardContainer.transform
		{
			get
			{
				return base.transform;
			}
		}

		public IID Iid
		{
			get
			{
				return this.iid;
			}
		}

		public string Desc
		{
			get
			{
				return string.Format("Player[{0}].Boneyard", this.owner.Index);
			}
		}

		public int PlayerIdx
		{
			get
			{
				return this.owner.Index;
			}
		}

		/// <summary>
		/// As a container the pile stands for no single card, so the card-related members return
		/// empty, invalid or -1 values.
		/// </summary>
		public bool HasCard
		{
			get
			{
				return false;
			}
		}

		public BaseCard Card
		{
			get
			{
				return null;
			}
		}

		public BrisaTec.GUID CardGuid
		{
			get
			{
				return BrisaTec.GUID.Invalid;
			}
		}

		public CardData CardData
		{
			get
			{
				return null;
			}
		}

		public int Lane
		{
			get
			{
				return -1;
			}
		}

		public ActionTarget.Type ActionTargetType
		{
			get
			{
				return ActionTarget.Type.Graveyard;
			}
		}

		public ActionTarget BuildActionTarget()
		{
			return ActionTarget.BuildGraveyard(this);
		}

		public SAbilities Abilities
		{
			get
			{
				return default(SAbilities);
			}
		}

		public MonoBehaviour ToMonoBehaviour()
		{
			return this;
		}

		public Transform Transform
		{
			get
			{
				return base.transform;
			}
		}

		/// <summary>
		/// Hit area for pointer checks, taken from the TargetableObject's modal selection canvas;
		/// returns null when either the component or the canvas is missing.
		/// </summary>
		public RectTransform PointerHitRect
		{
			get
			{
				TargetableObject component = base.GetComponent<TargetableObject>();
				if (XDebug.Verify(component != null, default(ParamGuard)))
				{
					if (XDebug.Verify(component.modalSelectionCanvas != null, default(ParamGuard)))
					{
						RectTransform component2 = component.modalSelectionCanvas.GetComponent<RectTransform>();
						XDebug.Verify(component2 != null, default(ParamGuard));
						return component2;
					}
				}
				return null;
			}
		}

		public int CardCount
		{
			get
			{
				return this.cards.Count;
			}
		}

		public Player Owner
		{
			get
			{
				return this.owner;
			}
		}

		public List<Card> Cards
		{
			get
			{
				return this.cards;
			}
		}

		private bool Zoomed
		{
			get
			{
				return this.state == Graveyard.State.Zoomed;
			}
		}

		private bool Zooming
		{
			get
			{
				return this.state == Graveyard.State.Zooming;
			}
		}

		private bool Unzooming
		{
			get
			{
				return this.state == Graveyard.State.Unzooming;
			}
		}

		private bool Idle
		{
			get
			{
				return this.state == Graveyard.State.Idle;
			}
		}

		/// <summary>
		/// Gives the scene's shared wheel only while its Source is this graveyard, so a wheel
		/// opened by another container reads as null here.
		/// </summary>
		public CardWheel CardWheel
		{
			get
			{
				if (SceneSingleton<GameController>.Instance == null)
				{
					return null;
				}
				CardWheel cardWheel = SceneSingleton<GameController>.Instance.CardWheel;
				if (cardWheel == null || cardWheel.Source != this)
				{
					return null;
				}
				return cardWheel;
			}
		}

		private bool IsCardWheelActive
		{
			get
			{
				return this.CardWheel != null && this.CardWheel.IsActive;
			}
		}

		/// <summary>
		/// Stores owner and iid, runs the base setup and an initial UpdateStack, registers the
		/// entity, then routes target-state changes to setTargetState.
		/// </summary>
		public void Init(Player player, IID iid)
		{
			this.owner = player;
			this.iid = iid;
			base.Init();
			this.UpdateStack();
			GameController.AddEntity(this);
			TargetableObject component = base.GetComponent<TargetableObject>();
			if (XDebug.Verify(component != null, default(ParamGuard)))
			{
				component.SetTargetState = new Action<TargetableObject.TargetStateT>(this.setTargetState);
			}
		}

		private void Start()
		{
			// Caches the authored stack height before UpdateStack moves it, so every later height
			// is measured from the same base.
			this.stackBaseOffset = this.Stack.transform.localPosition.y;
			// Fallback depth, used when no BoxCollider is found in the children.
			float colliderDepth = 0.25f;
			BoxCollider componentInChildren = base.GetComponentInChildren<BoxCollider>(true);
			if (XDebug.Verify(componentInChildren != null, default(ParamGuard)))
			{
				colliderDepth = componentInChildren.size.z;
			}
			this.perCardOff = colliderDepth / (float)this.expectedMaxGraveyardCount;
			if (this.CountLerp != null)
			{
				// After the count badge finishes fading out, its GameObject is deactivated;
				// ShowCardTooltip turns it back on before fading in.
				this.CountLerp.OnLerpComplete += delegate(object obj, LerpCompleteArgs args)
				{
					LerpToggleBase lerpToggleBase = obj as LerpToggleBase;
					if (lerpToggleBase != null && lerpToggleBase.IsLerpComplete && !lerpToggleBase.IsOn)
					{
						MonoBehaviourUtil.SetGameObjectActive(lerpToggleBase, false);
					}
				};
				// The count badge starts hidden and appears only while the pointer is over a
				// non-empty pile.
				this.CountLerp.IsOn = false;
			}
		}

		public bool Contains(Card card)
		{
			return this.Cards.IndexOf(card) >= 0;
		}

		/// <summary>
		/// Returns the length of the second path leg (twice the first), or 0 when the card snaps or
		/// is zoom-locked; e.g. legTime 0.2 returns 0.4 while the whole path runs 0.6.
		/// </summary>
		public float Add(Card card, float time = -1f)
		{
			// The logical container is set once; an ephemeral card is never made a member of the
			// list.
			if (!this.Contains(card) && !card.IsEphemeral)
			{
				card.SetLogicalContainer(this);
			}
			// A zoom-locked card stays where it is, and finishAdd doesn't run for it.
			if (card.ZoomLocked)
			{
				return 0f;
			}
			SelectionController.AllPlayersUnselect(card);
			uint allPlayersRevealedFlags = SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags;
			// Reveals the card to every player, since cards in the pile are public.
			card.SetReveal(allPlayersRevealedFlags, allPlayersRevealedFlags, new bool?(false), null, CardTracker.TrackedZone.NoChange);
			if (!card.IsEphemeral)
			{
				// The card's visual index is the current count, so it lands above all existing
				// cards.
				card.SetVisualContainer(this, this.CardCount);
			}
			card.HideTooltipCollection(true);
			card.UpdateCastableHighlight();
			if (time == -1f)
			{
				time = GlobalSingleton<GameDatabase>.Instance.uiData.GraveyardAddTimeSec;
			}
			if (time > 0f)
			{
				card.BeginAnimating();
				int legCount = 2;
				// The distance to the top card is clamped to at least 0.01 so distance is never zero
				// in the divisions below. Each of the two path legs gets (time - time/distance)/2
				// seconds, floored at 0.05; e.g. time 0.6 and distance 3 give (0.6 - 0.2)/2 = 0.2
				// s per leg. Very short moves therefore get shorter legs.
				float distance = XMath.Max<float>(0.01f, Vector3.Magnitude(card.transform.position - this.topCardTarget.position));
				float addTime = time;
				float legTime = XMath.Max<float>(0.05f, (addTime - addTime / distance) / (float)legCount);
				float t = 0.5f;
				// The midpoint sits halfway along the move and is lifted by moveHeight -
				// moveHeight/distance: with moveHeight 1 the lift is 0.75 at distance 4 and 0 at
				// distance 1.
				Vector3 position = Vector3.Lerp(card.transform.position, this.topCardTarget.position, t);
				Quaternion rotation = Quaternion.Slerp(card.transform.rotation, this.topCardTarget.transform.rotation, t);
				position.y += this.moveHeight - this.moveHeight / distance;
				// The second leg is twice the first, so the card spends two thirds of the path
				// settling onto the pile.
				float lastLegTime = legTime * 2f;
				AnimPath.Node[] path = new AnimPath.Node[]
				{
					new AnimPath.Node(position, rotation, legTime * 1f, AnimPath.FieldFlags.None),
					new AnimPath.Node(this.topCardTarget.position, this.topCardTarget.rotation, lastLegTime, AnimPath.FieldFlags.None)
				};
				// finishAdd runs when the path completes, so membership can have changed during
				// the flight.
				AnimPath.Animate(card.gameObject, path, delegate
				{
					this.finishAdd(card);
				}, AnimPath.PathFlags.Default);
				MSound gameplayCardToGraveyard = GlobalSingleton<AudioData>.Instance.GameplayCardToGraveyard;
				// The sound plays at the graveyard only on the animated path, not on a snap.
				gameplayCardToGraveyard?.Play(base.transform, null);
				return lastLegTime;
			}
			// A time of zero or less places the card at once and finishes synchronously.
			card.SetPosition(this.topCardTarget.position);
			card.transform.rotation = this.topCardTarget.transform.rotation;
			this.finishAdd(card);
			return 0f;
		}

		/// <summary>
		/// Finishes an Add: leaves ephemeral cards to be banished, settles real cards as idle and
		/// decides whether the stack needs a refresh.
		/// </summary>
		private void finishAdd(Card card)
		{
			if (!GameController.IsActive)
			{
				return;
			}
			// Cleared when the open wheel has taken the card or when it is active during an abort,
			// so UpdateStack doesn't hide cards the wheel is showing.
			bool flag = true;
			CardWheel cardWheel = this.CardWheel;
			if (this.Contains(card))
			{
				if (card.IsEphemeral)
				{
					// An ephemeral card is banished only if the game state no longer holds an
					// entity with its IID; otherwise it is left untouched.
					if (card.Iid != IID.Invalid && !XDebug.Verify(SceneSingleton<GameController>.Instance.SGame.GetEntity<SCard>(card.Iid) == null, "Graveyard.finishAdd() - card still in game", default(ParamGuard)))
					{
						return;
					}
					card.BanishFromGame();
					return;
				}
				else
				{
					card.SetState(CardState.IdleInGraveyard);
					GameController.TrackCard(card.Owner.Index, this.PlayerIdx, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.Graveyard);
					// When the wheel is open and takes the card, the card stays in the wheel and
					// the stack isn't rebuilt.
					if (cardWheel != null && cardWheel.IsActive && cardWheel.AddCard(card))
					{
						flag = false;
					}
				}
			}
			else
			{
				// The card moved to another container during the flight, so it is neither tracked
				// nor set idle here.
				XDebug.Log(string.Format("Aborting Graveyard.finishAdd() for [{0}] - no longer in graveyard", card), default(ParamGuard));
				if (cardWheel != null && cardWheel.IsActive)
				{
					flag = false;
				}
			}
			if (flag)
			{
				this.UpdateStack();
			}
		}

		/// <summary>
		/// Scans from the newest entry and returns the first idle card, skipping cards still in
		/// flight or zoomed.
		/// </summary>
		private Card getTopCard()
		{
			for (int i = this.cards.Count - 1; i >= 0; i--)
			{
				Card card = this.cards[i];
				if (XDebug.Verify(card != null, default(ParamGuard)) && card.IdleInGraveyard)
				{
					XDebug.Verify(!card.ZoomLocked && !AnimPath.IsAnimating(card.gameObject), default(ParamGuard));
					return card;
				}
			}
			return null;
		}

		/// <summary>
		/// Rebuilds the pile's look: of the idle cards only the newest stays active, the stack
		/// model is shown only for two or more idle cards, and the tooltip and count follow.
		/// </summary>
		private void UpdateStack()
		{
			int idleCount = 0;
			Card card = null;
			for (int i = this.cards.Count - 1; i >= 0; i--)
			{
				Card card2 = this.cards[i];
				if (XDebug.Verify(card2 != null, default(ParamGuard)) && card2.IdleInGraveyard)
				{
					idleCount++;
					if (card == null)
					{
						card = card2;
					}
					else
					{
						card2.gameObject.SetActive(false);
					}
				}
			}
			if (XDebug.Verify(this.Model != null, default(ParamGuard)))
			{
				this.Model.SetActive(idleCount > 1);
			}
			// The step count is min(Count - 1, idleCount): 5 idle cards give 4 steps, 5 cards with
			// 2 idle give 2, and an empty pile gives -1, one step below the base.
			float y = this.stackBaseOffset + (float)Mathf.Min(this.cards.Count - 1, idleCount) * this.perCardOff;
			this.Stack.localPosition = new Vector3(this.Stack.localPosition.x, y, this.Stack.localPosition.z);
			if (card != null)
			{
				card.gameObject.SetActive(true);
				card.RefreshCardText(null);
				// The visible top card is placed on topCardTarget each time, so it lines up with
				// the stack.
				card.SetPosition(this.topCardTarget.position);
				card.transform.rotation = this.topCardTarget.transform.rotation;
			}
			this.setTooltipCard(card);
			if (idleCount == this.CardCount)
			{
				this.state = Graveyard.State.Idle;
			}
			if (XDebug.Verify(this.CountText != null, default(ParamGuard)))
			{
				this.CountText.Text = this.CardCount.ToString();
			}
			// Re-shows the tooltip for the new top card if the pointer is still over the pile.
			if (this.pointerInside && this.state == Graveyard.State.Idle)
			{
				this.ShowCardTooltip(true, true);
			}
		}

		public Transform PlaceholderParent
		{
			get
			{
				return base.transform;
			}
		}

		/// <summary>
		/// Records membership only, ignoring a card already listed; the stack refresh comes later
		/// from finishAdd.
		/// </summary>
		public void AddLogical(BaseCard baseCard)
		{
			Card card = baseCard as Card;
			if (XDebug.Verify(card != null, default(ParamGuard)) && !this.cards.Contains(card))
			{
				this.cards.Add(card);
			}
		}

		public void AddVisual(BaseCard baseCard, int index)
		{
			Card card = baseCard as Card;
			if (!XDebug.Verify(card != null, default(ParamGuard)))
			{
				return;
			}
			// Reparents while keeping the world pose so a card in flight doesn't jump, then resets
			// scale and layer.
			card.transform.SetParent(base.transform, true);
			card.transform.localScale = Vector3.one;
			card.SetLayer(Layers.Default);
		}

		/// <summary>
		/// Removes only a card whose logical container is still this pile, refreshes the stack, and
		/// takes the card out of the wheel if it is showing there.
		/// </summary>
		public void RemoveLogical(BaseCard baseCard)
		{
			Card card = baseCard as Card;
			if (!XDebug.Verify(card != null, default(ParamGuard)))
			{
				return;
			}
			if (XDebug.Verify(card.LogicalContainer == this, default(ParamGuard)) && this.cards.Remove(card))
			{
				this.UpdateStack();
			}
			if (card.IsInCardWheel())
			{
				CardWheel cardWheel = this.CardWheel;
				if (XDebug.Verify(cardWheel != null, default(ParamGuard)))
				{
					cardWheel.RemoveCard(card);
				}
			}
		}

		public void RemoveVisual(BaseCard card)
		{
			if (XDebug.Verify(card.VisualContainer == this, default(ParamGuard)))
			{
				// Detaches to the scene root; the card keeps its world placement.
				card.transform.SetParent(null);
			}
		}

		/// <summary>
		/// Returns whether the card is listed and clears its zoom-aware container; the list itself
		/// isn't changed here.
		/// </summary>
		public bool TryRemove(Card card)
		{
			bool result = this.cards.IndexOf(card) >= 0;
			card.SetContainerZoomAware(null, 0);
			return result;
		}

		/// <summary>
		/// Puts a card back on the top slot and shows it, unless it is zoom-locked; Setup(null)
		/// runs in both cases.
		/// </summary>
		public void Bounce(Card card)
		{
			this.TryRemove(card);
			if (!card.ZoomLocked)
			{
				card.SetPosition(this.topCardTarget.position);
				card.transform.localRotation = this.topCardTarget.transform.rotation;
				card.ShowCard(1f, false);
			}
			card.Setup(null);
		}

		public void Select(BaseCard card, SelectionController selector)
		{
		}

		public void Unselect(BaseCard card, SelectionController selector)
		{
		}

		public bool SelectNext(int dir)
		{
			return false;
		}

		/// <summary>
		/// Logical and visual order are the same list, so both index lookups give the same number.
		/// </summary>
		public int LogicalIndex(BaseCard baseCard)
		{
			Card card = baseCard as Card;
			if (!XDebug.Verify(card != null, default(ParamGuard)))
			{
				return -1;
			}
			return this.cards.IndexOf(card);
		}

		public int VisualIndex(BaseCard baseCard)
		{
			Card card = baseCard as Card;
			if (!XDebug.Verify(card != null, default(ParamGuard)))
			{
				return -1;
			}
			return this.cards.IndexOf(card);
		}

		/// <summary>
		/// The pile gives no per-card layout; every card is placed from topCardTarget instead.
		/// </summary>
		public void GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca)
		{
			pos = Vector3.zero;
			rot = Quaternion.identity;
			sca = Vector3.one;
		}

		public void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca)
		{
			XDebug.Verify(placeholder.card != null, default(ParamGuard));
			this.GetCardPosition(placeholder.card, out pos, out rot, out sca);
		}

		public bool IsZoomed
		{
			get
			{
				return this.Zoomed;
			}
		}

		/// <summary>
		/// Zooming needs a settled, non-empty pile; a second zoom can't start while cards are
		/// moving.
		/// </summary>
		public bool CanBeZoomed()
		{
			return this.state == Graveyard.State.Idle && this.CardCount > 0;
		}

		public bool CanBeUnzoomed()
		{
			return this.state == Graveyard.State.Zooming || this.state == Graveyard.State.Zoomed;
		}

		/// <summary>
		/// Outside targeting the pile is always selectable; during targeting only when its owner is
		/// a valid target.
		/// </summary>
		public bool IsSelectable(SelectionController controller)
		{
			return !SceneSingleton<TargetingController>.Instance.IsTargeting || SceneSingleton<TargetingController>.Instance.IsValidTarget(this.Owner);
		}

		public void OnSelected(SelectionController controller)
		{
		}

		public void OnUnselected(SelectionController controller)
		{
		}

		public void Zoom()
		{
			// Hides the tooltip even when the zoom conditions below fail.
			this.ShowCardTooltip(false, true);
			CardWheel cardWheel = SceneSingleton<GameController>.Instance.CardWheel;
			// Opens only from Idle with cards present and a wheel that isn't already in use.
			if (this.Idle && this.cards.Count > 0 && cardWheel != null && !cardWheel.IsActive)
			{
				this.state = Graveyard.State.Zooming;
				if (XDebug.Verify(this.Model != null, default(ParamGuard)))
				{
					this.Model.SetActive(false);
				}
				foreach (Card card in this.cards)
				{
					// Activates every card, including those UpdateStack hid under the top card, so
					// the wheel can show them all.
					card.SetActive(true);
					card.HideTooltipCollection(true);
				}
				cardWheel.ClearValues();
				cardWheel.TitleTextLocalized = Localization.Get("Graveyard");
				cardWheel.TargetingMode = TargetingMode.None;
				// OnZoomed finishes the Zooming state, and UnzoomCardWheel returns the cards when
				// the wheel closes.
				cardWheel.OnAnimatedIn += this.OnZoomed;
				cardWheel.OnClose += this.UnzoomCardWheel;
				cardWheel.SetLeftRightLabels(Localization.Get("GraveyardTop"), null);
				cardWheel.Show(CardWheelType.GraveyardZoom, this, this.cards.Reverse<Card>(), null, true);
			}
		}

		/// <summary>
		/// Called once the wheel's open animation ends; moves Zooming to Zoomed.
		/// </summary>
		public void OnZoomed(object cardWheel, EventArgs args)
		{
			if (XDebug.Verify(this.Zoomed || this.Zooming, default(ParamGuard)))
			{
				this.state = Graveyard.State.Zoomed;
			}
		}

		/// <summary>
		/// Animates each card still shown by the wheel back into the pile using the wheel's
		/// AnimateInTime; the state returns to Idle through UpdateStack once all are idle again.
		/// </summary>
		private void UnzoomCardWheel(object cardWheelObj, CardWheel.SelectionEventArgs args)
		{
			CardWheel cardWheel = this.CardWheel;
			if (!XDebug.Verify(cardWheel != null, default(ParamGuard)))
			{
				return;
			}
			// An empty wheel has nothing to return, so the pile goes straight to Idle.
			if (cardWheel.CardCount <= 0)
			{
				this.state = Graveyard.State.Idle;
				return;
			}
			foreach (Card card in cardWheel.Cards)
			{
				if (card.VisualContainer == cardWheel && card.gameObject.activeSelf)
				{
					cardWheel.ControllingPlayer.SelectionController.Unselect(card);
					this.Add(card, cardWheel.AnimateInTime);
				}
			}
			this.ShowCardTooltip(false, true);
		}

		/// <summary>
		/// Marks Unzooming and cancels the wheel; the cards come back when the wheel's OnClose
		/// calls UnzoomCardWheel.
		/// </summary>
		public void Unzoom()
		{
			if (XDebug.Verify(this.Zoomed || this.Zooming, default(ParamGuard)))
			{
				this.state = Graveyard.State.Unzooming;
				if (this.IsCardWheelActive)
				{
					this.CardWheel.Cancel();
				}
			}
		}

		/// <summary>
		/// A card shown in the active wheel is unzoomed by the wheel; any other card unzooms to the
		/// idle state and then calls UpdateStack.
		/// </summary>
		public void Unzoom(BaseCard baseCard)
		{
			Card card = baseCard as Card;
			if (XDebug.Verify(card != null, default(ParamGuard)))
			{
				if (card.IsInCardWheel() && this.IsCardWheelActive)
				{
					this.CardWheel.Unzoom(card);
					return;
				}
				card.Unzoom(CardState.IdleInGraveyard, Layers.Default, false, new Action(this.UpdateStack));
			}
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			if (SceneSingleton<GameController>.IsInstantiated && SelectionController.FrontPlayer != null)
			{
				// Selection is tried even while targeting; the tooltip and pointer flag are set
				// only outside targeting.
				SelectionController.FrontPlayer.TrySelect(this);
				if (!SceneSingleton<TargetingController>.Instance.IsTargeting)
				{
					this.pointerInside = true;
					this.ShowCardTooltip(true, true);
				}
			}
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			if (GameController.IsGameValid && SelectionController.FrontPlayer != null)
			{
				// Keeps the selection while zoomed so leaving the pile doesn't close the wheel's
				// selection context.
				if (!this.Zoomed)
				{
					SelectionController.FrontPlayer.Unselect(this);
				}
				this.pointerInside = false;
				this.ShowCardTooltip(false, true);
			}
		}

		public void OnPointerDown(PointerEventData eventData)
		{
		}

		public void OnPointerUp(PointerEventData eventData)
		{
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			if (SceneSingleton<GameController>.IsInstantiated && SelectionController.FrontPlayer != null)
			{
				// Targeting is read before TrySelect, so a selection that changes targeting
				// doesn't affect whether Zoom runs.
				bool isTargeting = SceneSingleton<TargetingController>.Instance.IsTargeting;
				SelectionController.FrontPlayer.TrySelect(this);
				if (!isTargeting)
				{
					this.Zoom();
				}
			}
		}

		/// <summary>
		/// A null card hides the tooltip; otherwise the tooltip content switches to the given card.
		/// </summary>
		private void setTooltipCard(Card card)
		{
			if (card == null)
			{
				this.ShowCardTooltip(false, true);
				return;
			}
			CardTooltipController.UpdateCard(this, this.CardTooltipTarget, card);
		}

		public virtual void OnDestroy()
		{
			CardTooltipController.Hide(this, true);
		}

		/// <summary>
		/// Shows the top card's tooltip after a delay; the condition is checked again when the
		/// delay ends, so a pointer that left or a pile that emptied cancels it.
		/// </summary>
		private void ShowCardTooltip(bool show, bool lerp = true)
		{
			BaseCard card = null;
			Card topCard = null;
			if (show && this.CardCount > 0)
			{
				topCard = this.getTopCard();
				card = topCard;
			}
			if (topCard != null)
			{
				CardTooltipController.ShowDelayed(this, this.CardTooltipTarget, card, true, delegate
				{
					return this.pointerInside && !this.Zoomed && this.CardCount > 0;
				}, true, true);
			}
			else
			{
				CardTooltipController.Hide(this, lerp);
			}
			if (this.CountLerp != null)
			{
				// The count badge follows the same show-and-non-empty rule as the tooltip.
				if (show && this.CardCount > 0)
				{
					MonoBehaviourUtil.SetGameObjectActive(this.CountLerp, true);
					this.CountLerp.IsOn = true;
					return;
				}
				this.CountLerp.IsOn = false;
			}
		}

		/// <summary>
		/// Refreshes text on every card, hidden ones included, and on any tooltip showing that
		/// card.
		/// </summary>
		public void RefreshCardText()
		{
			foreach (Card card in this.cards)
			{
				card.RefreshCardText(null);
				CardTooltipController.RefreshCardText(this, card.Iid, card.CardData);
			}
		}

		private void setTargetState(TargetableObject.TargetStateT targetState)
		{
			// Both highlights are needed; without them no target state is applied.
			if (!XDebug.Verify(this.TargetableHighlight != null && this.TargetedHighlight != null, default(ParamGuard)))
			{
				return;
			}
			switch (targetState)
			{
			case TargetableObject.TargetStateT.None:
				this.TargetableHighlight.IsOn = false;
				this.TargetedHighlight.IsOn = false;
				break;
			case TargetableObject.TargetStateT.Targetable:
				this.TargetableHighlight.IsOn = true;
				this.TargetedHighlight.IsOn = false;
				break;
			case TargetableObject.TargetStateT.Targeted:
				this.TargetableHighlight.IsOn = true;
				this.TargetedHighlight.IsOn = true;
				break;
			default:
				XDebug.LogWarning("Unhandled target state", default(ParamGuard));
				break;
			}
			Card topCard = this.getTopCard();
			if (topCard != null)
			{
				// While targeting darkens the screen, a targetable or targeted pile lifts its top
				// card to AboveOverlay so it shows above the dim layer; otherwise it goes back to
				// Default.
				int layer = (targetState == TargetableObject.TargetStateT.Targetable || targetState == TargetableObject.TargetStateT.Targeted) && ModalStates.Instance.IsActive(ModalState.TargetingDarken) ? Layers.AboveOverlay : Layers.Default;
				if (topCard.gameObject.layer != layer)
				{
					CcgUtil.SetLayerRecursively(topCard.gameObject, layer);
				}
			}
		}

		/// <summary>
		/// Shows a card on the top slot with an identity local pose, without adding it to the
		/// pile's list.
		/// </summary>
		public void AddTempCard(Card card)
		{
			this.tempCards.Add(card);
			if (XDebug.Verify(this.topCardTarget != null, default(ParamGuard)))
			{
				card.transform.SetParent(this.topCardTarget);
				card.transform.localPosition = Vector3.zero;
				card.transform.localRotation = Quaternion.identity;
				card.transform.localScale = Vector3.one;
				card.gameObject.SetActive(true);
			}
		}

		public void DestroyTempCards()
		{
			foreach (Card card in this.tempCards)
			{
				// Skips entries whose objects are already destroyed, then empties the list in all
				// cases.
				if (card != null)
				{
					UnityEngine.Object.Destroy(card.gameObject);
				}
			}
			this.tempCards.Clear();
		}

		/// <summary>
		/// Checks the pile against the game-state graveyard: it returns false only on a count
		/// mismatch; per-card mismatches are reported through Verify but still return true.
		/// </summary>
		public bool Validate(SGraveyard sgraveyard)
		{
			if (!XDebug.Verify<string, int, int>(sgraveyard.Count == this.CardCount, "Player {0} Graveyard count mismatch (Presentation:{1}  SGame:{2})", this.owner.Desc, this.CardCount, sgraveyard.Count, default(ParamGuard)))
			{
				return false;
			}
			Dictionary<IID, SCard> dictionary = new Dictionary<IID, SCard>();
			foreach (SCard scard in sgraveyard.Cards)
			{
				XDebug.Verify<string, IID>(!dictionary.ContainsKey(scard.Iid), "Duplicate card in graveyard:{0} IID:{1}", this.owner.Desc, scard.Iid, default(ParamGuard));
				// Dictionary.Add throws on a duplicate key, so a duplicate IID is reported by
				// Verify and then also throws here.
				dictionary.Add(scard.Iid, scard);
			}
			Dictionary<IID, Card> dictionary2 = new Dictionary<IID, Card>();
			foreach (Card card in this.Cards)
			{
				XDebug.Verify<string, IID>(!dictionary2.ContainsKey(card.Iid), "Duplicate card in graveyard:{0} IID:{1}", this.owner.Desc, card.Iid, default(ParamGuard));
				// Each card is matched by IID and validated against its game-state card.
				if (XDebug.Verify<string, string>(dictionary.ContainsKey(card.Iid), "Graveyard mismatch:{0} missing Card:{1}", this.owner.Desc, card.Desc, default(ParamGuard)))
				{
					card.Validate(dictionary[card.Iid]);
				}
				dictionary2.Add(card.Iid, card);
			}
			// The reverse pass catches game-state cards with no counterpart in the pile.
			foreach (SCard scard2 in sgraveyard.Cards)
			{
				if (XDebug.Verify<string, string>(dictionary2.ContainsKey(scard2.Iid), "Graveyard mismatch:{0} missing SCard:{1}", this.owner.Desc, scard2.Desc, default(ParamGuard)))
				{
					dictionary2[scard2.Iid].Validate(scard2);
				}
			}
			return true;
		}

		/// <summary>
		/// Idle is the only state from which Zoom may start; Zooming and Zoomed allow unzoom.
		/// </summary>
		private enum State
		{
			Idle,
			Zooming,
			Zoomed,
			Unzooming
		}
	}
}
