/*
 * Presents one player's draw pile on the board. It shows a card-back stack whose depth follows the
 * card count, a hover count label and tooltip, and a zoom view that shows, in the shared card
 * wheel, the cards the front player knows about. Game-side presentation steps call the static Send
 * and Present methods, which queue work on the library channel; that work later runs
 * AnimateAddCardTop, Bottom or Shuffled, which move the card in and end in finishAdd, where the
 * card's fate and the new Count are decided. A small state machine (Idle, Zooming, Zoomed,
 * Unzooming) guards the known list: a list that arrives outside Idle is parked and applied by
 * SetIdle. Init must run first, since it sets the player, id and stack baseline that UpdateStack
 * and the tracking calls read.
 */
using BrisaTec;
using BrisaTec.Util;
using Moona;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg {
    public class Library : Entity, IEntity, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler,
            IPointerClickHandler, ICardContainer, ISelectableObject, IZoomableObject {
        /// <summary>
        /// Total z travel of the stack between empty and full; Init divides it by 100 to get
        /// perCardOffs, so each missing card shifts the stack by -0.0066 units.
        /// </summary>
        private const float zDelta = -0.66f;

        /// <summary>
        /// Zoom lifecycle: Zoom moves Idle to Zooming, OnZoomed moves it to Zoomed, Unzoom to
        /// Unzooming, and only SetIdle returns to Idle; SetKnownList and CanBeZoomed act only in
        /// Idle.
        /// </summary>
        enum State {
            Idle,
            Zooming,
            Zoomed,
            Unzooming,
        }

        /// <summary>
        /// Count at which the stack sits at its baseline height; larger counts are clamped to this
        /// in UpdateStack, so the model stops growing past 100.
        /// </summary>
        const int fullCardCount = 100;

        /// <summary>
        /// Z offset per missing card; Init overwrites it with zDelta / 100, so a value set before
        /// Init does not survive it.
        /// </summary>
        public float	perCardOffs;
        public TypogenicText countText;
        public LerpToggle CountTextLerpToggle;
        public Transform Stack;
        public Transform TopCardTarget;
        public Transform DrawTopCardTarget;
        public Transform InsertBottomCardTarget;
        public Transform CardTooltipTarget;
        public Vector3 BottomTargetSideOffset;
        public GameObject Model;
        public LerpToggle	TargetableHighlight;
        public LerpToggle	TargetedHighlight;

        IID iid;
        State state;
        /// <summary>
        /// Stack's local z captured in Init; the full-deck position that UpdateStack offsets from.
        /// </summary>
        float zBase;
        bool pointerInside;
        /// <summary>
        /// Time.time at the last press, compared in OnPointerClick against the tap sensitivity.
        /// </summary>
        float pointerDownTime;
        /// <summary>
        /// Running hover-delay coroutine for the count label; stopped and replaced on each pointer
        /// enter, and stopped on exit.
        /// </summary>
        Coroutine requestLibraryCountTextDelayedCoroutine;
        /// <summary>
        /// Whether the low-count cue is on; while it is, the count label stays visible after the
        /// pointer leaves.
        /// </summary>
        bool showCountLow;
        /// <summary>
        /// Known list received while not Idle; SetIdle applies it and clears this, and a newer list
        /// overwrites one that was never applied.
        /// </summary>
        List<SLibCard> pendingKnownList;

        /// <summary>
        /// Hidden Card objects for library cards the front player knows, with index 0 treated as
        /// the top card shown in the tooltip; they are display copies and do not change Count.
        /// </summary>
        readonly List<Card> knownCards = new List<Card>();

        public Player Player { get; private set; }
        public Player Owner { get { return Player; } }
        public IID Iid { get { return iid; } }
        public string Desc { get { return string.Format("Player[{0}].Deck", Player.Index); } }
        public int PlayerIdx { get { return Player.Index; } }

        /// <summary>
        /// The library acts as an action target of type Library rather than a card, so the
        /// card-facing members report no card, an invalid guid, no data and lane -1.
        /// </summary>
        public bool HasCard { get { return false; } }
        public BaseCard Card { get { return null; } }
        public GUID CardGuid { get { return GUID.Invalid; } }
        public CardData CardData { get { return null; } }
        public int Lane { get { return -1; } }
        public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.Library; } }
        public ActionTarget BuildActionTarget()
        {
            return ActionTarget.BuildLibrary(this);
        }
        public SAbilities Abilities { get { return new SAbilities(); } }
        public MonoBehaviour ToMonoBehaviour()
        {
            return this;
        }
        public Transform Transform { get { return transform; } }

        public override IEntity IEntity {
            get {
                return this;
            }
        }

        public List<Card> KnownCards {
            get {
                return knownCards;
            }
        }

        /// <summary>
        /// Hit area for pointer tests: the RectTransform of the TargetableObject's modal selection
        /// canvas, or null when that component or canvas is missing.
        /// </summary>
        public RectTransform PointerHitRect {
            get {
                const string method = "PointerHitRect";
                
                var targetable = GetComponent<TargetableObject>();
                if (!XDebug.Verify(targetable != null, XDebug.Context(method)))
                    return null;

                if (!XDebug.Verify(targetable.modalSelectionCanvas != null, XDebug.Context(method)))
                    return null;

                var canvasRect = targetable.modalSelectionCanvas.GetComponent<RectTransform>();
                XDebug.Verify(canvasRect != null, XDebug.Context(method));
                return canvasRect;
            }
        }

        bool Zoomed { get { return state == State.Zoomed; } }
        bool Zooming { get { return state == State.Zooming; } }
        bool Unzooming { get { return state == State.Unzooming; } }
        bool Idle { get { return state == State.Idle; } }

        /// <summary>
        /// Only checks that the card is a Card; no per-card logical list is kept here, so nothing
        /// else changes.
        /// </summary>
        public void AddLogical(BaseCard baseCard) {
            Card card = baseCard as Card;
            XDebug.Verify(card != null, XDebug.Context("AddLogical"));
        }

        /// <summary>
        /// Removing a card matters only when it sits on this library's card wheel, where it is also
        /// taken off the wheel; otherwise nothing changes.
        /// </summary>
        public void RemoveLogical(BaseCard baseCard) {
            const string method = "RemoveLogical";
            
            Card card = baseCard as Card;
            if (!XDebug.Verify(card != null, XDebug.Context(method)))
                return;

            if (card.IsInCardWheel()) {
                CardWheel wheel = CardWheel;
                if (XDebug.Verify(wheel != null, XDebug.Context(method))) {
                    wheel.RemoveCard(card);
                }
            }
        }

        /// <summary>
        /// Reparents while keeping world position so the card does not jump, then resets scale and
        /// layer; cards inside the library have no visual order, so index is not used.
        /// </summary>
        public void AddVisual(BaseCard baseCard, int index)
        {
            const string                    method  = "AddVisual";
            
            Card                            card    = baseCard as Card;
            if (!XDebug.Verify(card != null, XDebug.Context(method)))
                return;

            card.transform.SetParent(transform, true);
            card.transform.localScale = Vector3.one;
            card.SetLayer(Layers.Default);
        }

        /// <summary>
        /// Detaches the card only if this library is its visual container, so a card already
        /// claimed by another container keeps its parent.
        /// </summary>
        public void RemoveVisual(BaseCard card)
        {
            const string method = "RemoveVisual";
            if (XDebug.Verify(card.VisualContainer == this, XDebug.Context(method)))
                card.transform.SetParent(null);
        }

        /// <summary>
        /// Position within the known list, or -1 for non-Card input or a card not in the list;
        /// VisualIndex below gives the same answer.
        /// </summary>
        public int LogicalIndex(BaseCard baseCard) {
            const string                    method  = "LogicalIndex";
            
            Card                            card    = baseCard as Card;
            if (!XDebug.Verify(card != null, XDebug.Context(method)))
                return -1;

            return knownCards.IndexOf(card);
        }

        public int VisualIndex(BaseCard baseCard)
        {
            const string                    method  = "VisualIndex";
            
            Card                            card    = baseCard as Card;
            if (!XDebug.Verify(card != null, XDebug.Context(method)))
                return -1;

            return knownCards.IndexOf(card);
        }

        public void Select(BaseCard card, SelectionController selector) {
        }

        public void Unselect(BaseCard card, SelectionController selector) {
        }

        /// <summary>
        /// The library has no items to step through, so this logs a failed check and reports no
        /// move.
        /// </summary>
        public bool SelectNext(int dir) {
            XDebug.Verify(false, XDebug.Context("SelectNext"));
            return false;
        }

        public Transform PlaceholderParent
        {
            get
            {
                return transform;
            }
        }

        /// <summary>
        /// Not expected to be called; if it is, it logs a failed check and still returns the draw
        /// target with the library's rotation and unit scale.
        /// </summary>
        public void GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca) {
            XDebug.Verify(false, XDebug.Context("GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca)"));
            pos = DrawTarget;
            rot = transform.rotation;
            sca = Vector3.one;
        }

        public void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca) {
            XDebug.Verify(false, XDebug.Context("GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca)"));
            GetCardPosition(placeholder.card, out pos, out rot, out sca);
        }

        /// <summary>
        /// The game's shared card wheel, but only while its Source is this library; a wheel opened
        /// by any other source reads as null, so the checks here never act on it.
        /// </summary>
        public CardWheel CardWheel {
            get {
                if (GameController.Instance == null)
                    return null;

                CardWheel t = GameController.Instance.CardWheel;
                return t == null || t.Source != this ? null : t;
            }
        }

        bool IsCardWheelActive {
            get {
                return CardWheel != null && CardWheel.IsActive;
            }
        }

        /// <summary>
        /// Cards in the library as last reported; only SetCount writes it, and it can differ from
        /// KnownCount because unknown cards have no Card objects.
        /// </summary>
        public int Count { get; private set; }

        public int KnownCount {
            get { return knownCards.Count; }
        }

        public Vector3 DrawTarget {
            get {
                return DrawTopCardTarget.position;
            }
        }

        public Vector3 BottomTarget {
            get {
                return InsertBottomCardTarget.position;
            }
        }

        /// <summary>
        /// Waypoint beside the bottom slot that AnimateAddCardBottom passes through before sliding
        /// the card under the stack.
        /// </summary>
        public Vector3 BottomTargetSide {
            get {
                return BottomTarget + BottomTargetSideOffset;
            }
        }

        /// <summary>
        /// Order matters: Player and iid must be set before SetCount, because UpdateStack returns
        /// early while Player is null, and zBase must be read before the first count offset is
        /// written to Stack.
        /// </summary>
        public void Init(Player player, IID iid, int cardsInLibrary) {
            this.iid = iid;
            Player = player;

            Init();

            if (XDebug.Verify(Stack != null, XDebug.Context("Init"))) {
                zBase = Stack.transform.localPosition.z;
            }

            // -0.66 / 100 = -0.0066 per missing card.
            perCardOffs = zDelta / 100.0f;

            SetCount(cardsInLibrary);
            GameController.AddEntity(this);
            // The cardback is applied through DoNextFrame, using the player's setup data and the
            // model's renderer.
            MonoBehaviourUtil.DoNextFrame(this, () => CardUtil.SetupCardback(Player.SetupData.cardback, Model.GetComponent<Renderer>()));

            //! [Custom Targeting] - targeted highlight support
            //  The Library represents a player, but should target as a separate entity.
            //  At that time, we set the target state to display outlines, overriding the controller option.
            TargetableObject to = GetComponent<TargetableObject>();
            // Hands the targeting component this library's own handler, so the target state drives
            // TargetableHighlight and TargetedHighlight here.
            if (XDebug.Verify(to != null, XDebug.Context("Init - defer implementation of [Custom Targeting]"))) {
                to.SetTargetState = setTargetState;
            }
        }

        /// <summary>
        /// Single entry point for count changes; every change redraws the stack, the label and the
        /// low-count cue.
        /// </summary>
        public void SetCount(int count)
        {
            Count = count;
            UpdateStack();
        }

        public void UpdateStack()
        {
            // Does nothing until a player is bound and the game controller and its SGame exist, so
            // early SetCount calls only store Count.
            if (Player == null || !GameController.IsInstantiated || GameController.Instance.SGame == null)
                return;

            // Example: Count 40 gives fromEmpty 60 and z = zBase + 60 * -0.0066 = zBase - 0.396;
            // Count 100 or 150 gives fromEmpty 0 and z = zBase; Count 0 or below gives fromEmpty
            // 100 and z = zBase - 0.66.
            int clampedCount    = XMath.Clamp(Count, 0, fullCardCount);
            int fromEmpty       = fullCardCount - clampedCount;

            if (XDebug.Verify(Model != null, XDebug.Context("UpdateStack"))) {
                // The card-back model is hidden at zero or below, though the stack offset is still
                // computed.
                MonoBehaviourUtil.SetGameObjectActive(Model, Count > 0);

            }

            // x and y of Stack are reset to 0 on every update; only z carries the count.
            Stack.localPosition = new Vector3(0.0f, 0.0f, zBase + (perCardOffs * (float)fromEmpty));
            countText.Text = Count.ToString();

            // The low and high thresholds form a band: at or below low the cue turns on, above
            // high it turns off, and between them it keeps its previous state, so the label does
            // not flicker around one value.
            if (Count <= GlobalSingleton<GameDatabase>.Instance.uiData.LibraryWarningThresholdLow) {
                updateShowCountLow(true);

                // An empty library shows the depletion card in the tooltip instead of a top card,
                // when the database defines one.
                if (Count == 0 && MTSingleton<CardDatabase>.Instance.DepletionCardData != null) {
                    CardTooltipController.UpdateCard(this, CardTooltipTarget, createDepletionCard());
                }
            }
            else if (Count > GlobalSingleton<GameDatabase>.Instance.uiData.LibraryWarningThresholdHigh) {
                updateShowCountLow(false);
            }
        }

        /// <summary>
        /// Builds the depletion card from the game-side player with the same index; returns null if
        /// that player cannot be found.
        /// </summary>
        SCard createDepletionCard() {
            const string method = "createDepletionCard";

            SPlayer player = GameController.Instance.SGame.GetPlayer(Player.Index);
            if (!XDebug.Verify(player != null, XDebug.Context(method)))
                return null;

            return player.CreateDepletionCard(0);
        }

        /// <summary>
        /// Rebuilds the known cards from game data. Outside Idle the list is only stored, and
        /// SetIdle calls back here once the zoom has fully ended.
        /// </summary>
        public void SetKnownList(List<SLibCard> list) {
            if (!Idle) {
                //Do not update KnownCards while Library is busy. Save pending list for later when we are idle.
                pendingKnownList = list;
                return;
            }
            clearKnownList();
            if (XDebug.Verify(list != null, XDebug.Context("SetKnownList"))) {
                foreach (SLibCard libCard in list) {
                    CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(libCard.Guid);
                    // Each entry becomes a hidden Card at the draw target with the library's
                    // rotation; it is tracked in the Library zone first, and its iid is cleared
                    // only after tracking has used it.
                    Card card = Ccg.Card.Instantiate(cardData);
                    if (XDebug.Verify(card != null, XDebug.Context("SetKnownList", UnityUtil.Desc(this)))) {
                        card.transform.position = DrawTarget;
                        card.transform.rotation = transform.rotation;
                        card.Init(libCard.iid, cardData, libCard.BurnState, Player.Index, libCard.Flags, libCard.revealed, libCard.revealed);
                        card.SetState(CardState.IdleInLibrary);
                        GameController.TrackCard(Owner.Index, PlayerIdx, card.Iid, cardData.guid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.Library);
                        card.ClearIid();
                        // Known cards stay inactive until the zoom view shows them.
                        card.gameObject.SetActive(false);

                        knownCards.Add(card);
                        card.SetContainer(this);
                    }
                }

                // The tooltip follows the first known card. With no known cards but a nonempty
                // library it is hidden; with an empty library it is left to the depletion handling
                // in UpdateStack.
                if (knownCards.Count > 0) {
                    setTooltipCard(knownCards[0]);
                }
                else if (Count > 0) {
                    setTooltipCard(null);
                }
            }
        }

        /// <summary>
        /// Empties the known list. Cards are destroyed only while this library's card wheel is
        /// closed and the card is not zoom-locked; in the other cases the objects stay alive but
        /// are still dropped from the list.
        /// </summary>
        void clearKnownList() {
            //If CardWheel is still active, as it would be during Discard Draw Pile from Library's InCardWheel background image,
            //then allow the cards to remain visible until the CW closes.
            if (!IsCardWheelActive) {
                //Destroy any cards in list that are no longer going to be presented
                foreach (var card in knownCards) {
                    if (!card.ZoomLocked) {
                        card.SetState(CardState.PendingDestruction);
                        GameController.Instance.ScheduleForDestruction(card.gameObject);
                    }
                }
            }
            // The list is cleared in every case, so later checks such as finishAdd's Contains no
            // longer see the old cards.
            knownCards.Clear();
        }

        /// <summary>
        /// Creates a Card for a card leaving the top of the library, placed and rotated at the draw
        /// target. The library becomes only its logical container, and the caller moves it
        /// visually. With decrementCount the count drops by one and the card is tracked with zone
        /// NoChange. Returns null if the guid has no card data or instantiation fails.
        /// </summary>
        public Card InstantiateCardAtTop(IID iid, GUID cardGuid, BurnState burnState, uint revealed, uint revealedStealth, CardFlags flags, CardTracker.TrackedZone zone, bool addToGame = true, bool decrementCount = false) {
            CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(cardGuid);
            if (!XDebug.Verify(cardData != null, XDebug.Context("InstantiateCardAtTop"))) {
                return null;
            }
            Card card = Ccg.Card.Instantiate(cardData);
            const string method = "InstantiateCardAtTop";
            if (!XDebug.Verify(card != null, XDebug.Context(method))) {
                return null;
            }
            card.transform.position = DrawTarget;
            card.transform.rotation = DrawTopCardTarget.rotation;
            card.Init(iid, cardData, burnState, Player.Index, flags, revealed, revealedStealth, addToGame: addToGame);
            card.SetLogicalContainer(this);

            if (decrementCount) {
                SetCount(Count - 1);
                GameController.TrackCard(Player.Index, Player.Index, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.NoChange);
            }

            return card;
        }

        /// <summary>
        /// Plays the draw sound at the library when one is set, then creates the top card with
        /// decrementCount on, since a draw removes one card from the pile.
        /// </summary>
        public Card DrawCard(IID iid, GUID cardGuid, BurnState burnState, uint revealed, uint revealedStealth, CardFlags flags, bool addToGame = true) {
            MSound gameplayCardSoundDraw = GlobalSingleton<AudioData>.Instance.GameplayCardDraw;
            if (gameplayCardSoundDraw != null) {
                gameplayCardSoundDraw.Play(transform.position);
            }

            return InstantiateCardAtTop(iid, cardGuid, burnState, revealed, revealedStealth, flags, CardTracker.TrackedZone.Hand, addToGame, true);
        }

        /// <summary>
        /// Queues the card's move to the top on this player's library presentation channel. The iid
        /// is read now and the Card is looked up when the step runs; if it is gone by then, the
        /// step logs and does nothing.
        /// </summary>
        public static void SendCardToTop(Presentation presentation, SPlayer splayer, SCard scard, float time, float animLength) {
            if (presentation.IsActive) {
                IID cardIid = scard.Iid;
                PresentationNode pnode = null;
                // pnode is captured as a variable, so the lambda reads whatever Sequence assigned
                // to it and passes it on; finishAdd marks it released when the card lands.
                pnode = presentation.Sequence(splayer.Iid, PresentationChannel.Library, time, animLength, false, () => {
                    Card card = GameController.Instance.TryGetObject<Card>(cardIid);
                    if (!XDebug.Verify(card != null, XDebug.Context("SendCardToTop"))) {
                        XDebug.Log<IID>("Unable to get card iid: {0}", cardIid, XDebug.Context("SendCardToTop"));
                        return;
                    }

                    // Uses the card owner's library, which need not be the splayer whose channel
                    // queued the step.
                    card.Owner.Library.AnimateAddCardTop(card, animLength, true, false, pnode);
                });
            }
        }

        /// <summary>
        /// Same flow as SendCardToTop, but the card ends under the stack.
        /// </summary>
        public static void SendCardToBottom(Presentation presentation, SPlayer splayer, SCard scard, float time, float animLength) {
            if (presentation.IsActive) {
                IID cardIid = scard.Iid;
                PresentationNode pnode = null;
                pnode = presentation.Sequence(splayer.Iid, PresentationChannel.Library, time, animLength, false, () => {
                    Card card = GameController.Instance.TryGetObject<Card>(cardIid);
                    if (!XDebug.Verify(card != null, XDebug.Context("SendCardToBottom"))) {
                        XDebug.Log<IID>("Unable to get card iid: {0}", cardIid, XDebug.Context("SendCardToBottom"));
                        return;
                    }
                    card.Owner.Library.AnimateAddCardBottom(card, animLength, true, false, pnode);
                });
            }
        }

        /// <summary>
        /// Same flow as SendCardToTop, but it ends in AnimateAddCardShuffled.
        /// </summary>
        public static void SendCardToDeckShuffled(Presentation presentation, SPlayer splayer, SCard scard, float time, float animLength) {
            if (presentation.IsActive) {
                IID cardIid = scard.Iid;
                PresentationNode pnode = null;
                pnode = presentation.Sequence(splayer.Iid, PresentationChannel.Library, time, animLength, false, () => {
                    Card card = GameController.Instance.TryGetObject<Card>(cardIid);
                    if (!XDebug.Verify(card != null, XDebug.Context("SendCardToShuffled"))) {
                        XDebug.Log<IID>("Unable to get card iid: {0}", cardIid, XDebug.Context("SendCardToShuffled"));
                        return;
                    }
                    card.Owner.Library.AnimateAddCardShuffled(card, animLength, true, false, pnode);
                });
            }
        }

        /// <summary>
        /// The known list is taken from game state now, as seen by the front player, and applied
        /// when the step runs; SetKnownList may still park it if the library is busy.
        /// </summary>
        public static void PresentKnownList(Presentation presentation, SPlayer splayer, float time = 0f) {
            if (presentation.IsActive) {
                int ownerIdx = splayer.Index;
                var knownList = splayer.library.GetKnownList(GameController.Instance.FrontPlayerIdx);
                presentation.Sequence(splayer.Iid, PresentationChannel.Library, time, 0, () => {
                    var player = GameController.GetPlayer(ownerIdx);
                    if (XDebug.Verify(player != null && player.Library != null, XDebug.Context("PresentSeekCardToTop"))) {
                        player.Library.SetKnownList(knownList);
                    }
                });
            }
        }

        /// <summary>
        /// Moves a card onto the library. The card is unselected for every player; a valid iid is
        /// tracked into the Library or Banished zone, removed from the entity registry and cleared.
        /// The card then lands at the draw target, instantly when animLength is 0 or less, and
        /// finishAdd decides its fate. Zoom-locked cards skip the move and finish at once.
        /// </summary>
        public void AnimateAddCardTop(Card card, float animLength, bool incrementCount = true, bool banish = false, PresentationNode pnode = null)
        {
            SelectionController.AllPlayersUnselect(card);

            if (card.Iid != IID.Invalid)
            {
                GameController.TrackCard(card.OwnerIndex, PlayerIdx, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, banish ? CardTracker.TrackedZone.Banished : CardTracker.TrackedZone.Library);

                GameController.RemoveEntity(card.Iid);
                card.ClearIid();
            }

            if (card.ZoomLocked) {
                finishAdd(card, incrementCount, banish, pnode);
            }
            else {
                card.SetVisualContainer(this);
                // Animated path: BeginAnimating, then AnimPath to DrawTarget, with finishAdd
                // called as the completion callback.
                if (animLength > 0.0f) {
                    card.BeginAnimating();
                    AnimPath.Animate(card.gameObject, DrawTarget, transform.rotation, animLength, () => finishAdd(card, incrementCount, banish, pnode));
                } else {
                    card.SetPosition(DrawTarget);
                    card.transform.rotation = transform.rotation;
                    finishAdd(card, incrementCount, banish, pnode);
                }
            }
        }
        
        /// <summary>
        /// Same as AnimateAddCardTop, except that ephemeral cards keep their visual container; the
        /// card lands at the draw target because the shuffle itself is not shown.
        /// </summary>
        public void AnimateAddCardShuffled(Card card, float animLength, bool incrementCount = true, bool banish = false, PresentationNode pnode = null)
        {
            SelectionController.AllPlayersUnselect(card);

            if (card.Iid != IID.Invalid)
            {
                GameController.TrackCard(card.OwnerIndex, PlayerIdx, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, banish ? CardTracker.TrackedZone.Banished : CardTracker.TrackedZone.Library);

                GameController.RemoveEntity(card.Iid);
                card.ClearIid();
            }

            if (card.ZoomLocked) {
                finishAdd(card, incrementCount, banish, pnode);
            }
            else {
                if (!card.IsEphemeral) {
                    card.SetVisualContainer(this);
                }

                if (animLength > 0.0f) {
                    card.BeginAnimating();
                    AnimPath.Animate(card.gameObject, DrawTarget, transform.rotation, animLength, () => finishAdd(card, incrementCount, banish, pnode));
                } else {
                    card.SetPosition(DrawTarget);
                    card.transform.rotation = transform.rotation;
                    finishAdd(card, incrementCount, banish, pnode);
                }
            }
        }
        
        /// <summary>
        /// Same as AnimateAddCardShuffled, but the card ends at BottomTarget.
        /// </summary>
        public void AnimateAddCardBottom(Card card, float animLength, bool incrementCount = true, bool banish = false, PresentationNode pnode = null)
        {
            SelectionController.AllPlayersUnselect(card);
            
            if (card.Iid != IID.Invalid)
            {
                GameController.TrackCard(card.OwnerIndex, PlayerIdx, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, banish ? CardTracker.TrackedZone.Banished : CardTracker.TrackedZone.Library);

                GameController.RemoveEntity(card.Iid);
                card.ClearIid();
            }

            if (card.ZoomLocked) {
                finishAdd(card, incrementCount, banish, pnode);
            }
            else {
                if (!card.IsEphemeral) {
                    card.SetVisualContainer(this);
                }

                if (animLength > 0.0f) {
                    card.BeginAnimating();
                    // Two-node path: first to the side point, then under the stack; with
                    // animLength 0.8 the nodes are given 0.4 and 0.8.
                    AnimPath.Animate(card.gameObject, new List<AnimPath.Node>
                    {
                        new AnimPath.Node(BottomTargetSide, transform.rotation, animLength * 0.5f),
                        new AnimPath.Node(BottomTarget, transform.rotation, animLength)
                    }, () => finishAdd(card, incrementCount, banish, pnode), AnimPath.PathFlags.Default);
                } else {
                    card.SetPosition(BottomTarget);
                    card.transform.rotation = transform.rotation;
                    finishAdd(card, incrementCount, banish, pnode);
                }
            }
        }

        /// <summary>
        /// Final step of every add. It returns at once while the game controller is not active,
        /// leaving Count and pnode untouched. With this library's card wheel open, the card is
        /// offered to it; otherwise it is banished, returned as a known card, or destroyed. Count
        /// then rises by one unless the wheel accepted the card or it was banished, and pnode is
        /// released.
        /// </summary>
        void finishAdd(Card card, bool incrementCount, bool banish, PresentationNode pnode) {
            if (!GameController.IsActive) {
                return;
            }

            // Do the banishment after we can tell if the card wheel is still on
            // since a couple places we're delegating banishment to the card wheel handling
            CardWheel wheel = CardWheel;
            if (wheel != null && wheel.IsActive) {
                if (wheel.AddCard(card)) {
                    XDebug.Log("CardWheel active, setting incrementCount to false!", XDebug.Context("finishAdd"));
                    incrementCount = false; //when card is added to card wheel list, we will call SetCount() later as a consequence of updated card list.
                }
            } else {
                if (banish) {
                    card.BanishFromGame();
                    incrementCount = false;
                } else {
                    // A card found in the known list is a display copy, so it is hidden again
                    // rather than destroyed.
                    if (knownCards.Contains(card)) {
                        returnKnownCardToLibrary(card);
                    } else {
                        XDebug.Log<Card>("ScheduleForDestruction: {0}", card, XDebug.Context("finishAdd"));
                        card.SetState(CardState.PendingDestruction);
                        GameController.Instance.ScheduleForDestruction(card.gameObject);
                    }
                }
            }

            if (incrementCount)
                SetCount(Count + 1);
            if (pnode != null) {
                pnode.released = true;
            }
        }

        /// <summary>
        /// State is set before the pending list is applied, so SetKnownList takes it instead of
        /// parking it again.
        /// </summary>
        void SetIdle() {
            state = State.Idle;
            if (pendingKnownList != null) {
                SetKnownList(pendingKnownList);
                pendingKnownList = null;
            }
        }

        /// <summary>
        /// Puts a known card back into hidden library state and tracks it in the Library zone when
        /// it still has both ids. The caller has found the card in knownCards, so knownCards[0]
        /// exists. Once every known card again has this library as its visual container, the zoom
        /// is over and SetIdle runs.
        /// </summary>
        void returnKnownCardToLibrary(Card card) {
            card.SetState(CardState.IdleInLibrary);
            if (card.Iid != IID.Invalid && card.CardGuid != GUID.Invalid) {
                GameController.TrackCard(card.OwnerIndex, PlayerIdx, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.Library);
            }
            card.gameObject.SetActive(false);
            // Only the top known card feeds the tooltip, so only its return refreshes it.
            if (ReferenceEquals(card, knownCards[0])) {
                setTooltipCard(card);
            }

            bool someone_else_owns_known_card = false;
            foreach (var knownCard in knownCards) {
                if (!ReferenceEquals(knownCard.VisualContainer, this)) {
                    someone_else_owns_known_card = true;
                    break;
                }
            }
            if (!someone_else_owns_known_card) {
                SetIdle();
            }
        }

        /// <summary>
        /// Shuffle has no animation here; releasing the node is all it does.
        /// </summary>
        public void AnimateShuffle(PresentationNode pnode = null) {
            if (pnode != null) {
                pnode.released = true;
            }
        }

        /// <summary>
        /// null hides the tooltip; any other card is shown in it.
        /// </summary>
        void setTooltipCard(Card card) {
            if (card == null) {
                ShowCardTooltip(false);
                return;
            }
            CardTooltipController.UpdateCard(this, CardTooltipTarget, card);
        }

        /// <summary>
        /// Shows the top known card when Count is above zero, or the depletion card when Count is
        /// zero or less and one is defined. The lambdas give the conditions for the delayed tooltip
        /// to still appear: pointer inside, not zoomed, and the count matching the case. With cards
        /// but no known cards, nothing is shown.
        /// </summary>
        void ShowCardTooltip(bool show, bool lerp = true) {
            if (show) {
                if (Count > 0) {
                    BaseCard baseCard = null;
                    if (knownCards.Count > 0) {
                        Card card = knownCards[0];
                        baseCard = card;
                        if (card != null) {
                            CardTooltipController.ShowDelayed(this, CardTooltipTarget, baseCard, true, () => pointerInside && !Zoomed && Count > 0);
                        }
                    }
                    return;
                }

                if (MTSingleton<CardDatabase>.Instance.DepletionCardData != null) {
                    CardTooltipController.ShowDelayed(this, CardTooltipTarget, createDepletionCard(), () => pointerInside && Count == 0);
                    return;
                }
            }
            else {
                CardTooltipController.Hide(this, lerp);
            }
        }

        public bool IsZoomed {
            get {
                return Zoomed;
            }
        }

        /// <summary>
        /// Zoom needs Idle and at least one known card, so a library with only unknown cards cannot
        /// be zoomed.
        /// </summary>
        public bool CanBeZoomed() {
            return state == State.Idle && KnownCount > 0;
        }

        /// <summary>
        /// Unzoom is allowed while the zoom is still animating in.
        /// </summary>
        public bool CanBeUnzoomed() {
            return state == State.Zooming || state == State.Zoomed;
        }

        public bool IsSelectable(SelectionController controller)
        {
            return true;
        }

        public void OnSelected(SelectionController controller) { }
        public void OnUnselected(SelectionController controller) { }

        /// <summary>
        /// Opens the card wheel on the known cards when Idle, at least one card is known and the
        /// wheel is free; otherwise it only hides the tooltip. OnZoomed completes the state change,
        /// and UnzoomCardWheel runs when the wheel closes.
        /// </summary>
        public void Zoom() {
            ShowCardTooltip(false);

            CardWheel cardWheel = GameController.Instance.CardWheel;
            if (Idle && KnownCount > 0 && cardWheel != null &&  !cardWheel.IsActive) {
                state = State.Zooming;
                cardWheel.ClearValues();
                cardWheel.TitleTextLocalized = Localization.Get("Deck");
                cardWheel.TargetingMode = TargetingMode.None;
                cardWheel.OnAnimatedIn += OnZoomed;
                cardWheel.OnClose += UnzoomCardWheel;
                cardWheel.SetLeftRightLabels(null, Localization.Get("LibraryTop"));
                // Reverse<Card> is the LINQ call, which leaves knownCards unchanged; the top card
                // at index 0 is passed last.
                cardWheel.Show(CardWheelType.LibraryZoom, this, knownCards.Reverse<Card>());
            }
        }

        /// <summary>
        /// Runs when the wheel finishes animating in; arriving in any state other than Zooming or
        /// Zoomed is logged and ignored.
        /// </summary>
        public void OnZoomed(object cardWheel, EventArgs args) {
            if (XDebug.Verify(Zoomed || Zooming, XDebug.Context("OnZoomed"))) {
                state = State.Zoomed;
            }
        }

        /// <summary>
        /// On wheel close, an empty wheel ends the zoom at once. Otherwise each card still active
        /// and held by the wheel is unselected and sent back to the top without raising Count,
        /// since known cards were never subtracted from it; returnKnownCardToLibrary ends the zoom
        /// once all are back.
        /// </summary>
        void UnzoomCardWheel(object cardWheelObj, CardWheel.SelectionEventArgs args) {
            CardWheel cardWheel = CardWheel;
            if (XDebug.Verify(cardWheel != null, XDebug.Context("UnzoomCardWheel"))) {
                if (cardWheel.CardCount <= 0) {
                    SetIdle();
                } else {
                    foreach (Card card in cardWheel.Cards) {
                        if ((card.VisualContainer == cardWheel) && card.gameObject.activeSelf) {
                            cardWheel.ControllingPlayer.SelectionController.Unselect(card);
                            AnimateAddCardTop(card, cardWheel.AnimateInTime, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks the zoom as ending and cancels the wheel if it is open; the state returns to Idle
        /// only through SetIdle.
        /// </summary>
        public void Unzoom() {
            if (XDebug.Verify(Zoomed || Zooming, XDebug.Context("Unzoom"))) {
                state = State.Unzooming;
                if (IsCardWheelActive) {
                    CardWheel.Cancel();
                }
            }
        }

        /// <summary>
        /// A card in this library's open wheel is unzoomed by the wheel; any other card is
        /// unselected and unzoomed into library idle state, with UpdateStack passed as its
        /// callback.
        /// </summary>
        public void Unzoom(BaseCard baseCard) {
            const string method = "Unzoom";

            Card card = baseCard as Card;
            if (XDebug.Verify(card != null, XDebug.Context(method))) {
                if (IsCardWheelActive && card.IsInCardWheel()) {
                    CardWheel.Unzoom(card);
                } else {
                    SelectionController.AllPlayersUnselect(card);
                    card.Unzoom(CardState.IdleInLibrary, Layers.Default, false, UpdateStack);
                }
            }
        }

        /// <summary>
        /// Selects the library for the front player. When no targeting is in progress, it also
        /// records the pointer, shows the top-card tooltip and restarts the count-label delay.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData) {
            if (GameController.IsInstantiated && SelectionController.FrontPlayer != null) {
                SelectionController.FrontPlayer.TrySelect(this);

                if (TargetingController.IsInstantiated && !TargetingController.Instance.IsTargeting) {
                    pointerInside = true;

                    //Show card tooltip of next-to-be-drawn card.
                    ShowCardTooltip(true);

                    //Present count text label once the player hovers over library
                    cancelRequestLibraryCountTextDelayed();
                    requestLibraryCountTextDelayedCoroutine = StartCoroutine(requestLibraryCountTextDelayed());
                }
            }
        }

        public void OnPointerExit(PointerEventData eventData) {
            if (!GameController.IsGameValid || SelectionController.FrontPlayer == null)
                return;

            // A zoomed library stays selected after the pointer leaves.
            if (!Zoomed) {
                SelectionController.FrontPlayer.Unselect(this);
            }
            
            pointerInside = false;

            ShowCardTooltip(false);

            cancelRequestLibraryCountTextDelayed();
            // The label stays while the low-count cue owns it.
            if (!showCountLow) {
                hideRequestedLibraryCountText();
            }
        }

        public void OnPointerDown(PointerEventData eventData) {
            pointerDownTime = Time.time;
        }

        public void OnPointerUp(PointerEventData eventData) { 
        }

        /// <summary>
        /// Zooms when the press lasted less than DoubleTapTimeSensitivity and no targeting was
        /// running before this click. Example: sensitivity 0.3, press at 10.0 and click at 10.2
        /// gives 0.2, which zooms. Targeting is read before TrySelect, so the value from before
        /// that call decides.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) {
            if (GameController.IsInstantiated && SelectionController.FrontPlayer != null) {
                bool wasTargetting = TargetingController.Instance.IsTargeting;
                SelectionController.FrontPlayer.TrySelect(this);
                if (!wasTargetting && Time.time - pointerDownTime < GlobalSingleton<GameDatabase>.Instance.uiData.DoubleTapTimeSensitivity) {
                    Zoom();
                }
            }
        }


        #region Library Count Text and Low Presentation
        //Visual cue for library that union is running low on cards; library count text is present.
        void updateShowCountLow(bool showCountLow) {
            // Acts only on a change of state, so repeated UpdateStack calls do not restart the
            // fade; both directions use the LibraryTextFadeLow duration.
            if (this.showCountLow != showCountLow) {
                this.showCountLow = showCountLow;
                if (showCountLow) {
                    //fade text in, always visible when library is low.
                    CountTextLerpToggle.TransitionSec = GlobalSingleton<GameDatabase>.Instance.uiData.LibraryTextFadeLow;
                    CountTextLerpToggle.gameObject.SetActive(true);
                    CountTextLerpToggle.IsOn = true;
                }
                else {
                    //fade text out, overridden by below hover effect
                    CountTextLerpToggle.TransitionSec = GlobalSingleton<GameDatabase>.Instance.uiData.LibraryTextFadeLow;
                    setCountTextLerpToggleOff();
                }
            }
        }
        
        /// <summary>
        /// If the toggle is on but its proportion is still 0, the object is hidden at once.
        /// Otherwise a completion handler is attached and the fade-out starts, and the handler
        /// hides the object when it ends.
        /// </summary>
        void setCountTextLerpToggleOff() {
            if (CountTextLerpToggle.IsOn && Mathf.Approximately(CountTextLerpToggle.ConversionProportion, 0)) {
                onCountTextLerpComplete(false);
            }
            else {
                CountTextLerpToggle.OnLerpComplete += onCountTextLerpComplete;
                CountTextLerpToggle.IsOn = false;
            }
        }

        void onCountTextLerpComplete(object sender, LerpCompleteArgs args) {
            onCountTextLerpComplete(args.IsOn);
        }

        /// <summary>
        /// Only an off result detaches the handler and hides the object; an on result leaves the
        /// handler attached.
        /// </summary>
        void onCountTextLerpComplete(bool isOn) {
            if (!isOn) {
                CountTextLerpToggle.OnLerpComplete -= onCountTextLerpComplete;
                CountTextLerpToggle.gameObject.SetActive(false);	//hide it as soon as the text animation is complete
            }
        }

        /// <summary>
        /// The hover-requested label fades in with the requested duration rather than the low-count
        /// one.
        /// </summary>
        void requestLibraryCountText() {
            CountTextLerpToggle.TransitionSec = GlobalSingleton<GameDatabase>.Instance.uiData.LibraryTextFadeRequested;
            CountTextLerpToggle.gameObject.SetActive(true);
            CountTextLerpToggle.IsOn = true;
        }

        void hideRequestedLibraryCountText() {
            CountTextLerpToggle.TransitionSec = GlobalSingleton<GameDatabase>.Instance.uiData.LibraryTextFadeRequested;
            setCountTextLerpToggleOff();
        }

        /// <summary>
        /// Waits the hover delay, then shows the label only if the pointer is still over the
        /// library.
        /// </summary>
        IEnumerator requestLibraryCountTextDelayed() {
            yield return new WaitForSeconds(GlobalSingleton<GameDatabase>.Instance.uiData.LibraryTextHoverDelay);
            if (pointerInside) {
                requestLibraryCountText();
            }
        }

        void cancelRequestLibraryCountTextDelayed() {
            MonoBehaviourUtil.SafeStopCoroutine(this, ref requestLibraryCountTextDelayedCoroutine);
        }
        #endregion


        /// <summary>
        /// Refreshes the text on each known card and on any tooltip showing it.
        /// </summary>
        public void RefreshCardText()
        {
            foreach (Card card in knownCards)
            {
                card.RefreshCardText();
                CardTooltipController.RefreshCardText(this, card.Iid, card.CardData);
            }
        }

        /// <summary>
        /// Hides any tooltip this library owns when it is destroyed.
        /// </summary>
        void OnDestroy()
        {
            CardTooltipController.Hide(this);
        }

        //! [Custom Targeting] - targeted highlight support
        void setTargetState(TargetableObject.TargetStateT targetState) {
            if (!XDebug.Verify(TargetableHighlight != null && TargetedHighlight != null, XDebug.Context("setTargetState"))) {
                return;
            }
            // None turns both highlights off, Targetable turns on only TargetableHighlight, and
            // Targeted turns on both; any other value logs a warning and leaves them as they are.
            switch (targetState) {
                case TargetableObject.TargetStateT.None:
                    TargetableHighlight.IsOn = false;
                    TargetedHighlight.IsOn = false;
                    break;
                case TargetableObject.TargetStateT.Targetable:
                    TargetableHighlight.IsOn = true;
                    TargetedHighlight.IsOn = false;
                    break;
                case TargetableObject.TargetStateT.Targeted:
                    TargetableHighlight.IsOn = true;
                    TargetedHighlight.IsOn = true;
                    break;
                default:
                    XDebug.LogWarning("Unhandled target state");
                    break;
            }
        }


        /// <summary>
        /// Compares the displayed Count with the game library's count only when no phase state is
        /// current; a mismatch is logged and returns false, and every other case returns true.
        /// </summary>
        public bool Validate(SGame sgame, SLibrary slibrary)
        {
            if (sgame.CurrentPhaseState == null && !XDebug.Verify(Count == slibrary.Count, "Player {0} Library mismatch (Presentation:{1}  SGame:{2})", Player.Desc, Count, slibrary.Count, XDebug.Context("SanityCheck")))
                return false;
            return true;
        }
    }
}
