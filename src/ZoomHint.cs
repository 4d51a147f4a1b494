/*
 * Acts as a one-card container that holds a zoomed card and steps it through hint panels chosen
 * for that card. OnZoom builds an ordering from a static stage list. A stage is kept when its
 * persistent hint is unset, it has not been seen this session, and its check accepts the card; the
 * first panel then fades in. Each overlay click or throttled scroll fades the current panel out.
 * onNext then records that panel as seen and either shows the next one or, after the last, clears
 * the modal, runs the end callback once and deactivates. Disable and onDisable cut the sequence
 * short and release the card.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class ZoomHint : MonoBehaviour, ICardContainer
    {
        /// <summary>
        /// Where the zoomed card is parented and posed. When it is unassigned, AddVisual and
        /// GetCardPosition fall back to this object's own transform after the failed Verify.
        /// </summary>
        public Transform CardParent;
        /// <summary>
        /// Hint panels, one per stage. Awake passes them to the static stages, and addStage resets
        /// each one to hidden and fully transparent.
        /// </summary>
        public LerpToggleBase MinionHint;
        public LerpToggleBase EnchantmentHint;
        public LerpToggleBase SpellHint;
        public LerpToggleBase ArtifactHint;
        public LerpToggleBase NoBurnHint;
        public LerpToggleBase EphemeralHint;

        /// <summary>
        /// Set through SetEndFn. onNext invokes it once when the last stage closes, then drops it.
        /// </summary>
        private Action endFn;
        /// <summary>
        /// The card currently parented here. AddVisual sets it; RemoveVisual, onDisable or Disable
        /// clears it. OnZoom tests it against each stage.
        /// </summary>
        private BaseCard card;
        /// <summary>
        /// Index into ordering of the stage whose panel is showing. OnZoom resets it to 0, and only
        /// onNext advances it.
        /// </summary>
        private int current;

        // Card container interface
        Transform ICardContainer.transform { get { return base.transform; } }

        /// <summary>
        /// Logical membership is not tracked; only the visual parent matters here.
        /// </summary>
        public void AddLogical(BaseCard card) { }
        public void RemoveLogical(BaseCard card) { }

        /// <summary>
        /// Activates the object first so the card gets a live parent. The card keeps its world
        /// pose, and GetCardPosition supplies its target. index is ignored because only one card is
        /// held.
        /// </summary>
        public void AddVisual(BaseCard card, int index)
        {
            gameObject.SetActive(true);
            Transform parent = XDebug.Verify(CardParent != null) ? CardParent : transform;
            card.transform.SetParent(parent, true);
            this.card = card;
        }

        public void RemoveVisual(BaseCard baseCard)
        {
            // Detaches the card to the scene root while keeping its world pose. It also turns off
            // any burn threat on a Card, so the threat is not left showing once the card leaves
            // the zoom.
            baseCard.transform.SetParent(null, true);
            Card card = baseCard as Card;

            if (card != null)
            {
                card.ThreatenBurn(false);
            }

            this.card = null;
        }

        public void Select(BaseCard card, SelectionController selector) { }
        public void Unselect(BaseCard card, SelectionController selector) { }
        /// <summary>
        /// Selection and navigation are not supported, so SelectNext reports that nothing moved.
        /// </summary>
        public bool SelectNext(int dir) { return false; }

        /// <summary>
        /// The card is never in a logical list (-1) but always sits at visual slot 0.
        /// </summary>
        public int LogicalIndex(BaseCard card) { return -1; }
        public int VisualIndex(BaseCard card) { return 0; }

        public void Unzoom(BaseCard card)
        {
            XDebug.LogError("Unzoom() not implemented for ZoomHint");
        }

        public Transform PlaceholderParent { get { return transform; } }

        public void GetCardPosition(BaseCard card,
            out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            // The card keeps its current local scale; only position and rotation move to
            // CardParent's world pose.
            sca = card.transform.localScale;

            if (!XDebug.Verify(CardParent != null))
            {
                pos = transform.position;
                rot = transform.rotation;
                return;
            }

            pos = CardParent.position;
            rot = CardParent.rotation;
        }

        public void GetCardPosition(Placeholder placeholder,
            out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            // do not fall through to implementation deriving from BaseCard as it uses thePlayControllerController's zoom rotation
            // causing the card to appear rotated even if the placeholder backing the card is not zoomed
            XDebug.Verify(false);

            // After the unexpected call is flagged, the placeholder's card is posed like any
            // other.
            GetCardPosition(placeholder.card, out pos, out rot, out sca);
        }

        public void SetEndFn(Action endFn)
        {
            this.endFn = endFn;
        }

        /**************************************************************************************

            Zoom hints

        **************************************************************************************/

        private class Stage
        {
            /// <summary>
            /// Stages that share a group can appear together in one ordering. After the first
            /// match, initOrdering stops accepting other groups.
            /// </summary>
            public int Group;
            /// <summary>
            /// The stage stays eligible while any one of these persistent hints is unset. A null
            /// list skips that check.
            /// </summary>
            public List<Hint> Hints;
            /// <summary>
            /// The hint that track records as seen when the stage closes. Hint.None records nothing
            /// persistent.
            /// </summary>
            public Hint SetHint;
            public LerpToggleBase Lerp;
            public Func<BaseCard, bool> ValidateFn;
            /// <summary>
            /// Optional action that onShow runs on the card once the panel finishes fading in.
            /// </summary>
            public Action<BaseCard> DoFn;

            public Stage(int group, IEnumerable<Hint> hints, Hint setHint,
                Func<BaseCard, bool> validateFn, LerpToggleBase lerp, Action<BaseCard> doFn = null)
            {
                Group = group;
                Hints = new List<Hint>(hints);
                SetHint = setHint;
                ValidateFn = validateFn;
                Lerp = lerp;
                DoFn = doFn;
            }
        };

        /// <summary>
        /// Shared by all instances. initStageList(null) builds it without panels, and Awake
        /// rebuilds it with its own instance's panels. Indices into this list are the keys stored
        /// in sessionLocalTracker.
        /// </summary>
        private static List<Stage> stages;
        /// <summary>
        /// The stages picked for the current zoom, kept in the same order as stages.
        /// </summary>
        private List<Stage> ordering = new List<Stage>();
        /// <summary>
        /// Indices of stages closed since the last Clear. initOrdering skips them even while their
        /// persistent hint is still unset.
        /// </summary>
        private HashSet<int> sessionLocalTracker = new HashSet<int>();

        private static void addStage(int group, IEnumerable<Hint> hints, Hint setHint,
            Func<BaseCard, bool> validateFn, LerpToggleBase lerp, Action<BaseCard> doFn = null)
        {
            // lerp is null when the list is built without an instance. Such stages can still be
            // queried, but they cannot be shown.
            if (lerp != null)
            {
                CanvasGroup ccgrp = lerp.GetComponent<CanvasGroup>();

                if (XDebug.Verify(ccgrp != null))
                {
                    // Zero alpha, an inactive object and SnapTo(0) together put the panel fully
                    // off. The first SetIsOnWithComplete(true) then fades it in from nothing.
                    ccgrp.alpha = 0;
                }

                lerp.gameObject.SetActive(false);
                lerp.SnapTo(0);
            }

            stages.Add(new Stage(group, hints, setHint, validateFn, lerp, doFn));
        }

        private static bool validateZoomMinion(BaseCard card)
        {
            // The type checks return false for a null card, so HasZoomHint can be asked without a
            // card.
            return card != null && card.CardData.type == CardType.Creature;
        }

        private static bool validateZoomEnchant(BaseCard card)
        {
            return card != null && card.CardData.type == CardType.LaneEnchantment;
        }

        private static bool validateZoomSpell(BaseCard card)
        {
            return card != null && card.CardData.type == CardType.Spell;
        }

        private static bool validateZoomArtifact(BaseCard card)
        {
            return card != null && card.CardData.type == CardType.Artifact;
        }

        private static bool validateSpentGem(BaseCard baseCard)
        {
            // The burn and ephemeral checks need the Card subtype; other BaseCard kinds never
            // match.
            Card card = baseCard as Card;
            return card != null && card.BurnState == BurnState.Burned;
        }

        private static bool validateEphemeral(BaseCard baseCard)
        {
            Card card = baseCard as Card;
            return card != null && card.IsEphemeral;
        }

        public void Clear()
        {
            // Forgets session tracking so stages whose persistent hint is still unset can show
            // again. Persistent hints are untouched.
            sessionLocalTracker.Clear();
        }

        private static void initStageList(ZoomHint zoomHint)
        {
            if (stages == null) { stages = new List<Stage>(); }

            // A non-null instance always rebuilds the list so the stages point at its panels. A
            // null caller only fills an empty list, so it never replaces panels that Awake set up.
            if (zoomHint != null)
            {
                stages.Clear();
            }

            if (stages.Count > 0)
            {
                return;
            }

            // Each stage here has its own group number, so initOrdering picks at most one stage
            // per zoom.
            addStage(1, new Hint[] { Hint.ZoomMinion }, Hint.ZoomMinion, validateZoomMinion, zoomHint != null ? zoomHint.MinionHint : null);
            addStage(2, new Hint[] { Hint.ZoomEnchant }, Hint.ZoomEnchant, validateZoomEnchant, zoomHint != null ? zoomHint.EnchantmentHint : null);
            addStage(3, new Hint[] { Hint.ZoomSpell }, Hint.ZoomSpell, validateZoomSpell, zoomHint != null ? zoomHint.SpellHint : null);
            addStage(4, new Hint[] { Hint.ZoomArtifact }, Hint.ZoomArtifact, validateZoomArtifact, zoomHint != null ? zoomHint.ArtifactHint : null);
            addStage(5, new Hint[] { Hint.SpentGem }, Hint.SpentGem, validateSpentGem, zoomHint != null ? zoomHint.NoBurnHint : null);
            addStage(6, new Hint[] { Hint.EphemeralZ }, Hint.EphemeralZ, validateEphemeral, zoomHint != null ? zoomHint.EphemeralHint : null);           
        }

        private void Awake()
        {
            // Builds or replaces the static list with this instance's panels before OnZoom can use
            // them.
            initStageList(this);
        }

        private void track(Stage stage)
        {
            if (XDebug.Verify(stage != null))
            {
                // The stage is found by reference in the static list, so ordering must hold Stage
                // objects from the current stages. initOrdering checks sessionLocalTracker against
                // the index found here.
                sessionLocalTracker.Add(stages.FindIndex(ii => ii == stage));

                if (stage.SetHint != Hint.None)
                {
                    // Marks the hint permanently seen in the game's hint store. The check first
                    // keeps an already-set hint from being added again.
                    if (!SceneSingleton<GameController>.Instance.Hints.IsSet(stage.SetHint))
                    {
                        SceneSingleton<GameController>.Instance.Hints.Add(stage.SetHint);
                    }
                }
            }
        }

        /// <summary>
        /// Completion handler for the fade-out that OnClick starts. Example with two stages in
        /// ordering: stage 0 is tracked and hidden, current becomes 1 and its panel fades in. The
        /// next click reaches the last stage and ends the sequence.
        /// </summary>
        private void onNext(object sender, LerpCompleteArgs args)
        {
            if (current < ordering.Count - 1)
            {
                Stage previous = ordering[current];
                track(previous);

                // Clearing completion handlers before a lerp is reused stops this handler, or
                // onShow, from firing again on a later toggle.
                previous.Lerp.ClearOnLerpComplete();
                previous.Lerp.gameObject.SetActive(false);

                Stage next = ordering[++current];
                next.Lerp.gameObject.SetActive(true);
                next.Lerp.ClearOnLerpComplete();

                if (next.DoFn != null)
                {
                    // onShow runs DoFn only after the fade-in completes.
                    next.Lerp.SetIsOnWithComplete(true, onShow);
                }
                else
                {
                    next.Lerp.SetIsOnWithComplete(true);
                }

                return;
            }

            Stage last = ordering[current];
            track(last);

            last.Lerp.ClearOnLerpComplete();
            last.Lerp.gameObject.SetActive(false);

            // Ends the modal: stops listening for overlay clicks and clears CardZoom, which OnZoom
            // required to be active.
            SceneSingleton<FullScreenOverlay>.Instance.OnPointerClickEvent -= OnClick;
            ModalStates.Instance.Clear(ModalState.CardZoom);

            if (endFn != null)
            {
                endFn();
                // Nulled after the call so a later ending cannot run it again.
                endFn = null;
            }

            gameObject.SetActive(false);
            return;
        }

        private void onShow(object sender, LerpCompleteArgs args)
        {
            // Reads the stage at current, so current must not change before the fade-in finishes.
            Stage stage = ordering[current];
            stage.Lerp.ClearOnLerpComplete();

            if (XDebug.Verify(stage.DoFn != null))
            {
                stage.DoFn(card);
            }
        }

        public void OnClick(object sender, EventArgs args)
        {
            // Hides the current panel and lets onNext continue once the fade-out completes. The
            // scroll wheel handler also calls this.
            Stage stage = ordering[current];
            stage.Lerp.ClearOnLerpComplete();
            stage.Lerp.SetIsOnWithComplete(false, onNext);
        }

        /// <summary>
        /// Completion handler for the fade-out that Disable starts. It releases the card from this
        /// container and undoes what OnZoom hooked up.
        /// </summary>
        private void onDisable(object sender, LerpCompleteArgs args)
        {
            if (card != null)
            {
                card.SetVisualContainer(null);
                card = null;
            }

            ordering.Clear();

            SceneSingleton<FullScreenOverlay>.Instance.OnPointerClickEvent -= OnClick;
            SceneSingleton<GameController>.Instance.OnScrollWheel = null;
            gameObject.SetActive(false);
        }

        public void Disable()
        {
            if (XDebug.Verify(ordering != null))
            {
                // When ordering holds stages, current is always a valid index. The shown panel is
                // tracked as seen and faded out before cleanup. With an empty ordering nothing is
                // showing, so the card is released at once.
                if (current < ordering.Count)
                {
                    Stage current = ordering[this.current];
                    track(current);

                    current.Lerp.ClearOnLerpComplete();
                    current.Lerp.SetIsOnWithComplete(false, onDisable);
                }
                else
                {
                    if (card != null)
                    {
                        XDebug.Log("Set card visual container");
                        card.SetVisualContainer(null);
                        card = null;
                    }

                    gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Walks stages in order and collects the ones eligible for card. A stage passes when any
        /// of its hints is unset in the game's Hints, its index is not in sessionLocalTracker, and
        /// ValidateFn accepts card. The first stage that passes fixes previousGroup, and after that
        /// only stages of the same group are considered. With stagelist null it returns true at the
        /// first pass. Otherwise it returns whether any stage passed.
        /// </summary>
        private static bool initOrdering(List<Stage> stagelist, BaseCard card, HashSet<int> sessionLocalTracker = null)
        {
            if (!XDebug.Verify(SceneSingleton<GameController>.IsInstantiated))
            {
                return false;
            }

            // Makes sure the static list exists even if no ZoomHint has run Awake.
            initStageList(null);

            Hints hints = SceneSingleton<GameController>.Instance.Hints;
            int previousGroup = -1;

            for (int ii = 0; ii < stages.Count; ++ii)
            {
                Stage stage = stages[ii];

                // Example: a burned creature card with both hints unset passes stage 1 (group 1),
                // so previousGroup becomes 1. Stage 5 (group 5) is then skipped at this test.
                if (previousGroup < 0 || stage.Group == previousGroup) 
                {
                    if (stage.Hints != null)
                    {
                        bool hasHints = false;
                        foreach (Hint hint in stage.Hints)
                        {
                            if (!hints.IsSet(hint))
                            {
                                // A null tracker, as passed by HasZoomHint, ignores session
                                // history.
                                if (sessionLocalTracker == null
                                    || !sessionLocalTracker.Contains(ii))
                                {
                                    hasHints = true;
                                    break;
                                }
                            }
                        }

                        if (!hasHints)
                        {
                            continue;
                        }
                    }

                    if (stage.ValidateFn(card))
                    {
                        previousGroup = stage.Group;
                        if (stagelist == null)
                        {
                            // only asking if a hint is available
                            return true;
                        }

                        stagelist.Add(stage);
                    }
                }
            }

            return (previousGroup >= 0);
        }

        public void ClearGroup(int group)
        {
            // Makes every stage in the group eligible again: removes it from session tracking and
            // clears its persistent hints.
            initStageList(null);

            if (stages != null && sessionLocalTracker != null)
            {
                Hints hints = SceneSingleton<GameController>.Instance.Hints;
                for (int ii = 0; ii < stages.Count; ++ii)
                {
                    if (stages[ii].Group == group)
                    {
                        sessionLocalTracker.Remove(ii);

                        if (stages[ii].Hints != null)
                        {
                            foreach (Hint hint in stages[ii].Hints)
                            {
                                hints.Clear(hint);
                            }
                        }
                    }
                }
            }
        }

        public static bool HasZoomHint(BaseCard card)
        {
            // Uses only the persistent hints and ignores session tracking.
            return initOrdering(null, card);
        }

        public static bool AllowZoomHint()
        {
            if (!GameRecorder.IsLive)
            {
                return false;
            }

            if (!SceneSingleton<GameController>.Instance.Hints.Enabled)
            {
                return false;
            }

            // not gating with TutorialController.BlockHints helps if tutorial has this card in deck
            if (!TutorialController.AllowHints)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Minimum seconds between scroll-driven advances.
        /// </summary>
        private static float scrollWheelThreshold = .5f;

        /// <summary>
        /// Starts the hint sequence for the held card. It needs hints to be allowed and the
        /// CardZoom modal to be already active. If no stage qualifies, it returns before showing
        /// anything.
        /// </summary>
        public void OnZoom()
        {
            if (!AllowZoomHint())
            {
                return;
            }

            if (!ModalStates.Instance.IsActive(ModalState.CardZoom))
            {
                return;
            }

            ordering.Clear();
            current = 0;

            if (!initOrdering(ordering, card, sessionLocalTracker))
            {
                return;
            }
            if (ordering.Count <= 0)
            {
                return;
            }

            Card myCard = card as Card;
            if (myCard != null)
            {
                // The card's burn button is switched off once a hint is about to show.
                myCard.SetBurnButtonInteractable(false);
            }

            Stage first = ordering[0];
            first.Lerp.gameObject.SetActive(true);
            first.Lerp.ClearOnLerpComplete();

            if (first.DoFn != null)
            {
                first.Lerp.SetIsOnWithComplete(true, onShow);
            }
            else
            {
                first.Lerp.SetIsOnWithComplete(true);
            }

            ModalStates.Instance.DisableClickToClear(ModalState.CardZoom);
            // Overlay clicks are now routed to OnClick to advance the panels. onNext or onDisable
            // removes this subscription.
            SceneSingleton<FullScreenOverlay>.Instance.OnPointerClickEvent += OnClick;

            SceneSingleton<GameController>.Instance.Hints.OnZoomed();

            // allow scroll wheel to advance through zoom hints
            SceneSingleton<GameController>.Instance.OnScrollWheel = scrollWheelHandler;
            // Reset so the first scroll can advance as soon as Time.time reaches the threshold.
            lastScrollWheelTime = 0;
        }

        private float lastScrollWheelTime;

        private void scrollWheelHandler(float value)
        {
            // Throttles scrolling. Example: an advance at Time.time 10.0 sets lastScrollWheelTime
            // to 10.0. A scroll at 10.3 is ignored because 10.5 > 10.3, while one at 10.6
            // advances.
            if (value != 0 && lastScrollWheelTime + scrollWheelThreshold <= UnityEngine.Time.time)
            {
                lastScrollWheelTime = UnityEngine.Time.time;
                OnClick(this, null);
            }
        }

        /// <summary>
        /// Sends the card along a single path node to the front player's mana bar, keeping its
        /// scale. The callback given to AnimPath.Animate turns on the card's burn threat.
        /// </summary>
        private static void animateBurn(BaseCard baseCard)
        {
            Card card = baseCard as Card;
            if (!XDebug.Verify(card != null && SceneSingleton<GameController>.IsInstantiated))
            {
                return;
            }

            Player player = SceneSingleton<GameController>.Instance.FrontPlayer;
            if (!XDebug.Verify(player != null && player.ManaBar != null))
            {
                return;
            }

            Vector3 position = player.ManaBar.transform.position;
            Quaternion rotation = player.ManaBar.transform.rotation;
            Vector3 scale = card.transform.localScale;

            AnimPath.Node[] nodes = new AnimPath.Node[]
            {
                new AnimPath.Node(position, rotation, scale, 1.1f)
            };

            AnimPath.Animate(card.gameObject, nodes,
                () => { card.ThreatenBurn(true); }, AnimPath.PathFlags.Default);
        }

        /// <summary>
        /// Adds one node that moves from lane prev to lane next. Indices outside the player's lane
        /// range give no lane: prev -1 means there is nothing to unthreaten, and a next past the
        /// right end adds no node. t accumulates, so node times are cumulative. The node sits 0.5
        /// units above the creature slot. Its callback runs fn, then moves the threaten highlight
        /// from prev to next.
        /// </summary>
        private static void addSummonAnimationNode(List<AnimPath.Node> nodes, Player player,
            int prev, int next, ref float t, float delta,
            Action<Lane, bool> setThreaten, Action fn = null)
        {
            player.GetLaneIndexes(out var leftLaneIndex, out var rightLaneIndex);

            Lane prevLane = (prev >= leftLaneIndex) ? player.Team.GetLaneByIndex(prev) : null;
            Lane nextLane = (next <= rightLaneIndex) ? player.Team.GetLaneByIndex(next) : null;

            if (nextLane != null)
            {
                nextLane.GetCreaturePosition(out var pos, out var rot, out var sca, 1);
                pos += Vector3.up * 0.5f;

                t += delta;
                nodes.Add(new AnimPath.Node(pos, rot, () =>
                {
                    if (fn != null)
                    {
                        fn();
                    }

                    setThreaten(prevLane, false);
                    setThreaten(nextLane, true);
                }, t));
            }
        }

        private static void setSummonTargeting(Lane lane, bool value)
        {
            if (lane != null)
            {
                lane.SummonTargeting = value;
            }
        }

        private static void setSummonThreaten(Lane lane, bool value)
        {
            if (lane != null)
            {
                lane.SummonThreaten = value;
            }
        }

        private static void setEnchantTargeting(Lane lane, bool value)
        {
            // Enchant highlights only apply to lanes that have no enchantment.
            if (lane != null && lane.Enchantment == null)
            {
                lane.EnchantTargeting = value;
            }
        }

        private static void setEnchantThreaten(Lane lane, bool value)
        {
            if (lane != null && lane.Enchantment == null)
            {
                lane.EnchantThreaten = value;
            }
        }

        /// <summary>
        /// Sweeps the card across the front player's lanes from left to right and back,
        /// highlighting the targets. Worked times for lanes 0..2: lane 0 at t=1.0, lane 1 at
        /// 1.1666, lane 2 at 1.3332, lane 1 at 1.4998 and lane 0 at 1.6664. A placeholder-destroy
        /// node and a hold node with float.MaxValue follow at lane 0's pose.
        /// </summary>
        private static void animateCast(BaseCard baseCard, CardType cardType)
        {
            Card card = baseCard as Card;
            if (!XDebug.Verify(card != null && card.CardData.type == cardType && SceneSingleton<GameController>.IsInstantiated))
            {
                return;
            }

            Player player = SceneSingleton<GameController>.Instance.FrontPlayer;
            if (!XDebug.Verify(player != null))
            {
                return;
            }

            Action<Lane, bool> setTargeting = null, setThreaten = null;

            // The card type picks the highlight setters. Any other type logs an error and stops
            // before touching lanes.
            switch (cardType)
            {
                case CardType.Creature:
                    setTargeting = setSummonTargeting;
                    setThreaten = setSummonThreaten;
                    break;
                
                case CardType.LaneEnchantment:
                    setTargeting = setEnchantTargeting;
                    setThreaten = setEnchantThreaten;
                    break;
                
                default:
                    XDebug.LogError("Unexpected card type");
                    return;
            }

            player.GetLaneIndexes(out var leftLaneIndex, out var rightLaneIndex);

            // Every lane in range is marked as a target before the sweep starts.
            for (int ii = leftLaneIndex; ii <= rightLaneIndex; ++ii)
            {
                Lane lane = player.Team.GetLaneByIndex(ii);
                setTargeting(lane, true);
            }

            List<AnimPath.Node> nodes = new List<AnimPath.Node>();
            float t = 0;

            const float castHoldPeriod = 1.0f;
            const float laneTraversalPeriod = 0.1666f;

            addSummonAnimationNode(nodes, player, -1, leftLaneIndex, ref t, castHoldPeriod, setThreaten, 
                () => { card.ThreatenCast(true); });

            for (int ii = leftLaneIndex + 1 ; ii <= rightLaneIndex; ++ii)
            {
                addSummonAnimationNode(nodes, player, ii-1, ii, ref t, laneTraversalPeriod, setThreaten);
            }

            for (int ii = rightLaneIndex - 1; ii >= leftLaneIndex; --ii)
            {
                addSummonAnimationNode(nodes, player, ii+1, ii, ref t, laneTraversalPeriod, setThreaten);
            }

            // After the return sweep, the last node is the left-most lane.
            AnimPath.Node last = nodes[nodes.Count - 1];

            // hold briefly at the last lane while placeholder is destroyed
            nodes.Add(new AnimPath.Node(last.position, last.rotation, () =>
            {
                card.DestroyPlaceholder();
            }, t));

            // stall at the final position forever, destroy after animation ends
            nodes.Add(new AnimPath.Node(last.position, last.rotation, float.MaxValue));

            AnimPath.Animate(card.gameObject, nodes, delegate
            {
                // Skipped once the game controller is inactive. Otherwise it undoes the card
                // highlight and the lane highlights across all of player.Lanes.
                if (!GameController.IsActive)
                {
                    return;
                }

                // unthreaten the card 
                card.ThreatenCast(false);

                // and unthreaten/untargeting the lanes
                foreach (var lane in player.Lanes)
                {
                    setTargeting(lane, false);
                    setThreaten(lane, false);
                }
            }, AnimPath.PathFlags.Default);
        }
    }
}
