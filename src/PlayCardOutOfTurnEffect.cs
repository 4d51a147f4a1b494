/*
 * Puts a player into an out-of-turn card-playing phase and handles that phase from start to
 * finish. Activation pushes a PlayCardOutOfTurnPhaseState for the acting player.
 * ActivatePhaseState later clears its Pending flag and, in presentation games, asks the phase
 * state to present itself. The static Present shows a Skip panel for a local human, starts the
 * decision timer when it is not that player's turn, and refreshes castable highlights. ApplyAction
 * checks an incoming action against the phase state, tears that UI down, hands the action to the
 * matching GameSimulator handler and pops the phase state, so DeclineActionPanel is created in
 * Present and destroyed in ApplyAction.
 */
using System;
using System.Text;
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {

    /// <summary>
    /// Play your own card out of turn.
    /// </summary>
    public class PlayCardOutOfTurnEffect : CardEffect {
        /// <summary>
        /// Each target must be a player, but the pushed phase always belongs to the acting player,
        /// not to the target.
        /// </summary>
        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyPlayer;

        /// <summary>
        /// Runs the activation as a dry run with perform false, so targeting is allowed exactly
        /// when a real activation would get through its checks without an Error.
        /// </summary>
        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling) {
            return InternalActivate(ref context, ability, 0, false).Error == null;
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex) {
            return InternalActivate(ref context, ability, effectIndex, true);
        }

        /// <summary>
        /// The result starts as NoTargets and becomes Success only after a phase state has been
        /// pushed, so an empty target list yields NoTargets.
        /// </summary>
        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform) {
            // catch the case where game ended
            if (context.sgame == null || context.sgame.IsGameOver) {
                return new ActivationResult(ActivationResultType.GameOver);
            }

            ActivationResult result = new ActivationResult(ActivationResultType.NoTargets);

            // initialize and handle effect stealth

            InitializeActivationResultStealth(ref result, context.sactor, ability);

            // iterate through targets, only valid targets should make it here

            foreach (ISEntity starget in context.GetTargets()) {

                // ensure valid target

                if (!(starget is SPlayer)) {
                    // Returns at once; any phase states pushed for earlier targets in the same
                    // call stay on the stack.
                    return new ActivationResult(ActivationResultType.Error, "simulate PlayCardGamePhaseEffect: invalid target splayer");
                }

                // no acting player?

                SPlayer actingPlayer = context.ActingPlayer;
                if (actingPlayer == null) {
                    return new ActivationResult(ActivationResultType.Error, "simulate PlayCardGamePhaseEffect: invalid acting splayer");
                }

                // if this is just evaluation, we've got the information we need, punch out

                if (!perform) {
                    // In evaluation mode the first valid target settles the answer; a fresh
                    // Success result is returned, so the stealth setup done on result is not
                    // carried into it.
                    return new ActivationResult(ActivationResultType.Success);
                }

                // present stealthing

                TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget, null, perform);

                // push to phase state

                PlayCardOutOfTurnPhaseState phaseState = new PlayCardOutOfTurnPhaseState(context.sgame.GenerateIID(), actingPlayer);
                // One phase state is pushed per target, each for the acting player, so two player
                // targets stack two out-of-turn phases for the same player.
                context.sgame.PushPhaseState(phaseState);

                // Clearing NoTargets together with setting Success records that at least one phase
                // was pushed.
                result.NoTargets = false;
                result.Success = true;
            }

            return result;
        }

        /// <summary>
        /// UI setup for an out-of-turn phase; isReload is not read here. Nothing happens when the
        /// presentation is inactive or the game is over, and all the work runs in one deferred
        /// callback keyed to the acting player's IID.
        /// </summary>
        public static void Present(SGame sgame, Presentation presentation, PlayCardOutOfTurnPhaseState phaseState, bool isReload) {

            // A missing presentation or phase state fails verification and returns without doing
            // anything.
            if (!XDebug.Verify(presentation != null && phaseState != null)) {
                return;
            }

            // active presentation

            if (presentation.IsActive) {

                // game over?

                if (sgame.IsGameOver) {
                    return;
                }

                if (!XDebug.Verify(sgame.GetPlayer(phaseState.actingPlayerIndex) != null)) {
                    return;
                }
                int actingPlayerIndex = phaseState.actingPlayerIndex;

                const float delay = 0.0f;
                // Zero offset and zero duration; when the callback runs, it looks up the UI Player
                // by the index copied into a local above.
                presentation.Sequence(phaseState.actingPlayerIID, PresentationChannel.All, 0.0f, delay, () => {

                    // get player

                    Player player = GameController.GetPlayer(actingPlayerIndex);
                    if (!XDebug.Verify(player != null)) {
                        return;
                    }

                    // decline / skip button

                    if (player.IsLocal && !player.IsAi) {

                        // load decline action panel

                        if (phaseState.DeclineActionPanel == null) {
                            // The panel is created only while the phase state has none and is
                            // reused on later calls; it is parented under the controller's
                            // DeclineActionPanelTarget.
                            DeclineActionPanel declineActionPanelPrefab = GameDatabase.Instance?.prefabs?.DeclineActionPanel;
                            RectTransform declineActionPanelTarget = GameController.Instance.DeclineActionPanelTarget;
                            // A missing prefab or parent exits the whole callback, so social
                            // notifications stay unsuspended and no timer or highlight update
                            // happens.
                            if (!XDebug.Verify(declineActionPanelPrefab != null) || !XDebug.Verify(declineActionPanelTarget != null)) {
                                return;
                            }
                            phaseState.DeclineActionPanel = UnityEngine.Object.Instantiate(declineActionPanelPrefab, declineActionPanelTarget);
                        }
                        // Social notifications stay suspended until the cleanup sequence in
                        // ApplyAction resumes them.
                        GameController.Instance.SocialNotification.Suspend(true);

                        // setup decline panel

                        phaseState.DeclineActionPanel.Show(false);
                        if (XDebug.Verify(phaseState.DeclineActionPanel.Button != null) && XDebug.Verify(phaseState.DeclineActionPanel.Button.Instance != null)) {
                            phaseState.DeclineActionPanel.Button.Instance.Interactable = true;
                            phaseState.DeclineActionPanel.Button.Text = "Skip";
                            phaseState.DeclineActionPanel.Button.LocalizeText = true;
                            // Clicking Skip calls the phase state's OnClickDeclineButton, and
                            // LocalizeText is set so the "Skip" text is localized.
                            phaseState.DeclineActionPanel.Button.Instance.SetClickAction(phaseState.OnClickDeclineButton);
                        }
                    }

                    // decision timer

                    if (!player.IsCurrentTurn && GameController.Instance.IsTurnTimerActive()) {
                        // The timer starts only when it is not this player's turn and turn timers
                        // are active; a 15-second OutOfTurnDecisionTimeLimit becomes 15.0f.
                        player.SetDecisionTimer((float)ClientController.Instance.GameSettings.OutOfTurnDecisionTimeLimit.TotalSeconds);
                    }

                    // update hand (may not be initialized until now if we're reloading directly into this phase)

                    if (player.IsUiVisible) {
                        player.Hand.UpdateCastableHighlights();
                    }
                });
            }
        }

        /// <summary>
        /// Returns an error string, or null once the action has been applied. Checks run in this
        /// order: game phase, type of the top phase state, existence of the actor, the game's
        /// acting player and the actor's player both matching the phase state, then
        /// GetActingPlayerAndCheckTurn. Any failure before the switch leaves the phase state on the
        /// stack.
        /// </summary>
        public static string ApplyAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction) {

            // config presentation

            if (presentation.IsActive) {
                presentation.DebugDesc = "ApplyPlayCardOutOfTurn";
            }

            // verify game phase

            if (sgame.GamePhase != GamePhaseT.PlayCardOutOfTurn) {
                return "PlayCardOutOfTurn action not allowed in GamePhase " + sgame.GamePhase + ".";
            }

            // The top phase state must be the one pushed by this effect's activation.
            PhaseState lastPhaseState = sgame.CurrentPhaseState;
            if (lastPhaseState == null) {
                return "PhaseStates is null or empty.";
            }

            // verify last phase state

            if (!(lastPhaseState is PlayCardOutOfTurnPhaseState phaseState)) {
                StringBuilder sb = new StringBuilder();
                // The unexpected phase state prints itself into the error message.
                lastPhaseState.Print(sb);
                return "Expected play card out of turn state, but got " + sb;
            }

            // verify action and get acting player

            if (sgame.GetEntity(action.actor.iid) == null) {
                return "invalid PlayCardOutOfTurn action: invalid actor";
            }

            if (sgame.ActingPlayer != phaseState.actingPlayerIndex) {
                return "invalid PlayCardOutOfTurn action: acting player doesn't match phase state";
            }
            if (action.actor.PlayerIdx != phaseState.actingPlayerIndex) {
                return "invalid PlayCardOutOfTurn action: actor's player doesn't match phase state";
            }

            SPlayer actingPlayer = GameSimulator.GetActingPlayerAndCheckTurn(sgame, action);
            if (actingPlayer == null) {
                return "invalid PlayCardOutOfTurn action: invalid acting player";
            }

            // intermediate cleanup

            if (presentation.IsActive) {
                // Cleanup is queued before the action's own presentation steps. It hides and
                // destroys the decline panel, resumes social notifications, cancels the decision
                // timer and refreshes castable highlights.
                phaseState.PresentPreEndPhaseState(presentation);
                presentation.Sequence(actingPlayer.iid, PresentationChannel.All, 0.0f, 0.1f, () => {

                    // destroy decline button

                    if (phaseState.DeclineActionPanel != null) {
                        // Destruction waits until the panel's fade-out ends; the field is passed
                        // by ref so the helper can act on the stored reference.
                        phaseState.DeclineActionPanel.OnFadeEndAction = () => {
                            MonoBehaviourUtil.SafeDestroyGameObject(ref phaseState.DeclineActionPanel);
                        };
                        phaseState.DeclineActionPanel.Hide(false);
                    }
                    GameController.Instance.SocialNotification.Suspend(false);

                    // update timer and hand

                    Player actingLocalPlayer = GameController.GetPlayer(phaseState.actingPlayerIndex);
                    if (XDebug.Verify(actingLocalPlayer != null)) {
                        actingLocalPlayer.CancelDecisionTimer();
                        if (XDebug.Verify(actingLocalPlayer.Hand != null)) {
                            actingLocalPlayer.Hand.UpdateCastableHighlights();
                        }
                    }
                });
            }

            // handle action

            string error = null;
            // Each cast type goes to its GameSimulator handler. A handler's error is returned but
            // does not stop the phase from being popped, and NoActionOutOfTurn (Skip) applies
            // nothing. An unrecognised type returns before the pop, so the phase stays active.
            switch (action.type) {
            case GameAction.Type.CastArtifactOutOfTurn:
                error = GameSimulator.ApplyCastArtifactOutOfTurn(sgame, actingPlayer, action, presentation, isLocalUIAction);
                break;

            case GameAction.Type.CastSpellOutOfTurn:
                error = GameSimulator.ApplyCastSpellOutOfTurn(sgame, actingPlayer, action, presentation, isLocalUIAction);
                break;

            case GameAction.Type.SummonOutOfTurn:
                error = GameSimulator.ApplySummonOutOfTurn(sgame, actingPlayer, action, presentation, isLocalUIAction);
                break;

            case GameAction.Type.EnchantLaneOutOfTurn:
                error = GameSimulator.ApplyEnchantLaneOutOfTurn(sgame, actingPlayer, action, presentation, isLocalUIAction);
                break;

            case GameAction.Type.NoActionOutOfTurn:
                break;

            default:
                return "invalid PlayCardOutOfTurn action: invalid action type";
            }

            // every accepted action ends the out of turn decision

            if (presentation.IsActive) {
                // Cancels the timer again, right away, instead of waiting for the queued cleanup.
                Player player = GameController.GetPlayer(actingPlayer.Index);
                if (XDebug.Verify(player != null)) {
                    player.CancelDecisionTimer();
                }
            }
            // Exactly one phase state is popped for every recognised action type, including when a
            // handler reported an error.
            sgame.PopPhaseState();

            return error;
        }

        /// <summary>
        /// Runs when the pushed phase state becomes current. It needs the out-of-turn phase, a
        /// pending state, and an acting player whose IID still matches the stored one. Clearing
        /// Pending makes a second call fail, so activation happens once.
        /// </summary>
        public static string ActivatePhaseState(SGame sgame) {
            if (sgame.GamePhase != GamePhaseT.PlayCardOutOfTurn) {
                return "Expected game phase to be PlayCardOutOfTurn";
            }

            PlayCardOutOfTurnPhaseState phaseState = sgame.CurrentPhaseState as PlayCardOutOfTurnPhaseState;
            if (phaseState == null) {
                return "Null PlayCardOutOfTurn";
            }
            if (!phaseState.Pending) {
                return "Expected PlayCardOutOfTurn to be pending";
            }

            SPlayer actingPlayer = sgame.GetPlayer(phaseState.actingPlayerIndex);
            if (actingPlayer == null || actingPlayer.Iid != phaseState.actingPlayerIID) {
                return "Unable to get acting player";
            }

            phaseState.Pending = false;

            if (sgame.IsPresentation) {
                // The presentation is built and then disposed by the using block around the phase
                // state's own presentation.
                using (Presentation presentation = Presentation.Build(sgame, "PlayCardOutOfTurn.ActivatePhaseState")) {
                    phaseState.Present(sgame, presentation, false);
                }
            }

            return null;
        }
    }
}
