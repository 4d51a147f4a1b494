/*
 * Takes control of enemy player modifiers for the acting player. For each target, a modifier the
 * acting player already holds in a cast slot changes controller at once into that same slot, while
 * any other pushes a PillagePhaseState so the player can pick a slot. ActivatePhaseState clears
 * the pending flag and, when presenting, presents the state. PresentReplacementChoices opens slot
 * targeting on the acting player's UI and sends the chosen slot back as a Pillage GameAction,
 * which ApplyPillageAction validates against the current phase state before changing the
 * controller and popping the phase state. The string-returning methods return null on success and
 * an error message otherwise.
 */
using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    using static GamePhaseT;
    using static XDebug;
    using static BrisaTec.Util.ListExtensions;

    public class PillageEffect : BrisaTec.Ccg.CardEffect
    {
        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.Enemy | TargetFlag.PlayerModifier;


        /// <summary>
        /// CanTarget requires Success as well as no error; Success is only set inside the target
        /// loop, so with no targets the check fails.
        /// </summary>
        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
        {
            ActivationResult results = InternalActivate(ref context, ability, effectIndex, false);
            return results.Error == null && results.Success;
        }


        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            return InternalActivate(ref context, ability, effectIndex);
        }


        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform = true)
        {
            if (context.sgame == null || context.sgame.IsGameOver)
            {
                return new ActivationResult(ActivationResultType.GameOver, null);
            }

            SPlayer sPlayerActing = context.ActingPlayer;
            if (sPlayerActing == null)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate PillageEffect: invalid activating player");
            }

            // Starts as NoTargets and becomes Success only once a target passes the type check.
            ActivationResult results = new ActivationResult(ActivationResultType.NoTargets, null);
            InitializeActivationResultStealth(ref results, context.sactor, ability);
            
            foreach (ISEntity starget in context.GetTargets())
            {
                var targetPlayerModifier = starget as SPlayerModifier;
                if(targetPlayerModifier == null)
                {
                    // A target that is not a player modifier aborts the whole activation with an
                    // Error; in perform mode, earlier targets in the loop have already been
                    // handled.
                    return new ActivationResult(ActivationResultType.Error, "simulate PillageEffect: invalid player modifier");
                }

                TryRevealStealthAndPresent(ref results, context.sgame, context.sactor, context.STarget, null, perform);

                if(perform)
                {
                    // less confusing if pillaging your own is
                    // replacement, so that it's always controlled by other
                    // player after the pillage effect.
                    
                    bool isOwned = sPlayerActing.GetCastPlayerModifierSlotIndex(targetPlayerModifier.SCard) >= 0;
                    // A slot index of zero or more means the modifier sits in one of the acting
                    // player's cast slots; that same index becomes the destination slot, so no
                    // choice is needed.
                    if (isOwned)
                    {
                        using (Presentation presentation = Presentation.Build(context.sgame, "PillageEffect.ActivatePhaseState"))
                        {
                            int slotIndex = sPlayerActing.GetCastPlayerModifierSlotIndex(targetPlayerModifier.SCard);
                            ApplyPillageAction(sPlayerActing, targetPlayerModifier, slotIndex, presentation);
                        }
                    }
                    else
                    {
                        // Otherwise the choice is deferred: the phase state, under a freshly
                        // generated Iid, records the acting player, the source actor's Iid and the
                        // target's Iid.
                        var phaseState = new PillagePhaseState(context.sgame.GenerateIID(), sPlayerActing, context.sactor.Iid, starget.Iid);
                        context.sgame.PushPhaseState(phaseState);
                    }
                }

                results.NoTargets = false;
                results.Success = true;
            }
            return results;
        }


        /// <summary>
        /// Checks that the current phase state is a pending PillagePhaseState whose acting player,
        /// source and target modifier all still exist, then marks it no longer pending. Any failed
        /// check returns a message and leaves Pending as it was.
        /// </summary>
        public static string ActivatePhaseState(SGame sgame)
        {
            PillagePhaseState phaseState = sgame.CurrentPhaseState as PillagePhaseState;
            if (phaseState == null)
            {
                return "Null phase state";
            }

            if (!phaseState.Pending)
            {
                return "Expected PhaseState to be pending";
            }

            if (sgame.GetPlayer(phaseState.actingPlayerIndex) == null)
            {
                return "Failed to find acting player";
            }

            if (sgame.GetEntity(phaseState.SourceIid) == null)
            {
                return "Failed to find source";
            }

            if (sgame.GetEntity<SPlayerModifier>(phaseState.TargetPlayerModifierIid) == null)
            {
                return "Failed to find target player modifier";
            }

            phaseState.Pending = false;


            // PRESENTATION


            if (sgame.IsPresentation)
            {
                using (Presentation presentation = Presentation.Build(sgame,"PillageEffect.ActivatePhaseState"))
                {
                    phaseState.Present(sgame, presentation, false);
                }
            }

            return null;
        }


        public static void PresentReplacementChoices(SGame sgame, Presentation presentation, PillagePhaseState phaseState)
        {
            // Runs as a one-second sequence on the acting player across all channels; the callback
            // does nothing once the game is over, when this player's UI is hidden, or when the
            // recorder is not live.
            presentation.Sequence(phaseState.actingPlayerIID, PresentationChannel.All, 0f, 1f, () =>
            {
                if (GameController.Instance.SGame.GamePhase == GamePhaseT.GameOver)
                {
                    return;
                }

                Player player = GameController.GetPlayer(phaseState.actingPlayerIndex);
                if(!player.IsUiVisible || !GameRecorder.IsLive)
                {
                    return;
                }

                Entity source = GameController.Instance.TryGetObject<Entity>(phaseState.SourceIid);
                PlayerModifier targetPlayerModifier =GameController.Instance.GetObject<PlayerModifier>(phaseState.TargetPlayerModifierIid);
                // If the source view cannot be found, the acting player is used as the source for
                // targeting.
                IEntity sourceEntity = player;
                if (source != null)
                {
                    sourceEntity = source.IEntity;
                }

                if (Verify(sourceEntity != null)  &&  Verify(targetPlayerModifier != null))
                {
                    // An off-turn decision gets the out-of-turn time limit, but only while the
                    // turn timer is active.
                    if (player.IsCurrentTurn == false && GameController.Instance.IsTurnTimerActive())
                    {
                        player.SetDecisionTimer((float)ClientController.Instance.GameSettings.OutOfTurnDecisionTimeLimit.TotalSeconds);
                    }
                    TargetingController.Instance.GetArtifactCastTarget(player, sourceEntity, targetPlayerModifier.CardData, false,
                                                                       (target) => onArtifactReplacementTarget(target, sgame, phaseState));
                }
            });
        }


        /// <summary>
        /// Builds a Pillage GameAction from the source, the target and the chosen slot index and
        /// performs it for the acting player; nothing is sent if any of the three Verify checks
        /// fails.
        /// </summary>
        private static void onArtifactReplacementTarget(PlayerModifierSlot target, SGame sgame, PillagePhaseState phaseState)
        {
            SCard sSource = sgame.GetEntity<SCard>(phaseState.SourceIid);
            SPlayerModifier sTargetPlayerModifier = sgame.GetEntity<SPlayerModifier>(phaseState.TargetPlayerModifierIid);

            PlayerModifierSlot slot = target as PlayerModifierSlot;
            if(Verify(slot != null)  &&  Verify(sSource != null)  &&  Verify(sTargetPlayerModifier != null))
            {
                GameAction action = GameAction.BuildPillage(sSource.BuildActionTarget(), sTargetPlayerModifier.BuildActionTarget(), slot.SlotIndex);
                GamePerformer.Instance.Perform(GameController.GetPlayer(phaseState.actingPlayerIndex), action);
            }
        }


        /// <summary>
        /// Applies the slot chosen in a Pillage action. It is valid only in the Pillage game phase,
        /// with a PillagePhaseState current whose source and target match the action's actor and
        /// target, and with an acting player that passes the turn check. Any failure returns a
        /// message and leaves the phase state in place.
        /// </summary>
        public static string ApplyPillageAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            if(presentation.IsActive)
            {
                presentation.DebugDesc = "ApplyPillageAction";
            }

            if (sgame.GamePhase != Pillage)
            {
                return $"Pillage action not allowed in GamePhase {sgame.GamePhase}.";
            }

            PhaseState currentPhaseState = sgame.CurrentPhaseState;
            if (currentPhaseState == null)
            {
                return "PhaseStates is null or empty.";
            }

            PillagePhaseState phaseState = currentPhaseState as PillagePhaseState;
            if (phaseState == null)
            {
                return "Expected PillagePhaseState state.";
            }

            if (sgame.GetEntity(action.actor.iid) == null)
            {
                return "invalid Pillage action: invalid actor";
            }

            if (action.actor.iid != phaseState.SourceIid)
            {
                return "invalid Pillage action: actor doesn't match phase state";
            }

            if (action.Target.iid != phaseState.TargetPlayerModifierIid)
            {
                return "Unexpected target player modifier";
            }

            SPlayer actingPlayer = GameSimulator.GetActingPlayerAndCheckTurn(sgame, action);
            if (actingPlayer == null)
            {
                return "invalid Pillage action: invalid acting player";
            }

            SPlayerModifier targetPlayerModifier = sgame.GetEntity<SPlayerModifier>(action.Target.iid);
            if (targetPlayerModifier == null)
            {
                return "invalid targetPlayerModifier";
            }

            if (presentation.IsActive)
            {
                // present preend phase state before continuing
                phaseState.PresentPreEndPhaseState(presentation);
            }
            
            // action.value0 is used as the destination slot index on the acting player.
            ApplyPillageAction(actingPlayer, targetPlayerModifier, action.value0, presentation);

            // Cancels the acting player's decision timer, which PresentReplacementChoices may have
            // started for an off-turn choice.
            if(presentation.IsActive)
            {
                Player player = GameController.GetPlayer(actingPlayer.Index);
                if(Verify(player != null))
                {
                    player.CancelDecisionTimer();
                }
            }

            // Popped last, after every check and the controller change, which ends the Pillage
            // phase state.
            sgame.PopPhaseState();

            return null;
        }


        /// <summary>
        /// Shared by the immediate pillage of an owned modifier and by the chosen-slot action. The
        /// slot must be a valid index into the new controller's modifier slots; otherwise nothing
        /// changes and an error message is returned, and on a valid slot the result of
        /// ChangeController is passed through.
        /// </summary>
        private static string ApplyPillageAction(SPlayer newSController, SPlayerModifier starget, int slotIndex, Presentation presentation)
        {
            if(!newSController.PlayerModifierSlots.IsValidIdx(slotIndex))
            {
                return "invalid slot index";
            }

            return starget.ChangeController(newSController, slotIndex);
        }
    }
}
