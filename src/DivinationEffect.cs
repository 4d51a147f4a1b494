/*
 * Lets a player look at cards taken from the top of a target player's library and decide where
 * they go, with one half of the work in the simulation and the other in the client presentation.
 * Activating the effect pushes a DivinationPhaseState that holds only a count. ActivatePhaseState
 * later draws that many cards into the state's Candidates and presents them.
 * PresentDivinationChoices shows the candidates in the card wheel, and closing the wheel sends a
 * divination choice action built from the selection. ApplyDivinationChoiceAction checks that
 * action against the same state, moves each candidate to the top, bottom or a shuffled position of
 * the library (or into hand for the draw variant), then pops the state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
    // Used to peek at the top cards of a player's library.
    public class DivinationEffect : CardEffect {
        /// <summary>
        /// Decides what happens to the candidates when the choice is applied. Peek returns them all
        /// to the top in their drawn order and allows no selection. Bottom puts the chosen cards on
        /// top and the rest, shuffled, on the bottom. Shuffle puts the chosen cards on top after
        /// shuffling the rest into the library. In the DivinationAndDraw phase, cards that would go
        /// on top go to the target player's hand instead.
        /// </summary>
        public enum Style {
            Peek,
            Bottom,
            Shuffle
        }
        /// <summary>
        /// Snapshot of a candidate's identity and reveal state, taken when the choices are
        /// presented and read later by the deferred sequence callback to find or instantiate the
        /// client-side card.
        /// </summary>
        public class PresentationCardInfo {
            public IID Iid;
            public GUID Guid;
            public BurnState BurnState;
            public int PlayerIndex;
            public uint Revealed;
            public uint RevealedStealth;
            public CardFlags Flags;

            public PresentationCardInfo(IID iid, int playerIndex, GUID guid, BurnState burnState, uint revealed, uint revealedStealth, CardFlags flags) {
                Iid = iid;
                PlayerIndex = playerIndex;
                Guid = guid;
                this.BurnState = burnState;
                Revealed = revealed;
                RevealedStealth = revealedStealth;
                Flags = flags;
            }
        }
        /// <summary>
        /// Read from the instance that GetDivinationEffect finds in the ability data, so the
        /// placement rules follow that data rather than the object that was activated.
        /// </summary>
        private Style style;
        /// <summary>
        /// When true, InternalActivate pushes the DivinationAndDraw phase, which makes
        /// drawOrPutOnLibrary send top-bound cards to the target player's hand.
        /// </summary>
        private bool andDraw;
        /// <summary>
        /// When true, the selection limits come from the effect's Values, and only candidates with
        /// the effect's secondary target tags may be chosen unless every candidate must be taken.
        /// </summary>
        private bool extended;
        public DivinationEffect(Style style, bool andDraw, bool extended = false) {
            this.andDraw = andDraw;
            this.style = style;
            this.extended = extended;
        }
        /// <summary>
        /// InternalActivate also accepts a library as a target and uses its owning player.
        /// </summary>
        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyPlayer;
        /// <summary>
        /// With perform false, InternalActivate returns after validating the first target without
        /// reading the effect index, so passing 0 here has no effect; targeting succeeds whenever
        /// no error is reported.
        /// </summary>
        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling) {
            return InternalActivate(ref context, ability, 0, false).Error == null;
        }
        /// <summary>
        /// A candidate is selectable when HasTags accepts the effect's secondary target tags for
        /// it. A null card, missing ability data or an effect index outside the effects array is
        /// reported through XDebug.Verify and makes the card unselectable.
        /// </summary>
        private static bool canTarget(CardAbilityData abilityData, int effectIndex, SCard card) {
            if (!XDebug.Verify(card != null && abilityData != null && abilityData.effects != null && effectIndex >= 0 && effectIndex < abilityData.effects.Length)) { return false; }
            if (!card.HasTags(abilityData.effects[effectIndex].secondaryEffectTargetTags)) { return false; }
            return true;
        }
        /// <summary>
        /// Caps the data-driven maximum by how many candidates pass canTarget, so the wheel never
        /// asks for more picks than there are eligible cards. Example: Values gives a maximum of 3
        /// and only 2 of 5 candidates carry the tags, so the result is 2. If the ability data check
        /// fails, the count stays 0 and the result is at most 0.
        /// </summary>
        private static int getRestrictedMaxCount(int maxCount, DivinationPhaseState divinationState, CardAbilityData abilityData, int effectIndex) {
            int candidateCount = 0;
            if (XDebug.Verify(abilityData != null && effectIndex >= 0 && effectIndex < abilityData.effects.Length)) {
                foreach (var candidate in divinationState.Candidates) {
                    if (canTarget(abilityData, effectIndex, candidate)) {
                        candidateCount++;
                    }
                }
            }
            return XMath.Min(candidateCount, maxCount);
        }

        /// <summary>
        /// Resolves the ability and its DivinationEffect for the state and derives the selection
        /// limits. It returns null with both limits at 0 when the ability, the effect or either
        /// player can't be found, or when there are no candidates; both callers treat null as
        /// nothing to choose.
        /// </summary>
        public static DivinationEffect GetDivinationEffect(SGame sgame, DivinationPhaseState divinationState, out int minCount, out int maxCount, out CardAbilityData abilityData, out int effectIndex) {
            effectIndex = -1;
            abilityData = CardAbilityDatabase.Instance.GetCardAbilityData(divinationState.abilityGuid);
            if (!XDebug.Verify(abilityData != null)) { minCount = 0; maxCount = 0; return null; }
            DivinationEffect divinationEffect = abilityData.FindEffectAndIndex<DivinationEffect>(out effectIndex);
            if (!XDebug.Verify(effectIndex >= 0 && divinationEffect != null)) { minCount = 0; maxCount = 0; return null; }
            SPlayer actingPlayer = sgame.GetPlayer(divinationState.actingPlayerIndex);
            SPlayer targetPlayer = sgame.GetPlayer(divinationState.targetPlayerIndex);
            if (!XDebug.Verify(actingPlayer != null && targetPlayer != null)) { minCount = 0; maxCount = 0; return null; }
            // Bail if there are no candidates
            if (divinationState.Candidates == null || divinationState.Candidates.Count <= 0) {
                XDebug.Log("DivinationEffect.GetDivinationEffect() no candidates");
                minCount = 0;
                maxCount = 0;
                return null;
            }
            // Default for non-extended Bottom and Shuffle: exactly one card is picked.
            minCount = 1;
            maxCount = 1;
            // Peek allows no selection, so the wheel shows the cards without targeting.
            if (divinationEffect.style == Style.Peek) {
                minCount = 0;
                maxCount = 0;
            } else if (divinationEffect.extended && abilityData.effects[effectIndex].Values != null) {
                SActivationContext ctx = new SActivationContext(sgame, actingPlayer, TriggerSet.None, NullSEntity.Instance, null);
                minCount = abilityData.effects[effectIndex].Values[0].EvaluateInteger(ref ctx);
                maxCount = abilityData.effects[effectIndex].Values[1].EvaluateInteger(ref ctx);
                maxCount = getRestrictedMaxCount(maxCount, divinationState, abilityData, effectIndex);
            }
            return divinationEffect;
        }

        /// <summary>
        /// Does nothing when the presentation is inactive, the game is over or GetDivinationEffect
        /// returns null. Otherwise it blocks animation on each candidate and queues a sequence on
        /// the acting player that builds the wheel on the client. isReload only decides whether
        /// card data is populated when a missing client card is instantiated.
        /// </summary>
        public static void PresentDivinationChoices(SGame sgame, Presentation presentation, DivinationPhaseState divinationState, bool isReload) {
            if (XDebug.Verify(presentation != null && divinationState != null) == false) { return; }
            if (presentation.IsActive) {
                // Block animation locks for the animation duration.
                CardAbilityData abilityData;
                int minCount, maxCount, effectIndex;
                if (sgame.IsGameOver) { return; }
                DivinationEffect effect = GetDivinationEffect(sgame, divinationState, out minCount, out maxCount, out abilityData, out effectIndex);
                if (effect == null) { return; }
                int targetPlayerIndex = -1;
                // The draw zoom start time is used both as each candidate's block length and as
                // the sequence length.
                float lockAnimationLength = GlobalSingleton<GameDatabase>.Instance.uiData.DrawZoomStart;
                // Filled from Candidates now because the sequence lambda that reads it runs later.
                var presentationCards = new DivinationEffect.PresentationCardInfo[divinationState.Candidates.Count];
                for (int i = 0; i < divinationState.Candidates.Count; i++) {
                    SCard card = divinationState.Candidates[i];
                    // We can't do a divination across players at this time, so all cards in the candidates list need to come from the same player.
                    XDebug.Verify(targetPlayerIndex == -1 || targetPlayerIndex == card.owner);
                    // The owner seen last becomes the target player whose library the wheel is
                    // shown against; the Verify above only reports a mix of owners.
                    targetPlayerIndex = card.owner;
                    presentationCards[i] = new PresentationCardInfo(card.Iid, card.owner, card.CardGuid, card.BurnState, card.revealed, card.revealedStealth, card.Flags);
                    presentation.Block(card.Iid, PresentationChannel.All, 0.0f, lockAnimationLength);
                }
                int actingPlayerIndex = divinationState.actingPlayerIndex;
                presentation.Sequence(divinationState.actingPlayerIID, PresentationChannel.All, 0.0f, lockAnimationLength, () => {
                    Player actingPlayer = GameController.GetPlayer(actingPlayerIndex);
                    if (!XDebug.Verify(actingPlayer != null)) { return; }
                    Player targetPlayer = GameController.GetPlayer(targetPlayerIndex);
                    if (!XDebug.Verify(targetPlayer != null)) { return; }
                    var cards = new List<Card>();
                    foreach (PresentationCardInfo info in presentationCards) {
                        bool populateData = !isReload;
                        // Reuses the client card if it already exists; otherwise it is created at
                        // the top of the target library from the snapshot, with its data populated
                        // only when not reloading.
                        var card = GameController.Instance.TryGetObject<Card>(info.Iid);
                        if (card == null) {
                            card = (Card)targetPlayer.Library.InstantiateCardAtTop(info.Iid, info.Guid, info.BurnState, info.Revealed, info.RevealedStealth, info.Flags, CardTracker.TrackedZone.NoChange, true, populateData);
                        }
                        // Inserting at the front reverses candidate order, so candidates A, B, C
                        // reach the wheel as C, B, A.
                        cards.Insert(0, card);
                    }
                    // The decision timer only starts for the out of turn (acting) player
                    if (!actingPlayer.IsCurrentTurn && GameController.Instance.IsTurnTimerActive()) {
                        actingPlayer.SetDecisionTimer((float)ClientController.Instance.GameSettings.OutOfTurnDecisionTimeLimit.TotalSeconds);
                    }

                    // don't need a card wheel for spectators
                    if (actingPlayer.IsUiVisible) {
                        // The shared wheel is cancelled and cleared before it is reconfigured. By
                        // default only the Ok control is offered, and clicking the overlay does
                        // not close the wheel.
                        CardWheel cardWheel = GameController.Instance.CardWheel;
                        cardWheel.Cancel();
                        cardWheel.ClearValues();
                        cardWheel.ControlFlags = CardWheelControlFlags.Ok;
                        cardWheel.OverlayClickCancels = false;
                        // Default for legacy Divination
                        string title = "PickDivination";
                        // With a valid ability guid, the ability's WheelTitle replaces the
                        // default; a missing title only logs a warning and keeps the default.
                        if (divinationState.abilityGuid != GUID.Invalid) {
                            if (!string.IsNullOrEmpty(abilityData.WheelTitle)) {
                                title = abilityData.WheelTitle;
                                // PeekDeck becomes PeekYourDeck when the target is the front
                                // player, otherwise PeekOpponentDeck, and turns the wheel into a
                                // view with no controls that an overlay click closes.
                                if (string.Compare(title, "PeekDeck") == 0) {
                                    title = targetPlayerIndex == GameController.Instance.FrontPlayerIdx ? "PeekYourDeck" : "PeekOpponentDeck";
                                    cardWheel.ControlFlags = CardWheelControlFlags.None;
                                    cardWheel.OverlayClickCancels = true;
                                    cardWheel.TargetingMode = TargetingMode.None;
                                }
                            } else {
                                XDebug.LogWarning("{0}[{1}] is missing WheelTitle", abilityData.name, abilityData.guid);
                            }
                        }
                        cardWheel.SetInstructions(title, divinationState.cardGuid, minCount, maxCount);
                        // This chain runs after the title block, so it sets the final targeting
                        // mode even for a PeekDeck wheel: none for a 0 maximum, single for exactly
                        // 1..1, and toggle otherwise, as for 0..2 or 2..2.
                        if (maxCount == 0) {
                            cardWheel.TargetingMode = TargetingMode.None;
                        } else if (minCount == 1 && maxCount == 1) {
                            cardWheel.TargetingMode = TargetingMode.Single;
                        } else {
                            cardWheel.TargetingMode = TargetingMode.Toggle;
                        }
                        cardWheel.TargetsMax = maxCount;
                        cardWheel.SetLeftRightLabels(null, Localization.Get("LibraryTop"));
                        cardWheel.ControllingPlayer = actingPlayer;
                        // The extended and plain wheels differ in the validator they use and in
                        // which onCardSelected overload handles the close. When the game is not
                        // live, neither attaches a validator or close handlers, so that wheel
                        // sends no choice.
                        if (effect.extended) {
                            // Only need an extended validator for non-replay.
                            if (GameController.Instance.IsLive) {
                                // The error key is the wheel title with "Error" appended and is
                                // shown when an ineligible card is targeted.
                                var validator = new ExtendedValidator(cardWheel, abilityData, effectIndex, minCount, maxCount, title + "Error");
                                // Restore card art on close
                                var candidatesByIid = new Dictionary<IID, SCard>();
                                foreach (var candidateCard in divinationState.Candidates) {
                                    candidatesByIid[candidateCard.Iid] = candidateCard;
                                }
                                foreach (var divinationCard in cards) {
                                    SCard candidateCard = null;
                                    if (!candidatesByIid.TryGetValue(divinationCard.Iid, out candidateCard) || !canTarget(abilityData, effectIndex, candidateCard)) {
                                        divinationCard.RefreshArtMaterial(true);
                                    }
                                }
                                // Declared null first so the lambda can refer to itself. It
                                // unsubscribes on the first close after calling
                                // RefreshArtMaterial(false) on every wheel card.
                                EventHandler<CardWheel.SelectionEventArgs> restoreCardArtOnCloseHandler = null;
                                restoreCardArtOnCloseHandler = (sender, args) => {
                                    cardWheel.OnClose -= restoreCardArtOnCloseHandler;
                                    for (int i = 0; i < cards.Count; i++) {
                                        cards[i].RefreshArtMaterial(false);
                                    }
                                };
                                cardWheel.OnClose += restoreCardArtOnCloseHandler;

                                cardWheel.CanTarget = validator.CanTarget;
                                // while selecting the cards, Okay button validity should look only at the selection count
                                cardWheel.IsOkayValid = () => validator.IsValid;
                                validator.IsValidChanged += (sender, args) => cardWheel.OnOkayValidatorChanged();
                                // Multicast handlers run in subscription order, so the selection
                                // is read and sent before the validator is disposed.
                                cardWheel.OnClose += (sender, args) => effect.onCardSelected(cardWheel, actingPlayer, args, validator);
                                cardWheel.OnClose += (sender, args) => validator.Dispose();
                            }
                        } else {
                            if (GameController.Instance.IsLive) {
                                // Only need a validator for non-replay.
                                var validator = new SelectionCountValidator(cardWheel, minCount, maxCount);
                                // while selecting the cards, Okay button validity should look only at the selection count
                                cardWheel.IsOkayValid = () => validator.IsValid;
                                validator.IsValidChanged += (sender, args) => cardWheel.OnOkayValidatorChanged();
                                cardWheel.OnClose += (sender, args) => effect.onCardSelected(cardWheel, actingPlayer, args);
                                cardWheel.OnClose += (sender, args) => validator.Dispose();
                            }
                        }
                        cardWheel.Show(CardWheelType.Divination, targetPlayer.Library, cards, (cc) => false, true);
                    }
                });
            }
        }
        /// <summary>Will either check the targets or perform the action</summary>
        /// <returns>The activation result; its Error is set on failure.</returns>
        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform) {
            // With no game, or a game that is over, it reports GameOver before looking at any
            // target.
            if (context.sgame == null || context.sgame.IsGameOver) { return new ActivationResult(ActivationResultType.GameOver, null); }
            // Starts as NoTargets, so an empty target list yields NoTargets. Stealth data is
            // initialised before any target is checked.
            ActivationResult result = new ActivationResult(ActivationResultType.NoTargets, null);
            InitializeActivationResultStealth(ref result, context.sactor, ability);
            foreach (ISEntity target in context.GetTargets()) {
                // A library target is resolved to its owning player; any other entity type is an
                // error.
                SPlayer targetSplayer = target as SPlayer;
                if (targetSplayer == null) {
                    SLibrary targetSlibrary = target as SLibrary;
                    if (targetSlibrary != null) {
                        targetSplayer = targetSlibrary.SPlayer;
                    }
                    if (targetSplayer == null) {
                        return new ActivationResult(ActivationResultType.Error, "simulate DivinationEffect: invalid target splayer");
                    }
                }
                SPlayer actingSPlayer = context.ActingPlayer;
                if (actingSPlayer == null) {
                    return new ActivationResult(ActivationResultType.Error, "simulate DivinationEffect: invalid acting splayer");
                }
                // Target checks stop at the first valid target.
                if (!perform) { return new ActivationResult(ActivationResultType.Success, null); }
                // The value at this effect index is the number of cards to look at, clamped to the
                // library size. A value of 5 against a 3-card library gives 3; a negative value
                // gives 0, which returns NoTargets.
                int count = ability.Values[effectIndex].EvaluateInteger(ref context);
                count = XMath.Clamp(count, 0, targetSplayer.library.Count);
                if (count == 0) { return new ActivationResult(ActivationResultType.NoTargets, null); }

                // Reveal this stealth card
                TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget, null, perform);
                // The state records only the count. ActivatePhaseState later requires it to be
                // pending with no candidates before it draws the cards.
                GamePhaseT divinationPhase = this.andDraw ? GamePhaseT.DivinationAndDraw : GamePhaseT.Divination;
                DivinationPhaseState divinationState = new DivinationPhaseState(context.sgame.GenerateIID(), divinationPhase, actingSPlayer, targetSplayer, ability.CardGuid, ability.Data.guid, count);
                context.sgame.PushPhaseState(divinationState);
                result.NoTargets = false;
                result.Success = true;
            }
            return result;
        }
        /// <summary>
        /// Closes a plain wheel. A hard close cancels the decision timer and empties the wheel
        /// without sending anything. For Bottom and Shuffle, a wheel holding a single card sends
        /// that card whatever the selection, and an Ok close sends the first selected card. Any
        /// other close, and every Peek wheel, sends a null card.
        /// </summary>
        private void onCardSelected(CardWheel cardWheel, Player player, CardWheel.SelectionEventArgs args) {
            if ((args.SelectionControlFlags & CardWheelControlFlags.HardClose) > 0) {
                player.CancelDecisionTimer();
                cardWheel.RemoveAll(CardState.None, true, true);
                return;
            }
            Card topCard = null;
            if (this.style != Style.Peek) {
                if (cardWheel.Cards.Count() == 1) {
                    topCard = cardWheel.Cards.First();
                } else if (args.SelectionControlFlags == CardWheelControlFlags.Ok) {
                    topCard = cardWheel.SelectedCardFirst;
                }
            }
            cardWheel.RemoveAll(CardState.None, true, true); // Causes immediate removal of cards from CardWheel
            GameAction action = GameAction.BuildDivinationChoice(player, topCard);
            GamePerformer.Instance.Perform(player, action);
        }

        /// <summary>
        /// Extended variant. When the wheel holds no more cards than the minimum, every card is
        /// sent whatever the selection, which matches takesAllCandidates in
        /// ApplyDivinationChoiceAction. On Ok, the selected cards are sent in the order
        /// SelectedCards yields them, up to SelectionMax, skipping nulls and duplicates. Any other
        /// close sends an empty list.
        /// </summary>
        private void onCardSelected(CardWheel cardWheel, Player player, CardWheel.SelectionEventArgs args, ExtendedValidator validator) {
            if ((args.SelectionControlFlags & CardWheelControlFlags.HardClose) > 0) {
                player.CancelDecisionTimer();
                cardWheel.RemoveAll(CardState.None, true, true);
                return;
            }
            var choices = new List<Card>();
            if (cardWheel.Cards.Count() <= validator.SelectionMin) {
                // All cards must be brought to the zone
                choices.AddRange(cardWheel.Cards);
            } else if (args.SelectionControlFlags == CardWheelControlFlags.Ok) {
                int count = 0;
                foreach (var card in cardWheel.SelectedCards) {
                    if (count >= validator.SelectionMax) {
                        break;
                    }
                    if (card != null) {
                        if (XDebug.Verify(choices.Find((cc) => cc == card) == null)) {
                            choices.Add(card);
                            count++;
                        }
                    }
                }
            }
            cardWheel.RemoveAll(CardState.None, true, true); // Causes immediate removal of cards from CardWheel
            GameAction action = GameAction.BuildDivinationChoice(player, choices);
            GamePerformer.Instance.Perform(player, action);
        }

        /// <summary>
        /// Applies a choice to the simulation and returns null on success or an error message, in
        /// which case the phase state is not popped. It checks the phase, the state type, that the
        /// actor exists and is the state's acting player, and the turn rule through GameSimulator.
        /// </summary>
        public static string ApplyDivinationChoiceAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction) {
            if (presentation.IsActive) { presentation.DebugDesc = "ApplyDivinationChoiceAction"; }
            if (sgame.GamePhase != GamePhaseT.Divination && sgame.GamePhase != GamePhaseT.DivinationAndDraw) {
                return string.Format("DivinationChoice action not allowed in GamePhase {0}.", sgame.GamePhase);
            }
            PhaseState currentPhaseState = sgame.CurrentPhaseState;
            if (currentPhaseState == null) { return "PhaseStates is null or empty."; }
            DivinationPhaseState divinationState = currentPhaseState as DivinationPhaseState;
            if (divinationState == null) { return "Expected divination state."; }
            if (sgame.GetEntity(action.actor.iid) == null) { return "invalid DivinationChoice action: invalid actor"; }
            if (action.actor.iid != divinationState.actingPlayerIID) { return "invalid DivinationChoice action: actor doesn't match divination state"; }
            SPlayer actingSplayer = GameSimulator.GetActingPlayerAndCheckTurn(sgame, action);
            if (actingSplayer == null) { return "invalid DivinationChoice action: invalid acting player"; }
            // The target player is the owner of the first candidate, not the state's stored target
            // index.
            SPlayer targetSplayer = sgame.players[divinationState.Candidates[0].owner];
            if (targetSplayer == null) { return "invalid target player"; }

            // Check the ability data
            CardAbilityData abilityData = CardAbilityDatabase.Instance.GetCardAbilityData(divinationState.abilityGuid);
            if (!XDebug.Verify(abilityData != null)) { return "invalid ability guid in state"; }
            // Resolved here because the tag checks need the ability data and effect index;
            // GetDivinationEffect below supplies the limits.
            int effectIndex = -1;
            DivinationEffect divinationEffect = abilityData.FindEffectAndIndex<DivinationEffect>(out effectIndex);
            if (!XDebug.Verify(effectIndex >= 0 && divinationEffect != null)) { return "couldn't find divination effect index"; }

            int candidatesCount = divinationState.Candidates != null ? divinationState.Candidates.Count : 0;
            int minCount, maxCount, restrictedEffectIndex;
            CardAbilityData restrictedAbilityData;
            if (GetDivinationEffect(sgame, divinationState, out minCount, out maxCount, out restrictedAbilityData, out restrictedEffectIndex) == null) { return "invalid DivinationChoice action: no divination choices"; }
            // When every candidate must be chosen, the whole candidate list is taken regardless of restrictions.
            bool takesAllCandidates = candidatesCount <= minCount;
            // For Bottom and Shuffle, an action may carry at most maxCount targets unless all
            // candidates are taken; Peek ignores targets. Example: with 1..1 limits and 3
            // candidates, a 2-target action is rejected, but with a single candidate
            // takesAllCandidates is true (1 <= 1) and the check is skipped.
            int requestedTargetCount = action.targets != null ? action.targets.Length : 0;
            if (divinationEffect.style != Style.Peek && !takesAllCandidates && requestedTargetCount > maxCount) {
                return "invalid DivinationChoice action: too many targets";
            }
            // Number of cards that go on top: every candidate for Peek, otherwise the action's
            // targets.
            int topCount = divinationEffect.style == Style.Peek ? candidatesCount : action.TargetCount;
            float completionInterval = 0f;
            float dropIntoZoneInterval = 0f;
            float lockAnimationLength = 0f;
            float postCleanupLockAnimationLength = 0f;
            // All timings stay 0 when there is no active presentation.
            if (presentation.IsActive) {
                currentPhaseState.PresentPreEndPhaseState(presentation);
                // On the presentation side, the card wheel is cleaned up first.
                // Then proceed with the library shuffle/top/bottom logic.
                completionInterval = GameDatabase.UiData.WheelToLibraryTime;
                dropIntoZoneInterval = GameController.Instance.CardWheel.AnimateBetweenCardDelay;
                lockAnimationLength = topCount * dropIntoZoneInterval;  // the amount of time spent by each client handling presentation of dropping the top count cards into library.
                // Example: 4 candidates, 0.2 between drops and a completion of 0.5 give 3 × 0.2 +
                // 0.5 = 1.1, and each candidate is blocked for 0.1 longer than that.
                postCleanupLockAnimationLength = XMath.Max(0, candidatesCount - 1) * dropIntoZoneInterval + completionInterval;
                foreach (SCard card in divinationState.Candidates) {
                    presentation.Block(card.Iid, PresentationChannel.All, 0.0f, postCleanupLockAnimationLength + 0.1f);
                }
                int actingPlayerIndex = actingSplayer.Index;
                // On the acting player's client, a visible wheel still controlled by that player
                // is emptied and hard-closed.
                presentation.Sequence(actingSplayer.Iid, PresentationChannel.All, 0.0f, dropIntoZoneInterval, () => {
                    if (GameController.GetPlayer(actingPlayerIndex).IsUiVisible) {
                        CardWheel cardWheel = GameController.Instance.CardWheel;
                        if (XDebug.Verify(cardWheel != null) && cardWheel.ControllingPlayer.Index == actingPlayerIndex) {
                            cardWheel.RemoveAll(CardState.None, true, true);
                            cardWheel.HardClose();
                        }
                    }
                });
            } // if (presentation.IsActive)

            // Each branch removes the cards it places from Candidates and stops with an error on a
            // card owned by another player.
            switch (divinationEffect.style) {
                case Style.Peek:
                    // Walks the candidates from last to first while index counts up, so the first
                    // candidate is placed last. Candidates A, B, C are placed C, B, A, leaving A
                    // on top as it was before.
                    for (int i = divinationState.Candidates.Count - 1, index = 0; i >= 0; --i, ++index) {
                        SCard candidateCard = divinationState.Candidates[i];
                        if (candidateCard == null || candidateCard.owner != targetSplayer.Index) { return "unexpected target player"; }
                        divinationState.Candidates.RemoveAt(i);
                        drawOrPutOnLibrary(sgame, presentation, actingSplayer, targetSplayer, candidateCard, index, dropIntoZoneInterval, completionInterval);
                    }
                    break;
                case Style.Bottom:
                    if (action.targets != null) {
                        for (int i = 0; i < action.targets.Length; ++i) {
                            // Chosen cards are found by Iid and placed on top (or in hand) in
                            // action order, with i setting each animation delay.
                            int cardIndex = divinationState.Candidates.FindIndex(x => x.iid == action.targets[i].iid);
                            if (cardIndex == -1) { return "invalid DivinationChoice action: failed to find target in candidates"; }
                            SCard candidateCard = divinationState.Candidates[cardIndex];
                            if (candidateCard == null || candidateCard.owner != targetSplayer.Index) { return "unexpected target player"; }
                            // With extended limits, a card without the target tags is rejected
                            // unless every candidate is being taken.
                            if (divinationEffect.extended && !takesAllCandidates && !canTarget(abilityData, effectIndex, candidateCard)) { return "invalid DivinationChoice action: target not allowed"; }
                            divinationState.Candidates.RemoveAt(cardIndex);
                            drawOrPutOnLibrary(sgame, presentation, actingSplayer, targetSplayer, candidateCard, i, dropIntoZoneInterval, completionInterval);
                        }
                    }
                    // The leftovers are shuffled with the game's rng before going to the bottom
                    // one by one.
                    Algorithm.Shuffle(divinationState.Candidates, sgame.rng, 0, -1);
                    for (int i = 0; i < divinationState.Candidates.Count; ++i) {
                        SCard candidateCard = divinationState.Candidates[i];
                        if (candidateCard.owner != targetSplayer.Index) { return "unexpected target player"; }
                        // If more than one card goes to the bottom, their order is unknown. So reveal them to nobody.
                        if (divinationState.Candidates.Count > 1) { candidateCard.revealed = 0; }
                        // Bottom animations start after the lockAnimationLength reserved for the
                        // top cards. With 2 top cards and 0.2 between drops, bottom card i starts
                        // at 0.4 + i × 0.2.
                        targetSplayer.library.AddCardToBottom(candidateCard);
                        sgame.RemoveEntity(candidateCard.Iid); // This will make candidateCard unavailable after SendCardToBottom/DeckShuffled operations queue up; that's OK as we don't expect to need it anymore.
                        Library.SendCardToBottom(presentation, targetSplayer, candidateCard, lockAnimationLength + i * dropIntoZoneInterval, completionInterval);
                    }
                    break;
                case Style.Shuffle:
                    // Chosen cards are held back until the rest have been shuffled in; adding them
                    // afterwards puts them above the shuffled cards.
                    var cardsToReloadAtTop = new List<SCard>();
                    if (action.targets != null) {
                        for (int i = 0; i < action.targets.Length; ++i) {
                            int cardIndex = divinationState.Candidates.FindIndex(x => x.iid == action.targets[i].iid);
                            if (cardIndex == -1) { return "invalid DivinationChoice action: failed to find target in candidates"; }
                            SCard candidateCard = divinationState.Candidates[cardIndex];
                            if (candidateCard == null || candidateCard.owner != targetSplayer.Index) { return "unexpected target player"; }
                            if (divinationEffect.extended && !takesAllCandidates && !canTarget(abilityData, effectIndex, candidateCard)) { return "invalid DivinationChoice action: target not allowed"; }
                            divinationState.Candidates.RemoveAt(cardIndex);
                            cardsToReloadAtTop.Add(candidateCard);
                        }
                    }
                    // If there will be unknown cards left in the library after ending this game state, then hide the cards in the candidates list.
                    bool hasRemainingUnknownCards = divinationState.Candidates.Count > 1 || targetSplayer.library.Count > 0;
                    for (int i = 0; i < divinationState.Candidates.Count; ++i) {
                        SCard candidateCard = divinationState.Candidates[i];
                        if (candidateCard.owner != targetSplayer.Index) { return "unexpected target player"; }
                        // Example: a single leftover with an empty library keeps its reveal state,
                        // because its position is then known.
                        if (hasRemainingUnknownCards) { candidateCard.revealed = 0; }
                        targetSplayer.library.AddCardShuffled(sgame.rng, candidateCard);
                        sgame.RemoveEntity(candidateCard.Iid); // This will make candidateCard unavailable after SendCardToBottom/DeckShuffled operations queue up; that's OK as we don't expect to need it anymore.
                        Library.SendCardToDeckShuffled(presentation, targetSplayer, candidateCard, lockAnimationLength + i * dropIntoZoneInterval, completionInterval);
                    }
                    // Index i restarts at 0, so the top-card delays begin at once while the
                    // shuffle animations start after lockAnimationLength.
                    for (int i = 0; i < cardsToReloadAtTop.Count; ++i) {
                        SCard candidateCard = cardsToReloadAtTop[i];
                        drawOrPutOnLibrary(sgame, presentation, actingSplayer, targetSplayer, candidateCard, i, dropIntoZoneInterval, completionInterval);
                    }
                    break;
                default:
                    XDebug.LogWarning("Unhandled divination style");
                    break;
            }

            // Update UI for knowledge of target library
            Library.PresentKnownList(presentation, targetSplayer, postCleanupLockAnimationLength);
            if (presentation.IsActive) {
                Player player = GameController.GetPlayer(actingSplayer.Index);
                if (XDebug.Verify(player != null)) {
                    player.CancelDecisionTimer();
                }
            }
            // Popped only after every candidate has been placed; the error returns above skip it.
            sgame.PopPhaseState();
            return null;
        }
        /// <summary>
        /// Places one chosen candidate. In the DivinationAndDraw phase it fires the Draw trigger
        /// for the target player, reveals the card to the acting player's team, adds it to the
        /// target's hand and fires AddCardToHand for the card. Otherwise it reveals the card, puts
        /// it on top of the target library with its revealed bits, and removes it from the game's
        /// entities. Presentation is delayed by index × animInterval; without an active
        /// presentation, a game that populates on reload only records the card's new zone.
        /// </summary>
        private static void drawOrPutOnLibrary(SGame sgame, Presentation presentation, SPlayer actingSplayer, SPlayer targetSplayer, SCard scard, int index, float animInterval, float animLength) {
            if (sgame.GamePhase == GamePhaseT.DivinationAndDraw) {
                SAbilities.TriggerAbilities(new SActivationContext(sgame, targetSplayer, (TriggerSet)Trigger.Draw, scard, null));
                scard.RevealCardFaceAndStealthToTeam(sgame, actingSplayer.Index);
                targetSplayer.AddCardToHand(scard, -1);
                SAbilities.TriggerAbilities(new SActivationContext(sgame, scard, (TriggerSet)Trigger.AddCardToHand, NullSEntity.Instance, null));
                if (presentation.IsActive) {
                    var player = GameController.GetPlayer(targetSplayer.GetPlayerIdx(sgame));
                    // Read after the reveal, so the hand presentation uses the updated reveal
                    // state.
                    uint revealed = scard.revealed;
                    uint revealedStealth = scard.revealedStealth;
                    if (XDebug.Verify(player != null)) {
                        player.Hand.PresentDrawCardFromWheel(scard.Iid, revealed, revealedStealth, presentation, index * animInterval);
                    }
                } else if (sgame.IsPopulateOnReload) {
                    GameController.TrackCard(scard.owner, targetSplayer.Index, scard.Iid, scard.CardGuid, scard.BurnState, scard.Flags, scard.revealedStealth, CardTracker.TrackedZone.Hand);
                }
            } else {
                scard.RevealCardFaceAndStealthToTeam(sgame, actingSplayer.Index);
                targetSplayer.library.AddCardToTop(scard, scard.revealed, 0);
                sgame.RemoveEntity(scard.iid); // Remove locally from the SGame instance while presentation moves it for the client
                if (presentation.IsActive) {
                    Library.SendCardToTop(presentation, targetSplayer, scard, index * animInterval, animLength);
                } else if (sgame.IsPopulateOnReload) {
                    GameController.TrackCard(scard.owner, targetSplayer.Index, scard.Iid, scard.CardGuid, scard.BurnState, scard.Flags, scard.revealedStealth, CardTracker.TrackedZone.Library);
                }
            }
        }
        /// <summary>
        /// Performing the effect validates the targets and pushes one divination state per valid
        /// target.
        /// </summary>
        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex) {
            return InternalActivate(ref context, ability, effectIndex, true);
        }
        // Construct a copy of the divination state's deck cards that is safe to mutate in a server game context.
        public static string ActivatePhaseState(SGame sgame) {
            if (sgame.GamePhase != GamePhaseT.Divination && sgame.GamePhase != GamePhaseT.DivinationAndDraw) { return "Expected game phase to be Divination or DivinationAndDraw"; }
            DivinationPhaseState divinationState = sgame.CurrentPhaseState as DivinationPhaseState;
            if (divinationState == null) { return "Null DivinationPhaseState"; }
            if(!divinationState.Pending) { return "Expected DivinationPhaseState to be pending"; }
            SPlayer actingSplayer = sgame.GetPlayer(divinationState.actingPlayerIndex);
            if (actingSplayer == null || actingSplayer.Iid != divinationState.actingPlayerIID) { return "Unable to get acting player"; }
            SPlayer targetSplayer = sgame.GetPlayer(divinationState.targetPlayerIndex);
            if (targetSplayer == null || targetSplayer.Iid != divinationState.targetPlayerIID) { return "Unable to get target player"; }
            if (divinationState.Candidates != null && divinationState.Candidates.Count > 0) { return "Expected null or empty candidates"; }
            if (divinationState.count < 0) { return "Expected count >= 0"; }
            // Cleared before drawing, so a second call fails the pending check instead of filling
            // the state twice.
            divinationState.Pending = false;
            divinationState.Candidates = new List<SCard>(divinationState.count);
            // Stops early when the library runs out: a count of 3 against a 2-card library yields
            // 2 candidates.
            for (int index = 0; index < divinationState.count && targetSplayer.library.Count > 0; index++) {
                SLibCard slibCard = targetSplayer.library.Draw();
                // Abilities remembered for the library card are recalled and forgotten, then
                // attached to the new SCard so they stay with the card outside the library.
                var slibAbilities = targetSplayer.library.Recall(slibCard.iid);
                targetSplayer.library.Forget(slibCard.iid);
                bool nonOmniscient = sgame.IsNonOmniscient; // nonOmniscient for the game
                var scard = new SCard(sgame, slibCard.iid, slibCard.Guid, targetSplayer.index, TargetZone.Library, slibCard.Flags, nonOmniscient, true);
                scard.AddPersistOutOfPlayAbilities(slibAbilities);
                // Only the acting player's team learns the faces; the burn state is copied over
                // from the library card.
                scard.RevealCardFaceAndStealthToTeam(sgame, actingSplayer.index);
                scard.BurnState = slibCard.BurnState;
                divinationState.Candidates.Add(scard);
            }
            // When nothing was drawn, for example with a count of 0 or an empty library, the state
            // is cancelled instead of presenting an empty wheel, and no error is returned.
            if (divinationState.Candidates.Count <= 0) {
                divinationState.Cancel(sgame);
                return null;
            }
            // Presented through a presentation built and disposed here, with isReload false.
            if (sgame.IsPresentation) {
                using (var presentation = Presentation.Build(sgame, "DivinationEffect.InternalActivate")) {
                    divinationState.Present(sgame, presentation, false);
                }
            }
            return null;
        }

        /// <summary>
        /// Validator for extended wheels. It counts selections from the wheel's SelectionChanged
        /// events and raises IsValidChanged only when the count moves into or out of
        /// SelectionMin..SelectionMax. CanTarget approves a card with null or rejects it with the
        /// localized ErrorKey text. Dispose must run when the wheel closes, so the validator
        /// unsubscribes from the wheel and drops its IsValidChanged listeners.
        /// </summary>
        private class ExtendedValidator : IDisposable {
            public readonly CardAbilityData AbilityData;
            public readonly int EffectIndex;
            public readonly int SelectionMin;
            public readonly int SelectionMax;
            public readonly string ErrorKey;
            private readonly CardWheel cardWheel;

            /// <summary>
            /// Kept up to date from add and remove events. On Reset or any other change type, it is
            /// copied from the wheel's selected count.
            /// </summary>
            public int SelectionCount { get; private set; }

            public event EventHandler IsValidChanged;

            public bool IsValid {
                get {
                    return SelectionCount >= SelectionMin && SelectionCount <= SelectionMax;
                }
            }

            public bool CanAdd {
                get {
                    return SelectionCount < SelectionMax;
                }
            }

            public bool CanRemove {
                get {
                    return SelectionCount > SelectionMin;
                }
            }

            public string CanTarget(Card card) {
                // Looks up the simulation card by the client card's Iid in the live game.
                var scard = GameController.Instance.SGame.GetEntity<SCard>(card.Iid);
                if (canTarget(AbilityData, EffectIndex, scard)) {
                    return null;
                } else {
                    return Localization.Get(ErrorKey);
                }
            }

            public ExtendedValidator(CardWheel cardWheel, CardAbilityData abilityData, int effectIndex, int selectionMin, int selectionMax, string errorKey) {
                this.cardWheel = cardWheel;
                this.AbilityData = abilityData;
                this.EffectIndex = effectIndex;
                this.SelectionMin = selectionMin;
                this.SelectionMax = selectionMax;
                this.ErrorKey = errorKey;
                cardWheel.SelectionChanged += OnSelectionChanged;
            }

            public void Dispose() {
                cardWheel.SelectionChanged -= OnSelectionChanged;
                IsValidChanged = null;
            }

            /// <summary>
            /// Example with limits 1..2: the first add moves the count from 0 to 1 and flips it to
            /// valid, raising the event. A second add keeps it valid with no event. A third add
            /// makes it invalid and raises the event again. A remove at 0 is only reported by
            /// Verify and leaves the count at 0.
            /// </summary>
            private void OnSelectionChanged(object sender, CardWheelSelectionChangedArgs args) {
                bool wasValid = IsValid;
                switch (args.ChangeType) {
                    case CardWheelSelectionChangedType.Add:
                        SelectionCount++;
                        break;
                    case CardWheelSelectionChangedType.Remove:
                        if (XDebug.Verify(SelectionCount > 0)) {
                            SelectionCount--;
                        }
                        break;
                    case CardWheelSelectionChangedType.Reset:
                        SelectionCount = cardWheel.SelectedCardCount;
                        break;
                    default:
                        SelectionCount = cardWheel.SelectedCardCount;
                        break;
                }
                if (IsValid != wasValid) {
                    OnIsValidChanged();
                }
            }

            protected void OnIsValidChanged() {
                IsValidChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
