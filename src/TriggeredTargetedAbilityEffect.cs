/*
 * Resolves a card effect that fires a secondary ability of the same actor, and runs that ability's
 * targeting flow in both the simulation and the client view. Activate checks the game, finds the
 * secondary ability by the effect's secondaryAbility GUID and tests its activation condition. It
 * then either resolves the ability at once, when the target is implied or unique, or pushes an
 * ActivateTargetedAbilityPhaseState onto the game. ActivatePhaseState and
 * PresentTriggeredTargeting later reveal candidates and open battle-mat targeting or a card wheel
 * over hand, graveyard or library. The player's choice comes back as an activate-triggered-ability
 * game action, which ApplyAction checks against the pending phase state, resolves, and then pops
 * the state. A value store filled at trigger time travels with the phase state, so later condition
 * checks and filters see the same values.
 */
using System;
using System.Collections.Generic;
using BrisaTec;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Card effect whose own targets are only the player set below; the real targets belong to the
    /// secondary ability it fires, and choosing them may span several game actions through a pushed
    /// phase state.
    /// </summary>
    public class TriggeredTargetedAbilityEffect : CardEffect
    {
        /// <summary>
        /// The effect itself only reports the preset that allows any player; which entities the
        /// fired ability may hit comes from that ability's own targetFlags, read in
        /// defaultActivateTriggeredTargetedAbility and the presentation code.
        /// </summary>
        public override TargetFlagSet ValidTargetFlags
        {
            get { return TargetFlagPreset.AnyPlayer; }
        }
        /// <summary>
        /// Always passes perform = true, so a successful call either resolves the secondary ability
        /// or leaves a pending phase state on the game.
        /// </summary>
        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            return InternalActivate(ref context, ability, effectIndex, true);
        }
        /// <summary>
        /// Runs the checks in a fixed order: game state, acting player, actor, ability lookup,
        /// activation condition. Only after all pass does it change state. With perform false it
        /// stops after the condition check and reports Success without touching the game.
        /// </summary>
        private ActivationResult InternalActivate(
          ref SActivationContext context,
          SCardAbility ability,
          int effectIndex,
          bool perform)
        {
            // A null or finished game yields GameOver rather than Error, so callers can tell a
            // normal end of play from a broken setup.
            if (context.sgame == null || context.sgame.IsGameOver) {
                return new ActivationResult(ActivationResultType.GameOver, null);
            }

            // The acting player owns any later targeting choice and any reveals; every path below
            // needs it.
            SPlayer actingSplayer = context.ActingPlayer;
            if (actingSplayer == null)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate TriggeredTargetedAbilityEffect: invalid acting splayer");
            }
            ISEntity sactor = context.sactor;
            // The actor must carry a card, because the secondary ability is looked up in that
            // card's ability list.
            if (sactor == null || !sactor.HasCard)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate TriggeredTargetedAbilityEffect: invalid actor");
            }

            // A negative result means the effect names no valid GUID, or the actor has no ability
            // with that GUID; either way nothing is fired.
            int triggeredAbilityIndex = getTriggeredAbilityIndex(sactor, ability, effectIndex);
            if (triggeredAbilityIndex < 0)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate TriggeredTargetedAbilityEffect: invalid triggered ability index");
            }

            // The index from getTriggeredAbilityIndex was computed against this same CardData, so
            // it addresses this array directly.
            SCardAbility[] abilities = sactor.Abilities.GetAbilities(sactor.CardData);
            SCardAbility triggeredAbility = abilities[triggeredAbilityIndex];
            if (!XDebug.Verify(triggeredAbility != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 53))
            {
                return new ActivationResult(ActivationResultType.Error, "simulate TriggeredTargetedAbilityEffect: invalid triggered ability");
            }

            // The secondary ability's activation condition is tested in the triggering context,
            // before any target is known. Failing it gives Fizzled, which is a normal outcome and
            // not an error.
            if (!CardAbilityData.EvaluateConditionEval(triggeredAbility.Data.activationConditionEval, ref context))
            {
                return new ActivationResult(ActivationResultType.Fizzled, null);
            }
            // The dry-run path ends here, after every check that could fail but before values are
            // stored or phase state is pushed.
            if (!perform) {
                return new ActivationResult(ActivationResultType.Success, null);
            }

            // Check conditions and store values at trigger to be used during callbacks.
            IEval<long> triggeredWithValueEval = null;
            // The value expression is taken first from the triggering effect's own Values entry at
            // effectIndex. It falls back to the ability-level Values at the same index when the
            // first lookup gives nothing.
            AbilityValue[] abilityValues = ability.Data.effects[effectIndex]?.Values;
            if (abilityValues != null && effectIndex < abilityValues.Length)
            {
                triggeredWithValueEval = abilityValues[effectIndex].EvalLong;
            }
            if (triggeredWithValueEval == null)
            {
                triggeredWithValueEval = ability.Values[effectIndex].EvalLong;
            }

            // The store stays null when no expression exists. The evaluation runs through a
            // context wrapped around the fresh store, and its long result is discarded: only what
            // the expression writes into the store is kept.
            IDictionary<string, object> valueStore = null;
            if (triggeredWithValueEval != null) {
                valueStore = EvalValueStore.Create();
                var context2 = new SActivationContext(context, valueStore);
                triggeredWithValueEval.Evaluate(ref context2);
            }

            ActivationResult immediateActivationResult;
            // A true return means the activation was settled here, resolved at once or ended with
            // NoTargets, and that result is returned as is. A false return means a player must
            // choose, so the code below defers the choice.
            if (defaultActivateTriggeredTargetedAbility(ref context, valueStore, actingSplayer, sactor, triggeredAbilityIndex, out immediateActivationResult)) {
                return immediateActivationResult;
            }

            // Targeting needed, store as a pending phase state for responding to EndTurn late trigger.
            // Generate iid here to match Setting.GameTrigger simulation.
            // To simulate, cache the actor and ability index as well.
            ActivateTargetedAbilityPhaseState phaseState = new ActivateTargetedAbilityPhaseState(
                context.sgame.GenerateIID(),
                context.sgame,
                actingSplayer,
                context.sactor,
                abilities[triggeredAbilityIndex]);

            // The trigger-time values are copied into the phase state's own store. The deferred
            // filters, ActivatePhaseState and ApplyAction all read phaseState.ValueStore rather
            // than this local dictionary.
            if (valueStore != null) {
                foreach(var pair in valueStore) {
                    phaseState.ValueStore.Add(pair.Key, pair.Value);
                }
            }
            // Success here means only that the choice is pending; the secondary ability itself
            // resolves later, when ApplyAction receives the player's action for this phase state.
            context.sgame.PushPhaseState(phaseState);
            
            // Both outcomes (resolved now, or pushed for later) report Success to the parent
            // trigger.
            return new ActivationResult(ActivationResultType.Success, null);

        }

        /// <summary>
        /// Resolves the effect's secondaryAbility GUID to a position in the actor's ability list.
        /// It returns -1 when the GUID is invalid, and otherwise whatever GetFirstAbilityWithGuid
        /// finds, so a missing ability is left for the caller's negative check.
        /// </summary>
        private static int getTriggeredAbilityIndex(ISEntity sactor, SCardAbility triggeringAbility, int effectIndex) {
            GUID triggeredAbilityGuid = triggeringAbility.Data.effects[effectIndex].secondaryAbility;
            if (!XDebug.Verify(triggeredAbilityGuid != GUID.Invalid, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 115))
            {
                return -1;
            }

            return sactor.Abilities.GetFirstAbilityWithGuid(sactor.CardData, triggeredAbilityGuid);
        }

        /// <summary>
        /// Decides whether the secondary ability can resolve without asking anyone. immediateTarget
        /// stays null whenever a choice is needed. A declinable ("May") ability never resolves
        /// here, so the player always gets the chance to decline. Returns true with a final result,
        /// or false with a placeholder Success that InternalActivate ignores.
        /// </summary>
        private bool defaultActivateTriggeredTargetedAbility(
            ref SActivationContext context, 
            IDictionary<string, object> valueStore, 
            SPlayer actingSplayer, 
            ISEntity sactor, 
            int triggeredAbilityIndex, 
            out ActivationResult result) {

            // Repeats the caller's card check, because this method also indexes the card's ability
            // list on its own.
            if (!XDebug.Verify(sactor.HasCard, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 128)) {
                result = new ActivationResult(ActivationResultType.Error, "defaultActivateTriggeredTargetedAbility - actor missing card");
                return false;
            }

            // The same list and index that InternalActivate used, so triggeredAbility is the
            // ability whose condition already passed.
            SCardAbility[] abilities = sactor.Abilities.GetAbilities(sactor.CardData);
            SCardAbility triggeredAbility = abilities[triggeredAbilityIndex];
            CardAbilityData triggeredAbilityData = triggeredAbility.Data;

            ISEntity immediateTarget = null;
            // An ability with no target flags needs no target. NullSEntity lets it resolve at once
            // as if a target had been chosen, unless it can be declined.
            if (triggeredAbilityData.targetFlags == TargetFlagPreset.None) {
                if (!triggeredAbilityData.CanDeclineActivation) {
                    // None targeting can perform activation immediately.
                    immediateTarget = NullSEntity.Instance;
                }
            } else if (triggeredAbilityData.targetFlags.TargetsEffectController ||
                ((triggeredAbilityData.targetFlags == (TargetFlagPreset.Owner | TargetFlag.Player)) ||
                context.sgame.SinglularEnemy && triggeredAbilityData.targetFlags == (TargetFlagPreset.Friendly | TargetFlag.Player))) {

                // Covers abilities aimed at the acting side: the effect controller, the owning
                // player, or the friendly player when the game has a single enemy
                // (SinglularEnemy). In these cases the only valid target is the acting player.
                if (!triggeredAbilityData.CanDeclineActivation) {
                    // Immediately targeting acting player, who must be activated ability causer to be current player.
                    immediateTarget = actingSplayer;
                }
            } else if (triggeredAbilityData.targetFlags.TargetsOpposingPlayer ||
                ((triggeredAbilityData.targetFlags == (TargetFlagPreset.Opponent | TargetFlag.Player)) ||
                context.sgame.SinglularEnemy && triggeredAbilityData.targetFlags == (TargetFlagPreset.Enemy | TargetFlag.Player))) {

                // Mirror of the self case: the opposing player, the opponent player, or the enemy
                // player with a single enemy. The target is the player opposite the acting
                // player's index.
                if (!triggeredAbilityData.CanDeclineActivation) {
                    // Immediately targeting opposing player.
                    immediateTarget = context.sgame.GetOppositePlayer(actingSplayer.Index);
                }
            } else if (triggeredAbilityData.targetFlags.TargetsActivator) {
                // An ability that targets its activator resolves on the actor itself.
                if (!triggeredAbilityData.CanDeclineActivation) {
                    // Immediately targeting the activator.
                    immediateTarget = context.sactor;
                }
            } else {
                // Verify enough targets available before opening targeting.
                bool foundTarget = false;
                // Counts the real targets to find a unique one. With one candidate,
                // immediateTarget is set and kept. With two, the second pass finds it non-null,
                // clears it as ambiguous and breaks, leaving foundTarget true. With none,
                // foundTarget stays false.
                var possibleTargets = context.sgame.GetTargets(actingSplayer, sactor, abilities[triggeredAbilityIndex], triggeredAbilityIndex, valueStore);
                if (possibleTargets != null) {
                    foreach (var target in possibleTargets) {
                        if (immediateTarget != null) {
                            immediateTarget = null; // Ambiguous
                            break;
                        }
                        immediateTarget = target;
                        foundTarget = true;
                    }
                }

                // No legal target at all ends the activation with NoTargets, and no phase state is
                // pushed for a choice that cannot be made.
                if (!foundTarget) {
                    result = new ActivationResult(ActivationResultType.NoTargets, null);
                    return true; // Targets required and not available, return fizzle
                }

                // A single legal target still goes through a choice when the ability is
                // declinable, because the player may prefer to choose nothing.
                if (immediateTarget != null) {
                    // Check "May" flag for whether choice is required.
                    if (triggeredAbilityData.CanDeclineActivation) {
                        immediateTarget = null;
                    }
                }
            }

            // From here the target is fixed: resolve now without a phase state, revealing the
            // target first when it sits in a hand.
            if (immediateTarget != null)
            {
                // Reveal for locally defined cards in hand games.
                if (triggeredAbilityData.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInHand))
                {
                    // Hand targeting implies the target is a card, which the check below confirms
                    // before any reveal.
                    SCard scard = immediateTarget as SCard;
                    if (XDebug.Verify(scard != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 204))
                    {
                        // A negative index means no owning player can be found, and the reveal is
                        // skipped; the activation below still runs.
                        int targetPlayerIndex = immediateTarget.GetPlayerIdx(context.sgame);
                        if (targetPlayerIndex >= 0)
                        {
                            SPlayer sopponent = context.sgame.GetPlayer(targetPlayerIndex);
                            var checkActivationContext = new SActivationContext(context.sgame, actingSplayer, Trigger.TriggeredActivation, immediateTarget, valueStore);
                            // The reveal happens only when the ability would actually trigger on
                            // this card, checked with TriggeredActivation in a context that
                            // carries the target and the stored values.
                            if (triggeredAbility.IsTriggeredOnTarget(checkActivationContext))
                            {
                                // Changes the simulation so the acting player's team sees the card
                                // face and stealth state.
                                scard.RevealCardFaceAndStealthToTeam(context.sgame, actingSplayer.Index);

                                // The lambda below runs later in the presentation timeline, so the
                                // card's iid and reveal bits are copied into locals now and show
                                // the state at this step.
                                if (context.sgame.IsPresentation)
                                {
                                    using (Presentation presentation = Presentation.Build(context.sgame, "TriggeredTargetedAbilityEffect.InternalActivate"))
                                    {
                                        var iid = scard.Iid;
                                        var revealed = scard.revealed;
                                        var revealedStealth = scard.revealedStealth;
                                        
                                        Action presentReveal = () =>
                                        {
                                            // The client card may not exist (not instantiated yet,
                                            // or already gone), so TryGetObject is used and a null
                                            // result skips the card update.
                                            Card card = BrisaTec.Util.SceneSingleton<GameController>.Instance.TryGetObject<Card>(iid);
                                            if (card != null)
                                            {
                                                card.SetReveal(revealed, revealedStealth, true);
                                                card.Owner.Hand.AdjustCardPositions(false);
                                            }

                                            // The target player's hand is laid out again as well,
                                            // since a revealed card can change its layout.
                                            Player player = GameController.GetPlayer(targetPlayerIndex);
                                            if (player != null)
                                            {
                                                player.Hand.AdjustCardPositions(false);
                                            }
                                        };

                                        // Earliest reveal presentation time.
                                        presentation.Sequence(scard.Iid, PresentationChannel.All, 0, Util.GlobalSingleton<GameDatabase>.Instance.uiData.HandAdjustTime, presentReveal);
                                    }
                                }
                            }
                        }
                    }
                }

                // Can choose target - perform activation as immediate drive by action.
                string actionError = activateTriggeredTargetedAbility(context.sgame, null, actingSplayer, sactor, abilities[triggeredAbilityIndex], triggeredAbilityIndex, new ISEntity[] { immediateTarget }, valueStore);

                // Populate results for parent trigger
                context.ValueStore = valueStore;
                // A non-null error string from the activation becomes an Error result carrying
                // that string. context.ValueStore was set just before, so the parent trigger can
                // read values written during resolution.
                result = new ActivationResult((actionError != null) ? ActivationResultType.Error : ActivationResultType.Success, actionError);
                return true;
            }

            // No immediate target was chosen; the Success result here is a placeholder, and
            // returning false tells the caller to push a phase state for the choice.
            result = new ActivationResult(ActivationResultType.Success, null);
            return false;
        }

        /// <summary>
        /// Resolves an ability on given targets. It serves both the immediate path, with phaseState
        /// null, and ApplyAction. The steps run in order: reveal card targets, begin presentation,
        /// kill a dead creature actor, trigger the ability, end presentation, then remove the
        /// ability if the trigger asks for that. It returns null on success or an error string.
        /// </summary>
        private static string activateTriggeredTargetedAbility(SGame sgame, ActivateTargetedAbilityPhaseState phaseState, SPlayer actingSplayer, ISEntity sactor, SCardAbility ability, int abilityIndex, ISEntity[] stargets, IDictionary<string, object> valueStore, bool isLocalUIAction = true) {
            var contexts = new List<PresentationContext>();
            if (stargets != null) {
                // Every card among the targets is revealed to the acting team, and a snapshot of
                // its reveal bits and a clone of its abilities is stored for the presentation to
                // replay.
                foreach (var target in stargets) {
                    var scard = target as SCard;
                    if (scard != null) {
                        scard.RevealCardFaceToTeam(sgame, actingSplayer.Index, true);

                        contexts.Add(new PresentationContext(scard.Iid, scard.revealed, scard.revealedStealth, scard.Abilities.Clone(), CardTracker.TrackedZone.Hand));
                    }
                }
            }
            
            // The presentation is always built so the using block disposes it; its UI steps only
            // run when IsActive.
            using (Presentation presentation = Presentation.Build(sgame, "activateTriggeredTargetedAbilityCreature")) {
                if (presentation.IsActive) {
                    PresentReveal(presentation, contexts);
                    // The acting player's decision timer stops once a choice has been applied,
                    // when the player object exists on the client.
                    Player actingPlayer = GameController.GetPlayer(actingSplayer.Index);

                    if (XDebug.Verify(actingPlayer != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 287))
                    {
                        actingPlayer.CancelDecisionTimer();
                    }
                }
                // Schedules the creature wind-up before the trigger so the animation runs ahead of
                // the effect's own presentation.
                beginActivateAbilityPresentation(phaseState, ability.Data, presentation, sactor, stargets, isLocalUIAction);

                // Get target lane if the single target is in lane.
                int targetLane = -1;
                // A lane is passed only for exactly one target; for zero or several targets it
                // stays -1.
                if (stargets != null && stargets.Length == 1) {
                    targetLane = stargets[0].Lane;
                }
                var triggerContext = new SActivationContext(sgame, sactor, Trigger.TriggeredActivation, stargets, sactor.Lane, targetLane, valueStore);
                // A creature actor at zero or less health is killed before its ability triggers.
                // The ability still fires afterwards through the same actor reference.
                if (sactor.ActionTargetType == ActionTarget.Type.Creature) {
                    SCreature screature = sactor as SCreature;
                    if (screature != null && screature.CurHealth <= 0) {
                        GameSimulator.KillCreature(sgame, screature, false);
                    }
                }
                bool removeAbility;
                // removeAbility tells the caller whether this trigger used up the ability. It is
                // acted on only after the end presentation has been scheduled.
                string error = sactor.Abilities.TriggerAbility(sactor.CardData, triggerContext, abilityIndex, out removeAbility);
                // On an error, the method returns before the end presentation and before any
                // removal, so neither runs.
                if (error != null) {
                    return "invalid ActivateAbility action: " + error;
                }
                endActivateAbilityPresentation(ability.Data, presentation, sactor, isLocalUIAction);
                if (removeAbility) {
                    // Removal uses the trigger context, so it applies to the same actor and game
                    // the trigger ran against.
                    error = GameSimulator.RemoveAbility(ref triggerContext, ability.Data, ability.Source);
                    if (error != null) {
                        return error;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Adds a wind-up step only for creature actors. Its length is the attack wind-up plus half
        /// a second, so a 0.4 s wind-up gives 0.9 s. SetCurrentTime then moves the presentation
        /// clock to that point, so later steps start after it.
        /// </summary>
        private static void beginActivateAbilityPresentation(
            ActivateTargetedAbilityPhaseState phaseState, 
            CardAbilityData abilityData,
            Presentation presentation, 
            ISEntity sactor,
            IEnumerable<ISEntity> targets = null,
            bool isLocalUIAction = false) {
            
            if (!presentation.IsActive) {
                return;
            }
            ActionTarget.Type actorType = sactor.ActionTargetType;
            if (actorType == ActionTarget.Type.Creature) {
                IID actorIid = sactor.Iid;
                float animLength = Util.GlobalSingleton<GameDatabase>.Instance.uiData.CombatAnimationBase.AttackWindUpTime + 0.5f;
                presentation.Sequence(actorIid, PresentationChannel.Position, 0f, animLength, () =>
                {
                    Creature creature = Util.SceneSingleton<GameController>.Instance.GetObject<Creature>(actorIid);
                    if (creature != null)
                    {
                        creature.BeginActivateAbility(abilityData, targets, isLocalUIAction);
                    }
                });
                presentation.SetCurrentTime(animLength);
            }
        }

        /// <summary>
        /// Schedules the unwind for creature actors. It waits 1 s only when the ability shows a
        /// targeting line and the action came from local UI; otherwise it starts at once. Other
        /// actors only get a zero-length step that clears temporary graveyard cards.
        /// </summary>
        private static void endActivateAbilityPresentation(
            CardAbilityData abilityData, 
            Presentation presentation, 
            ISEntity sactor, 
            bool isLocalUIAction) {
            
            if (!presentation.IsActive) {
                return;
            }
            ActionTarget.Type actorType = sactor.ActionTargetType;
            if (actorType == ActionTarget.Type.Creature) {
                IID creatureIid = sactor.Iid;
                float animLength = 0;
                float delay = (abilityData != null && abilityData.TargetingLine) && isLocalUIAction ? 1f : 0;

                animLength = Util.GlobalSingleton<GameDatabase>.Instance.uiData.CombatAnimationBase.AttackUnwindTime;
                var abilities = sactor.Abilities;
                // The ability list is cloned now, after the trigger, so the delayed callback
                // writes the post-trigger values onto the creature view.
                SAbilities abilitiesClone = abilities.Clone();

                // A zero-length block on the card's property channel, placed before the unwind
                // step.
                presentation.Block(sactor.SCard.Iid, PresentationChannel.Property, 0, 0);
                presentation.Sequence(creatureIid, PresentationChannel.Position | PresentationChannel.Property, delay, animLength, () => {
                    Creature creature = Util.SceneSingleton<GameController>.Instance.GetObject<Creature>(creatureIid);
                    if (creature != null) {
                        creature.EndActivateAbility(animLength);

                        // Update server abilities to match reverted value after counter decrement.
                        creature.OverwriteAbilities(abilitiesClone);
                    }
                    // Clears temporary graveyard cards, such as sources made by
                    // instantiateUntypedSource, once the unwind has played.
                    Util.SceneSingleton<GameController>.Instance.DestroyTempGraveyardCards();
                });
            }
            else {
                // Non-creature actors play no unwind animation; the zero-length step still clears
                // temporary graveyard cards at this point in the timeline.
                IID iid = sactor.Iid;
                if (sactor.HasCard) {
                    presentation.Block(sactor.SCard.Iid, PresentationChannel.Property, 0, 0);
                }
                presentation.Sequence(iid, PresentationChannel.Position, 0, 0, () => {
                    Util.SceneSingleton<GameController>.Instance.DestroyTempGraveyardCards();
                });
                return;
            }
        }

        /// <summary>
        /// Runs when the pending ActivateTargetedAbility phase is entered. It returns an error
        /// string on any precondition failure and null otherwise, including when the phase is
        /// cancelled for lack of targets.
        /// </summary>
        public static string ActivatePhaseState(SGame sgame)
        {
            if (sgame.GamePhase != GamePhaseT.ActivateTargetedAbility)
            {
                return "Expected game phase to be ActivateTargetedAbility";
            }
            var phaseState = sgame.CurrentPhaseState as ActivateTargetedAbilityPhaseState;
            if (phaseState == null)
            {
                return "Null ActivateTargetedAbilityPhaseState";
            }
            if (!phaseState.Pending)
            {
                return "Expected ActivateTargetedAbilityPhaseState to be pending";
            }
            SPlayer actingSplayer = sgame.GetPlayer(phaseState.actingPlayerIndex);
            // The player at the stored index must also match the stored IID, so a stale phase
            // state cannot act for another player.
            if (actingSplayer == null || actingSplayer.Iid != phaseState.actingPlayerIID)
            {
                return "Unable to get acting player";
            }
            // An actor that is no longer in the game, such as a card that left play, is rebuilt
            // from the phase state so the ability can still be resolved.
            ISEntity sactor = getActor(sgame, phaseState);
            if (sactor == null)
            {
                return "Unable to get actor";
            }
            SCardAbility ability = phaseState.ability;

            // Reactivate flag to be set if we need to come back here, such as after targeting.
            phaseState.Pending = false;

            // Pending was cleared just above. If no legal target remains, the phase state is
            // cancelled and null is returned, which counts as success: the trigger simply ends.
            if (!hasTargets(sgame, phaseState, actingSplayer, sactor, ability)) {
                phaseState.Cancel(sgame);
                return null;
            }

            List<PresentationContext> contexts = null;

            // For hand targeting, every card in the target player's hand that the ability would
            // trigger on is revealed to the acting team. A snapshot of each is kept for the
            // presentation.
            if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInHand)) {
                // A target player index of -1 skips the reveal entirely, and contexts stays null.
                int targetPlayerIndex = getTargetPlayerIndex(sgame, actingSplayer.Index, ability.Data.targetFlags);
                if (targetPlayerIndex >= 0) {
                    SPlayer sopponent = sgame.GetPlayer(targetPlayerIndex);
                    // One context is reused for every hand card, and only its targets are swapped
                    // per card, so all checks share the stored values.
                    var checkActivationContext = new SActivationContext(sgame, sactor, Trigger.TriggeredActivation, NullSEntity.Instance, phaseState.ValueStore);
                    contexts = new List<PresentationContext>();
                    foreach (var scard in sopponent.hand) {
                        checkActivationContext.targets = new ACTargets(scard);
                        if (ability.IsTriggeredOnTarget(checkActivationContext)) {
                            scard.RevealCardFaceAndStealthToTeam(sgame, actingSplayer.Index);

                            contexts.Add(new PresentationContext(scard.Iid, scard.revealed, scard.revealedStealth, scard.Abilities.Clone(), CardTracker.TrackedZone.Hand));
                        }
                    }
                }
            }
            // On a presentation game the reveal is replayed first, then the phase state presents
            // its targeting prompt in the same presentation.
            if (sgame.IsPresentation) {
                using (Presentation presentation = Presentation.Build(sgame, "TriggeredTargetedAbilityEffect.InternalActivate")) {
                    PresentReveal(presentation, contexts);

                    phaseState.Present(sgame, presentation, false);
                }
            }

            return null;
        }

        /// <summary>
        /// Reports whether at least one target exists. It passes 0 as the ability index to
        /// GetTargets and returns true on the first element enumerated, so the full list is never
        /// built.
        /// </summary>
        private static bool hasTargets(SGame sgame, ActivateTargetedAbilityPhaseState phasteState, SPlayer actingSplayer, ISEntity sactor, SCardAbility ability) {
            var possibleTargets = sgame.GetTargets(actingSplayer, sactor, ability, 0, phasteState.ValueStore);
            if (possibleTargets != null) {
                foreach (var target in possibleTargets) {
                    // Any non null targets is enough to indicate possibility.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Replays the stored reveal snapshots on client cards. Each card's channels are blocked
        /// for the hand-adjust time, then one untargeted step applies abilities and reveal bits and
        /// relays hands. A null or empty list, or an inactive presentation, does nothing.
        /// </summary>
        private static void PresentReveal(Presentation presentation, List<PresentationContext> contexts) {
            if (presentation.IsActive && contexts != null && contexts.Count > 0) {
                var uiData = Util.GlobalSingleton<GameDatabase>.Instance.uiData;

                // Block entire channel since reveal affects hidden zone.
                float duration = uiData.HandAdjustTime;
                foreach (var context in contexts) {
                    presentation.Block(context.Iid, PresentationChannel.All, 0, duration);
                }

                presentation.Sequence(IID.Invalid, PresentationChannel.All, 0, duration, () => {
                    // The set collects each affected player once, so every touched hand is laid
                    // out again after all its cards have their new state.
                    var usedPlayerIndices = new HashSet<int>();
                    foreach (var context in contexts) {
                        var card = Util.SceneSingleton<GameController>.Instance.TryGetObject<Card>(context.Iid);
                        if (card != null) {
                            card.OverwriteAbilities(context.Abilities);
                            card.SetReveal(context.Revealed, context.RevealedStealth, true, null, context.Zone);
                            usedPlayerIndices.Add(card.PlayerIdx);
                            card?.Owner.Hand.AdjustCardPositions(false);
                        }
                    }
                    foreach (var playerIdx in usedPlayerIndices) {
                        Player player = GameController.GetPlayer(playerIdx);
                        if (player != null) {
                            player.Hand.AdjustCardPositions(false);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Schedules the client targeting prompt for a pending phase state. The work runs in a
        /// delayed callback on a cloned copy of the phase state, so later simulation changes do not
        /// alter what the prompt uses.
        /// </summary>
        public static void PresentTriggeredTargeting(SGame sgame, Presentation presentation, ActivateTargetedAbilityPhaseState phaseState, bool isReload = false) {
            SCardAbility ability = phaseState.ability;

            if (!XDebug.Verify(ability.Data != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 566))
            {
                return;
            }

            // The clone is what the callback and its targeting handlers hold, and every later
            // filter and action reads from it.
            var capturedPhaseState = phaseState.Clone(null) as ActivateTargetedAbilityPhaseState;
            if (!XDebug.Verify(capturedPhaseState != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 571))
            {
                return;
            }

            // Delay targeting instruction relative to CardWheel animation delay as CardWheel will obstruct targeting highlights.
            float delay = isReload ? 0.5f : ability.Data.TriggeredTargetingDelay; 

            SPlayer actingSplayer = sgame.GetPlayer(phaseState.actingPlayerIndex);
            // Card targeting opens the card wheel. The acting player's focus card and every hand
            // card position are blocked for the wheel's animate-in time, from the delay onward. On
            // reload the delay is 1.1 s instead of 0.5 s.
            if ((capturedPhaseState.ability.Data.targetFlags & TargetFlag.Card).HasAnyFlags()) {
                delay = isReload ? 1.1f : ability.Data.TriggeredTargetingDelay;
                float wheelAnimateInTime = BrisaTec.Util.SceneSingleton<GameController>.Instance.CardWheel.AnimateInTime;
                presentation.Block(phaseState.actingPlayerIID, PresentationChannel.FocusCard, delay, wheelAnimateInTime);
                
                foreach(var card in actingSplayer.hand) {
                    presentation.Block(card.iid, PresentationChannel.Position, delay, wheelAnimateInTime);
                }
            }

            // The actor is blocked from time 0 until the delay, and the prompt step itself starts
            // at the delay with zero length.
            presentation.Block(capturedPhaseState.actorIID, PresentationChannel.All, 0, delay);
            presentation.Sequence(phaseState.actingPlayerIID, PresentationChannel.All, delay, 0, () => {
                if (Util.SceneSingleton<GameController>.Instance.SGame.GamePhase == GamePhaseT.GameOver) {
                    // Do not visualize ActivateTargetedAbility in Game over.
                    // Presentation is based on our simulation state,  which is unknown at this time and may conflict with
                    // with other movements simulated during same SGame.ApplyAction()
                    return; /* Game over */
                }

                Player actingPlayer = GameController.GetPlayer(capturedPhaseState.actingPlayerIndex);
                // Lookup through the client controller; null means the actor has no on-screen
                // object.
                IEntity actor = Util.SceneSingleton<GameController>.Instance.TryGetObject<Entity>(capturedPhaseState.actorIID) as IEntity;
                if (actor == null) {
                    // Offscreen source (in deck, nonvisualized opponent hand, etc)
                    actor = instantiateUntypedSource(capturedPhaseState, actingPlayer);
                }
                if (!XDebug.Verify(actor != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 603))
                {
                    return; /* Presentation mismatch with simulation */
                }

                // The ability index is found again on the client entity by GUID, since the view's
                // ability list is what the targeting action will refer to.
                int abilityIndex = actor.Abilities.GetFirstAbilityWithGuid(actor.CardData, capturedPhaseState.ability.Data.guid);
                if (!XDebug.Verify(abilityIndex >= 0, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 608))
                {
                    return; /* Presentation mismatch with simulation */
                }

                // Start present targeting indicators, callback will return the selected targets to perform as unblocked actions.
                if (capturedPhaseState.ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInHand)) {
                    beginActivateAbilityTargetingCardInHand(capturedPhaseState, actingPlayer, actor, abilityIndex);
                }
                else if (capturedPhaseState.ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard)) {
                    beginActivateAbilityTargetingCardInGraveyard(capturedPhaseState, actingPlayer, actor, abilityIndex);
                }
                else if (capturedPhaseState.ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInLibrary)) {
                    beginActivateAbilityTargetingCardInLibrary(capturedPhaseState, actingPlayer, actor, abilityIndex);
                }
                else {
                    beginActivateAbilityTargetingBattleMat(capturedPhaseState, actingPlayer, actor, abilityIndex);
                }

                // Enable decision timer for any patterns that auto-present targeting prompt (i.e. OnDraw)
                if (!actingPlayer.IsCurrentTurn && Util.SceneSingleton<GameController>.Instance.IsTurnTimerActive()) {
                    actingPlayer.SetDecisionTimer((float)Util.GlobalSingleton<ClientController>.Instance.GameSettings.OutOfTurnDecisionTimeLimit.TotalSeconds);
                }

                XDebug.Log(string.Format("Present sequence {0} complete.", phaseState), default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 634);
            });

            XDebug.Log(string.Format("Sequenced presenting {0}", phaseState), default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 636);
        }

        /// <summary>
        /// Builds a client card for a source that has no on-screen object. It comes from the phase
        /// state's card GUID and carries the actor IID, so later lookups and actions match the
        /// simulation. It is revealed only to the acting player and placed among the temporary
        /// graveyard cards. Returns null when the card data is missing.
        /// </summary>
        private static Card instantiateUntypedSource(ActivateTargetedAbilityPhaseState phaseState, Player actingPlayer) {
            var cardData = Util.MTSingleton<CardDatabase>.Instance.GetCardData(phaseState.cardGuid, "");
            if (!XDebug.Verify(cardData != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 646))
            {
                return null; /* Bad card guid? */
            }
            
            // Create source card for untyped sources.
            Card source = Card.Instantiate(cardData);
            // Starting from zero bits, only the acting player's reveal bit is set; the same value
            // is used for both reveal and stealth reveal.
            uint revealed = SPlayer.Reveal(0u, actingPlayer.Index, true);
            source.Init(
                phaseState.actorIID, 
                cardData, 
                phaseState.burnState,
                actingPlayer.Index,
                CardFlags.None, 
                revealed,
                revealed,
                false,
                false);
            // Add to temp graveyard and apply ability.
            actingPlayer.Graveyard.AddTempCard(source);
            AddOrRemoveAbilityContext context;
            context = default(AddOrRemoveAbilityContext);
            // The pending ability is added to the new card so the GUID lookup in
            // PresentTriggeredTargeting can find it.
            source.AddAbility(phaseState.ability, ref context);
            return source;
        }

        /// <summary>
        /// Starts board targeting. It runs only when the acting player's UI is visible and the
        /// recorder is live. It shows the prompt, blocks hand casting through the modal state,
        /// prepares a creature actor, and hands the filter and end callbacks to the targeting
        /// controller.
        /// </summary>
        private static void beginActivateAbilityTargetingBattleMat(
            ActivateTargetedAbilityPhaseState phaseState, 
            Player actingPlayer, 
            IEntity actor,
            int abilityIndex) {

            if (!actingPlayer.IsUiVisible || !GameRecorder.IsLive) {
                return;
            }

            int marqueeId = showMarqueePrompt(phaseState);

            // Cache-off hand card licenses
            ModalStates.Instance.Set(ModalState.TriggeredActivateTargeting, null, null);
            actingPlayer.Hand.CancelDragCard();
            actingPlayer.Hand.UpdateCastableHighlights();
      
            // A card actor needs no preparation beyond the type check; a creature actor enters its
            // normal ability-targeting mode.
            if (actor.ActionTargetType == ActionTarget.Type.Card) {
                XDebug.Verify(actor as Card != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 680);
            } else if (actor.ActionTargetType == ActionTarget.Type.Creature) {
                var creature = actor as Creature;
                if (XDebug.Verify(creature != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 688)) {
                    // Use standard activate ability creature targeting logic.
                    creature.BeginActivateAbilityTargeting();
                }
            }

            // Universal targeting style - Effigy
            TargetingStyle triggerTargetingStyle = phaseState.ability.Data.CanDeclineActivation ? TargetingStyle.ActivateTargetedAbilityCancellable : TargetingStyle.ActivateTargetedAbility;
            // The same decline flag picks the cancellable targeting style and tells the controller
            // the prompt can be dismissed.
            bool isDeclinable = phaseState.ability.Data.CanDeclineActivation;
            Util.SceneSingleton<TargetingController>.Instance.StartTargeting(phaseState.actingPlayerIndex, actor, triggerTargetingStyle, isDeclinable, (IEntity entity) => {
                return activeAbilityFiltering(phaseState, actor, entity);
            }, (TargetingController.TargetingEndParams args) =>
            {
                onEndActivateAbilityTargetingBattleMat(phaseState, actor, args.target, abilityIndex, marqueeId, args.isLocalUIAction);
            }, null, null, new TargetingParams { phaseStateIid = phaseState.Iid });
        }

        /// <summary>
        /// Shows the ability's wheel title, formatted with the card and ability names, with
        /// infinite duration. It stays until onEndActivateAbilityTargetingBattleMat cancels it.
        /// Returns -1 when the ability has no title.
        /// </summary>
        private static int showMarqueePrompt(ActivateTargetedAbilityPhaseState phaseState) {
            // Show prompt until targeting resolves.
            int marqueeId = -1;
            if (phaseState.ability.Data.WheelTitle != null) {
                string cardName = Localization.Get(Util.MTSingleton<CardDatabase>.Instance.GetCardData(phaseState.cardGuid, "").name);
                string abilityName = Localization.TryGet(phaseState.ability.Data.name);
                string promptString = Localization.GetFormatted(phaseState.ability.Data.WheelTitle, cardName, abilityName);
                marqueeId = Util.SceneSingleton<GameController>.Instance.Marquee.Display(promptString, UnityEngine.TextAnchor.MiddleCenter, Util.GlobalSingleton<GameDatabase>.Instance.uiData.MarqueeHintColor, float.PositiveInfinity, true);
            }

            return marqueeId;
        }

        /// <summary>
        /// Filter run for each hovered entity. It sets the game's ActingPlayer so conditions are
        /// evaluated from the acting side. An actor missing from the simulation falls back to the
        /// acting player, and an unknown target falls back to NullSEntity.
        /// </summary>
        private static bool activeAbilityFiltering(ActivateTargetedAbilityPhaseState phaseState, IEntity actor, IEntity target) {
            SGame sgame = Util.SceneSingleton<GameController>.Instance.SGame;
            sgame.ActingPlayer = phaseState.actingPlayerIndex;

            ISEntity sactor = sgame.GetEntity(actor.Iid);
            if (sactor == null) {
                sactor = sgame.GetPlayer(phaseState.actingPlayerIndex);
            }
            ISEntity starget = sgame.GetEntity(target.Iid);
            if (starget == null) {
                starget = NullSEntity.Instance;
            }
            return phaseState.ability.IsTriggeredOnTarget(
                new SActivationContext(sgame, sactor, Trigger.TriggeredActivation, starget, phaseState.ValueStore));
        }

        /// <summary>
        /// The modal state and marquee are cleared first on every end. The ability is performed
        /// only for a local UI action, but endTargeting always runs to tear down the actor's
        /// targeting.
        /// </summary>
        private static void onEndActivateAbilityTargetingBattleMat(ActivateTargetedAbilityPhaseState phaseState, IEntity actor, IEntity target, int abilityIndex, int marqueeId, bool isLocalUIAction) {
            ModalStates.Instance.Clear(ModalState.TriggeredActivateTargeting, null);
            Util.SceneSingleton<GameController>.Instance.Marquee.TryCancel(ref marqueeId);

            Player actingPlayer = GameController.GetPlayer(phaseState.actingPlayerIndex);

            if (isLocalUIAction) {
                performActivateAbility(phaseState, actor, target, abilityIndex);
            }
            endTargeting(actor);
        }

        /// <summary>
        /// Tears down actor targeting. A card actor is destroyed only when the controller does not
        /// track it, which is the temporary instance case. A creature cancels its targeting, or, if
        /// it is not a Creature view, the creature-targeting modal state is cleared and all hands
        /// refresh their castable highlights. Other actor types need nothing.
        /// </summary>
        private static void endTargeting(IEntity actor) {
            if (actor.ActionTargetType == ActionTarget.Type.Card) {
                Card card = actor as Card;
                if (card != null &&
                    Util.SceneSingleton<GameController>.Instance.TryGetObject<Card>(card.Iid) == null) {
                    // Only destroy originally instantiated from here graveyard arc effect cards (discard).
                    // Not zoom view copies.
                    UnityEngine.Object.Destroy(card.gameObject);
                }
                return;
            } else if (actor.ActionTargetType == ActionTarget.Type.Creature){
                Creature targetingCreature = actor as Creature;
                if (targetingCreature != null) {
                    targetingCreature.CancelActivateAbilityTargeting(false);
                }
                else {
                    ModalStates.Instance.Clear(ModalState.CreatureActivateAbilityTargeting);

                    foreach (var player in Util.SceneSingleton<GameController>.Instance.Players) {
                        player.Hand.UpdateCastableHighlights();
                    }
                }
                return;
            }
        }

        /// <summary>
        /// Returns the live entity for the stored actor IID, or a source built from the phase state
        /// when the entity has left the game. It may still be null if that build fails.
        /// </summary>
        private static ISEntity getActor(SGame sgame, ActivateTargetedAbilityPhaseState phaseState) {
            // The actor could be a card, creature, or player.
            ISEntity actor = sgame.GetEntity(phaseState.actorIID);

            // If cannot fetch from game state by iid, then
            // create a temporary ISCard instance from the pending ability.
            if (actor == null) {
                actor = phaseState.BuildUntypedSource();
            }

            return actor;
        }

        /// <summary>
        /// Reads the target flags from the phase state's ability; a null ability data gives -1.
        /// </summary>
        private static int getTargetPlayerIndex(SGame sgame, ActivateTargetedAbilityPhaseState phaseState) {
            // Who is this trigger targeting on activate?
            CardAbilityData abilityData = phaseState.ability.Data;
            if (!XDebug.Verify(abilityData != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 817))
            {
                return -1;
            }

            return getTargetPlayerIndex(sgame, phaseState.actingPlayerIndex, abilityData.targetFlags);
        }

        /// <summary>
        /// Maps relation flags to a player. Controller or Owner gives the acting player; opposing
        /// or Opponent gives the opposite player. Ally and OpponentAlly resolve only in four-player
        /// games, to the ally of the acting player or of the opposite player. Anything else gives
        /// -1; for example Ally in a two-player game.
        /// </summary>
        private static int getTargetPlayerIndex(SGame sgame, int actingPlayerIndex, TargetFlagSet triggeredAbilityTargetFlags) {
            // Only the relation bits are compared, so zone or type flags in the set do not break
            // the equality tests.
            TargetFlagSet relativeTargetFlags = triggeredAbilityTargetFlags & TargetFlagPreset.AnyRelation;
            if (triggeredAbilityTargetFlags.TargetsEffectController || relativeTargetFlags == TargetFlagPreset.Owner) {
                return actingPlayerIndex; // Activator
            } else if (triggeredAbilityTargetFlags.TargetsOpposingPlayer || relativeTargetFlags == TargetFlagPreset.Opponent) {
                return sgame.GetOppositePlayerIndex(actingPlayerIndex); // Opponent
            }

            else if (sgame.IsFourPlayer) {
                // Four player team mode does not match the naming convention accidentally.
                if (relativeTargetFlags == TargetFlagPreset.Ally) {
                    return sgame.GetAlliedPlayerIndex(actingPlayerIndex); // Ally
                } else if (relativeTargetFlags == TargetFlagPreset.OpponentAlly) {
                    return sgame.GetAlliedPlayerIndex(sgame.GetOppositePlayerIndex(actingPlayerIndex)); // Opposing Ally
                }
            }

            return -1;
        }

        /// <summary>
        /// Gets the minimum and maximum selection counts for the pending ability against one target
        /// player. Both are 0 and the result is false when the actor cannot be found or the index
        /// is negative.
        /// </summary>
        public static bool GetTargetCounts(SGame sgame, ActivateTargetedAbilityPhaseState phaseState, int targetPlayerIndex, out int minCount, out int maxCount) {
            ISEntity actor = getActor(sgame, phaseState);
            if (XDebug.Verify(actor != null && targetPlayerIndex >= 0, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 855))
            {
                SPlayer targetPlayer = sgame.GetPlayer(targetPlayerIndex);
                SAbilities.GetTargetCounts(sgame, actor, Trigger.TriggeredActivation, targetPlayer, out minCount, out maxCount);
                return true;
            }

            minCount = 0;
            maxCount = 0;
            return false;
        }

        /// <summary>
        /// Keeps the cards the ability would trigger on, calling SetActive(true) on each kept card.
        /// It returns null when the actor cannot be found and an empty list when no card passes.
        /// </summary>
        private static List<Card> getCardTargets(ActivateTargetedAbilityPhaseState phaseState, IEnumerable<Card> cards) {
            SGame sgame = Util.SceneSingleton<GameController>.Instance.SGame;
            ISEntity actor = getActor(sgame, phaseState);
            if (!XDebug.Verify(actor != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 872)){
                return null;
            }

            var ret = new List<Card>();
            foreach (Card card in cards) {
                ISEntity starget = sgame.GetEntity(card.Iid);
                var activationContext = new SActivationContext(sgame, actor, Trigger.TriggeredActivation, starget, phaseState.ValueStore);
                if (phaseState.ability.IsTriggeredOnTarget(activationContext)) {
                    card.SetActive(true);
                    ret.Add(card);
                }
            }
            return ret;
        }

        /// <summary>
        /// Shared card-wheel setup for hand and graveyard targeting. It needs enabled UI, a running
        /// game, valid counts, at least one valid candidate and a wheel. It then resets the wheel,
        /// applies the count rules, wires the close handlers and shows the candidates from the
        /// given container.
        /// </summary>
        private static void beginActivateAbilityTargetingCardWheel(
            ActivateTargetedAbilityPhaseState phaseState,
            Player actingPlayer,
            IEntity actor,
            int abilityIndex,
            Player targetPlayer,
            CardWheelType cardWheelType,
            ICardContainer source,
            IEnumerable<Card> candidates,
            CardState returnState) {
            
            if (!actingPlayer.IsUiEnabled) {
                return;
            }

            // Hand, Graveyard or Library.
            SGame sgame = Util.SceneSingleton<GameController>.Instance.SGame;
            if (sgame.IsGameOver)
            {
                return;
            }

            int minCount, maxCount;
            if (!XDebug.Verify(GetTargetCounts(sgame, phaseState, targetPlayer.Index, out minCount, out maxCount), default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 906))
            {
                return;
            }
            
            // Candidates are checked again here; if none remain, no wheel opens and the phase
            // state is left waiting.
            List<Card> validatedCandidates = getCardTargets(phaseState, candidates);
            if (!XDebug.Verify(validatedCandidates != null && validatedCandidates.Count > 0, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 911))
            {
                return;
            }

            CardWheel cardWheel = Util.SceneSingleton<GameController>.Instance.CardWheel;
            if (!XDebug.Verify(cardWheel != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 916))
            {
                return;
            }

            // Cache-off hand card licenses
            ModalStates.Instance.Set(ModalState.TriggeredActivateTargeting, null, null);

            // The wheel may still hold a previous selection, so it is cancelled and cleared before
            // being set up again.
            cardWheel.Cancel();
            cardWheel.ClearValues();
            cardWheel.ControlFlags = CardWheelControlFlags.Ok;
            
            // A declinable ability adds a "NONE" button; onCardsSelected treats it as an empty
            // selection.
            if (phaseState.ability.Data.CanDeclineActivation) {
                cardWheel.ControlFlags |= CardWheelControlFlags.Custom0;
                cardWheel.Custom0Button.Text = Localization.Get("NONE");
            }

            cardWheel.OverlayClickCancels = false;
            // Single-pick mode is used only when exactly one card must be chosen; for example min
            // 0 and max 2 give Toggle mode capped at 2.
            cardWheel.TargetingMode = (minCount == 1 && maxCount == 1) ? TargetingMode.Single : TargetingMode.Toggle;
            cardWheel.TargetsMax = maxCount;
            cardWheel.ControllingPlayer = actingPlayer;

            string title = phaseState.ability.Data.WheelTitle;
            cardWheel.SetInstructions(title, phaseState.ability.CardGuid, minCount, maxCount);

            // The validator follows the selection count. It enables OK only within min and max,
            // and blocks further picks once the maximum is reached.
            var validator = new SelectionCountValidator(cardWheel, minCount, maxCount);
            cardWheel.IsOkayValid = () => validator.IsValid;
            validator.IsValidChanged += (object sender, EventArgs args) => {
                cardWheel.OnOkayValidatorChanged();
            };
            cardWheel.CanTarget = (Card card) => validator.CanAdd ? null : Localization.Get("MaxCardsSelected");

            // Close handlers run in registration order, so the selection is handled before the
            // validator is disposed.
            cardWheel.OnClose += (object sender, CardWheel.SelectionEventArgs args) => {
                onCardsSelected(cardWheel, phaseState, actingPlayer, actor, abilityIndex, minCount, maxCount, returnState, args);
            };
            cardWheel.OnClose += (object sender, CardWheel.SelectionEventArgs args) => {
                validator.Dispose();
            };

            // Graveyard and library wheels label the side that holds their top card.
            if (cardWheelType == CardWheelType.GraveyardTargeting) {
                cardWheel.SetLeftRightLabels(Localization.Get("GraveyardTop"), null);
            }
            else if (cardWheelType == CardWheelType.LibraryTargeting) {
                cardWheel.SetLeftRightLabels(null, Localization.Get("LibraryTop"));
            }

            cardWheel.Show(cardWheelType, source, validatedCandidates, null);
        }

        /// <summary>
        /// Hand targeting: candidates come from the target player's hand, and unselected cards
        /// return to the idle-in-hand state.
        /// </summary>
        private static void beginActivateAbilityTargetingCardInHand(
            ActivateTargetedAbilityPhaseState phaseState, 
            Player actingPlayer, 
            IEntity actor, 
            int abilityIndex) {

            if (!XDebug.Verify(actingPlayer != null && actingPlayer.Iid == phaseState.actingPlayerIID, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 961))
            {
                return;
            }

            int targetPlayerIndex = getTargetPlayerIndex(Util.SceneSingleton<GameController>.Instance.SGame, phaseState);
            if (!XDebug.Verify(targetPlayerIndex >= 0, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 966)) {
                return;
            }
            Player targetPlayer = GameController.GetPlayer(targetPlayerIndex);

            // filterCardCandidates is lazy, so this filter runs only when the card-wheel setup
            // enumerates it.
            IEnumerable<Card> cardCandidates = filterCardCandidates(phaseState, targetPlayer.Hand.Cards);

            beginActivateAbilityTargetingCardWheel(phaseState, actingPlayer, actor, abilityIndex, targetPlayer, CardWheelType.HandTargeting, targetPlayer.Hand, cardCandidates, CardState.IdleInHand);
        }

        /// <summary>
        /// Graveyard targeting: same flow as hand, with graveyard cards and the idle-in-graveyard
        /// state.
        /// </summary>
        private static void beginActivateAbilityTargetingCardInGraveyard(
            ActivateTargetedAbilityPhaseState phaseState, 
            Player actingPlayer, 
            IEntity actor, 
            int abilityIndex) {

            if (!XDebug.Verify(actingPlayer != null && actingPlayer.Iid == phaseState.actingPlayerIID, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 984))
            {
                return;
            }

            int targetPlayerIndex = getTargetPlayerIndex(Util.SceneSingleton<GameController>.Instance.SGame, phaseState);
            if (!XDebug.Verify(targetPlayerIndex >= 0, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 989)) {
                return;
            }
            Player targetPlayer = GameController.GetPlayer(targetPlayerIndex);
            IEnumerable<Card> cardCandidates = filterCardCandidates(phaseState, targetPlayer.Graveyard.Cards);

            beginActivateAbilityTargetingCardWheel(phaseState, actingPlayer, actor, abilityIndex, targetPlayer, CardWheelType.GraveyardTargeting, targetPlayer.Graveyard, cardCandidates, CardState.IdleInGraveyard);
        }

        /// <summary>
        /// Iterator that yields the cards the ability would trigger on. Because it is lazy, setting
        /// ActingPlayer and resolving the actor happen on the first enumeration, not when the
        /// method is called.
        /// </summary>
        private static IEnumerable<Card> filterCardCandidates(ActivateTargetedAbilityPhaseState phaseState, IEnumerable<Card> candidates) {
            SGame sgame = Util.SceneSingleton<GameController>.Instance.SGame;
            sgame.ActingPlayer = phaseState.actingPlayerIndex;
            ISEntity sactor = getActor(sgame, phaseState);
            foreach (Card card in candidates) {
                ISEntity starget = sgame.GetEntity(card.Iid);
                var activationContext = new SActivationContext(sgame, sactor, Trigger.TriggeredActivation, starget, phaseState.ValueStore);
                if (phaseState.ability.IsTriggeredOnTarget(activationContext)) {
                    yield return card;
                }
            }
        }

        /// <summary>
        /// Library cards have no view objects, so each eligible simulation library card is drawn
        /// into a client card. That card is revealed to the acting player and mapped to a library
        /// ActionTarget for the action. The wheel then opens only if the acting player's UI is
        /// visible.
        /// </summary>
        private static void beginActivateAbilityTargetingCardInLibrary(
            ActivateTargetedAbilityPhaseState phaseState, 
            Player actingPlayer, 
            IEntity actor, 
            int abilityIndex) {

            if (!XDebug.Verify(actingPlayer != null && actingPlayer.Iid == phaseState.actingPlayerIID, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 1026))
            {
                return;
            }

            int targetPlayerIndex = getTargetPlayerIndex(Util.SceneSingleton<GameController>.Instance.SGame, phaseState);
            if (!XDebug.Verify(targetPlayerIndex >= 0, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 1031)) {
                return;
            }
            Player targetPlayer = GameController.GetPlayer(targetPlayerIndex);
            SPlayer starget = Util.SceneSingleton<GameController>.Instance.SGame.GetPlayer(targetPlayerIndex);
            ISEntity sactor = Util.SceneSingleton<GameController>.Instance.SGame.GetEntity(actor.Iid);
            
            // Get Library Cards.
            List<Card> cardCandidates = new List<Card>();
            var cardToLibCardActionTarget = new Dictionary<Card, ActionTarget>();
            for (int i=0; i < starget.library.Count; i++) {
                SLibCard sLibCard = starget.library[i];
                var activationContext = new SActivationContext(
                    Util.SceneSingleton<GameController>.Instance.SGame, sactor, Trigger.Activate, 
                    starget.library.GetLibCardEntity(i), 
                    null);
                // A library card qualifies when it has an IID, its type can be targeted in the
                // library zone, and the ability's trigger condition passes. That condition is
                // tested with Trigger.Activate and no value store.
                if (sLibCard.iid != IID.Invalid &&
                    phaseState.ability.Data.targetFlags.CanTargetType(TargetZone.Library, sLibCard.Data.ActionTargetType) && 
                    CardAbilityData.EvaluateConditionEval(phaseState.ability.Data.triggerConditionEval, ref activationContext)) {
                    
                    // The acting player's bit is added to the card's existing reveal bits, and the
                    // result is used for both reveal and stealth reveal.
                    uint revealed = SPlayer.Reveal(sLibCard.revealed, actingPlayer.Index, true);

                    Card card = targetPlayer.Library.DrawCard(sLibCard.iid, sLibCard.Guid, sLibCard.BurnState, revealed, revealed, sLibCard.Flags);
                    cardCandidates.Add(card);
                    cardToLibCardActionTarget.Add(card, ActionTarget.BuildLibraryCard(sLibCard.iid, targetPlayer.Index, sLibCard.Guid));
                }
            }
            // If no library card qualifies, no wheel opens.
            if (!XDebug.Verify(cardCandidates.Count > 0, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 1056))
            {
                return;
            }

            // Without visible UI the drawn candidate cards are created but no wheel is shown.
            if (actingPlayer.IsUiVisible) {
                int minCount, maxCount;
                if (!XDebug.Verify(GetTargetCounts(Util.SceneSingleton<GameController>.Instance.SGame, phaseState, targetPlayerIndex, out minCount, out maxCount), default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 1064)) {
                    return;
                }

                CardWheel cardWheel = Util.SceneSingleton<GameController>.Instance.CardWheel;
                if (!XDebug.Verify(cardWheel != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 1069)) {
                    return;
                }

                // Cache-off hand card licenses
                ModalStates.Instance.Set(ModalState.TriggeredActivateTargeting, null, null);

                cardWheel.Cancel();
                cardWheel.ClearValues();
                cardWheel.ControlFlags = CardWheelControlFlags.Ok;
                
                if (phaseState.ability.Data.CanDeclineActivation) {
                    cardWheel.ControlFlags |= CardWheelControlFlags.Custom0;
                    cardWheel.Custom0Button.Text = Localization.Get("NONE");
                }

                cardWheel.OverlayClickCancels = false;
                cardWheel.TargetingMode = (minCount == 1 && maxCount == 1) ? TargetingMode.Single : TargetingMode.Toggle;
                cardWheel.TargetsMax = maxCount;
                cardWheel.ControllingPlayer = actingPlayer;

                string title = phaseState.ability.Data.WheelTitle;
                cardWheel.SetInstructions(title, phaseState.ability.CardGuid, minCount, maxCount);

                var validator = new SelectionCountValidator(cardWheel, minCount, maxCount);
                cardWheel.IsOkayValid = () => validator.IsValid;
                validator.IsValidChanged += (object sender, EventArgs args) =>
                {
                    cardWheel.OnOkayValidatorChanged();
                };
                cardWheel.CanTarget = (Card card) => validator.CanAdd ? null : Localization.Get("MaxCardsSelected");

                cardWheel.OnClose += (object sender, CardWheel.SelectionEventArgs args) =>
                {
                    onLibraryCardsSelected(cardWheel, phaseState, actingPlayer, actor, abilityIndex, targetPlayer, minCount, maxCount, cardToLibCardActionTarget, args);
                };
                cardWheel.OnClose += (object sender, CardWheel.SelectionEventArgs args) =>
                {
                    validator.Dispose();
                };

                cardWheel.SetLeftRightLabels(null, Localization.Get("LibraryTop"));
                cardWheel.Show(CardWheelType.LibraryTargeting, targetPlayer.Library, cardCandidates, null);
            }
        }

        /// <summary>
        /// Handles wheel close for hand and graveyard. A hard close cancels: every card returns to
        /// returnState and no action is sent. OK sends the selected cards. Any other close, such as
        /// "NONE", sends an empty target array, which ApplyAction accepts only for declinable
        /// abilities.
        /// </summary>
        private static void onCardsSelected(
            CardWheel cardWheel, 
            ActivateTargetedAbilityPhaseState phaseState, 
            Player actingPlayer, 
            IEntity actor, 
            int abilityIndex, 
            int minCount, 
            int maxCount, 
            CardState returnState,
            CardWheel.SelectionEventArgs args) {

            // Note: Must return unselected cards to proper states after, as they could have been
            // revealed like Black Market Broker "Find an Ally" in battle - that need to be hidden again.
            List<Card> cardsToReturn = new List<Card>();

            if ((args.SelectionControlFlags & CardWheelControlFlags.HardClose) != 0) {
                // Canceled
                cardsToReturn.AddRange(cardWheel.Cards);
                actingPlayer.CancelDecisionTimer();
                // Cancel removes cards with both removal flags true; the normal path below passes
                // false for the first one.
                cardWheel.RemoveAll(returnState, true, true);
            } else {
                
                List<Card> trueSelection = new List<Card>();
                if (args.SelectionControlFlags == CardWheelControlFlags.Ok) {
                    trueSelection.AddRange(cardWheel.SelectedCards);
                    foreach (Card card in cardWheel.Cards) {
                        if (!cardWheel.IsSelected(card)) {
                            cardsToReturn.Add(card);
                        }
                    }
                }
                else {
                    // "None" is declinded as valid true selection despite target prompt.
                    cardsToReturn.AddRange(cardWheel.Cards);
                }
                cardWheel.RemoveAll(returnState, false, true);

                // The action goes out even when the selection is empty, so a decline still ends
                // the pending phase through ApplyAction.
                performActivateAbilityMulti(phaseState, actor, trueSelection.ToActionTargetArray(), abilityIndex);
            }

            // For graveyard targeting, returned cards that the graveyard still reports as held are
            // added again so their visual state is registered.
            if (phaseState.ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard)) {
                // Re-register unselected cards to graveyard visual state.
                foreach (Card card in cardsToReturn) {
                    if (actingPlayer.Graveyard.Contains(card)) {
                        actingPlayer.Graveyard.Add(card);
                    }
                }
            }

            ModalStates.Instance.Clear(ModalState.TriggeredActivateTargeting, null);
            // The modal state is cleared and actor targeting torn down on every close path.
            endTargeting(actor);
        }

        /// <summary>
        /// Handles wheel close for library targeting. The card-to-target map is stored on the
        /// target player so cleanup can find the drawn cards. OK sends the mapped targets. Any
        /// other close, including "NONE", cancels without sending an action.
        /// </summary>
        private static void onLibraryCardsSelected(
            CardWheel cardWheel,
            ActivateTargetedAbilityPhaseState phaseState,
            Player actingPlayer,
            IEntity actor,
            int abilityIndex,
            Player targetPlayer,
            int minCount,
            int maxCount,
            Dictionary<Card, ActionTarget> cardToActionTarget,
            CardWheel.SelectionEventArgs args)
        {
            ModalStates.Instance.Clear(ModalState.TriggeredActivateTargeting, null);
            targetPlayer.LibraryCardTargets = cardToActionTarget;
            if (args.SelectionControlFlags == CardWheelControlFlags.Ok) {
                var selectedTargetActions = new List<ActionTarget>();
                foreach (Card card in cardWheel.SelectedCards) {
                    XDebug.Verify(card.VisualContainer == cardWheel, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 1172);
                    ActionTarget actionTarget;
                    // A selected card with no mapped target aborts the whole selection. Nothing is
                    // sent, and every drawn card is returned.
                    if (XDebug.Verify(cardToActionTarget.TryGetValue(card, out actionTarget), default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 1174)) {
                        selectedTargetActions.Add(actionTarget);

                        // Selected cards are detached from the wheel before the action is
                        // performed.
                        card.SetVisualContainer(null);
                    } else {
                        cancelLibraryTargeting(actor, targetPlayer);
                        return;
                    }
                }
                performActivateAbilityMulti(phaseState, actor, selectedTargetActions.ToArray(), abilityIndex);

                tryCleanupLibraryCardTargets(targetPlayer);
            } else {

                cancelLibraryTargeting(actor, targetPlayer);
            }
        }

        /// <summary>
        /// Returns the drawn library cards, then tears down actor targeting.
        /// </summary>
        private static void cancelLibraryTargeting(IEntity actor, Player targetPlayer) {
            tryCleanupLibraryCardTargets(targetPlayer);
            endTargeting(actor);
        }

        /// <summary>
        /// Animates every mapped card, selected or not, back onto the top of its owner's library
        /// over the unzoom time, then drops the map so a second call does nothing.
        /// </summary>
        private static void tryCleanupLibraryCardTargets(Player targetPlayer) {
            if (targetPlayer.LibraryCardTargets != null) {
                // Reset reveal states
                foreach (var card in targetPlayer.LibraryCardTargets.Keys) {
                    card.Owner.Library.AnimateAddCardTop(card, Util.GlobalSingleton<GameDatabase>.Instance.uiData.UnzoomTime, true, false);
                }
            }

            targetPlayer.LibraryCardTargets = null;
        }

        /// <summary>
        /// Sends one chosen target as an activate-triggered-ability action for the acting player. A
        /// null target, as when the prompt is declined, is replaced with NullEntity so the action
        /// still reaches ApplyAction.
        /// </summary>
        private static void performActivateAbility(ActivateTargetedAbilityPhaseState phaseState, IEntity actor, IEntity target, int abilityIndex) {
            
            // This path supports performing the activation where the target may not have been targeted due to decline.
            // Example: May choose another target from deck instead of top five with "Top " permissives.
            if (target == null) {
                target = NullEntity.Instance;
            }

            Player actingPlayer = GameController.GetPlayer(phaseState.actingPlayerIndex);
            GameAction action = GameAction.BuildActivateTriggeredAbility(actor.BuildActionTarget(), target.BuildActionTarget(), abilityIndex);
            GamePerformer.Instance.Perform(actingPlayer, action, true, true, 0, 0, false, 0, null);
        }

        /// <summary>
        /// Same as performActivateAbility but with a prepared target array, which may be empty
        /// after a decline.
        /// </summary>
        private static void performActivateAbilityMulti(ActivateTargetedAbilityPhaseState phaseState, IEntity actor, ActionTarget[] targets, int abilityIndex) {
            Player actingPlayer = GameController.GetPlayer(phaseState.actingPlayerIndex);
            GameAction action = GameAction.BuildActivateTriggeredAbility(actor.BuildActionTarget(), targets, abilityIndex);
            GamePerformer.Instance.Perform(actingPlayer, action, true, true, 0, 0, false, 0, null);
        }

        /// <summary>
        /// Simulation side of the player's choice. The game must be in the ActivateTargetedAbility
        /// phase with a matching phase state, a player and an actor, and abilityIndex must point at
        /// an ability with the phase state's GUID. Empty targets are allowed only for declinable
        /// abilities. The ability resolves with the phase state's stored values.
        /// </summary>
        public static string ApplyAction(SGame sgame, SPlayer splayer, ISEntity sactor, ISEntity[] stargets, int abilityIndex, bool isLocalUIAction) {
            if (!XDebug.Verify(sgame != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 1248))
            {
                return "TriggeredTargetedAbilityEffect.ApplyAction - null game";
            }
            if (!XDebug.Verify(sgame.GamePhase == GamePhaseT.ActivateTargetedAbility, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 1252))
            {
                return "TriggeredTargetedAbilityEffect.ApplyAction - invalid phase state";
            }

            var phaseState = sgame.CurrentPhaseState as ActivateTargetedAbilityPhaseState;
            if (!XDebug.Verify(phaseState != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 1257))
            {
                return "TriggeredTargetedAbilityEffect.ApplyAction - null phase state";
            }
            if (!XDebug.Verify(splayer != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 1261))
            {
                return "TriggeredTargetedAbilityEffect.ApplyAction - null player";
            }
            if (!XDebug.Verify(sactor != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 1265))
            {
                return "TriggeredTargetedAbilityEffect.ApplyAction - null actor";
            }

            // Verify sync with phase state.
            SCardAbility[] abilities = sactor.Abilities.GetAbilities(sactor.CardData);
            if (!XDebug.Verify(abilities != null && abilityIndex >= 0 && abilityIndex < abilities.Length && abilities[abilityIndex].Data.guid == phaseState.ability.Data.guid, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameCore\\CardEffects\\TriggeredTargetedAbilityEffect.cs", 1270))
            {
                return "TriggeredTargetedAbilityEffect.ApplyAction - invalid ability";
            }

            // No targets, or a first target of type None, counts as declining; that is an error
            // unless the ability allows declining.
            if (stargets == null || stargets.Length == 0 || stargets[0].ActionTargetType == ActionTarget.Type.None)
            {
                if (!abilities[abilityIndex].Data.CanDeclineActivation) {
                    return "TriggeredTargetedAbilityEffect.ApplyAction - ability cannot be declined";
                }
            }

            if (sgame.IsPresentation)
            {
                using (Presentation presentation = Presentation.Build(sgame, "TriggeredTargetedAbilityEffect.ApplyAction"))
                {
                    // On a presentation game, the phase state's closing presentation is scheduled
                    // before the ability's own reveal and animation steps.
                    phaseState.PresentPreEndPhaseState(presentation);
                }
            }

            string error = activateTriggeredTargetedAbility(sgame, phaseState, splayer, sactor, abilities[abilityIndex], abilityIndex, stargets, phaseState.ValueStore, isLocalUIAction);
            if (error != null) {
                return error;
            }

            // The phase state is popped only after a successful activation; on error it stays
            // current, and the error string is returned.
            sgame.PopPhaseState();
            return null;
        }

        /// <summary>
        /// Extra data passed to the targeting controller, so a targeting session can be linked to
        /// the phase state that opened it.
        /// </summary>
        public class TargetingParams
        {
            public IID phaseStateIid;
        }
        /// <summary>
        /// Snapshot of a card's reveal bits, abilities and zone taken in the simulation, replayed
        /// later by PresentReveal on the matching client card.
        /// </summary>
        private class PresentationContext
        {
            public readonly IID Iid;
            public readonly uint Revealed;
            public readonly uint RevealedStealth;
            public readonly SAbilities Abilities;
            public readonly CardTracker.TrackedZone Zone;
            /// <summary>
            /// Zone defaults to NoChange; the calls shown in this class all pass Hand.
            /// </summary>
            public PresentationContext(IID iid, uint revealed, uint revealedStealth, SAbilities abilities, CardTracker.TrackedZone zone = CardTracker.TrackedZone.NoChange)
            {
                Iid = iid;
                Revealed = revealed;
                RevealedStealth = revealedStealth;
                Abilities = abilities;
                Zone = zone;
            }
        }
    }
}
