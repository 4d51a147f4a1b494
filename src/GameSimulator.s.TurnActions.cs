using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public partial class GameSimulator
    {
        /////////////////////////////////////////////////////////////////////////////
        //
        // TARGET HELPERS
        //
        /////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// The player acting (sgame.ActingPlayer, set by ApplyAction), or null when it may not act
        /// now: without a phase state only on its turn and alive, otherwise as the current phase
        /// state allows.
        /// </summary>
        public static SPlayer GetActingPlayerAndCheckTurn(SGame sgame, GameAction action)
        {
            if (!sgame.IsValidPlayerIndex(sgame.ActingPlayer))
            {
                return null;
            }
            PhaseState phase = sgame.CurrentPhaseState;
            bool canPerform = phase != null
                ? phase.CanPerform(sgame, action)
                : sgame.IsPlayersTurn(sgame.ActingPlayer) && sgame.IsPlayerAlive(sgame.ActingPlayer);
            return canPerform ? sgame.GetPlayer(sgame.ActingPlayer) : null;
        }

        /// <summary>
        /// A card of splayer named by target. Unless allowNoReference, the target must also name
        /// splayer as its player.
        /// </summary>
        static SCard GetTargetCard(SPlayer splayer, ActionTarget target, bool allowNoReference = false)
        {
            if (splayer == null || target.type != ActionTarget.Type.Card)
            {
                return null;
            }
            if (!allowNoReference && target.PlayerIdx != splayer.Index)
            {
                return null;
            }
            return splayer.GetCardFromIid(splayer.SGame, target.iid);
        }

        /// <summary>
        /// A creature in play named by target, whoever controls it.
        /// </summary>
        static SCreature GetTargetCreature(SGame sgame, ActionTarget target)
        {
            if (target.type != ActionTarget.Type.Creature)
            {
                return null;
            }
            SCreature screature = sgame.GetEntity<SCreature>(target.iid);
            return SCreature.IsValid(screature) && screature.IsInPlay(sgame) ? screature : null;
        }

        /// <summary>
        /// A creature in play named by target that splayer controls.
        /// </summary>
        static SCreature GetTargetCreature(SPlayer splayer, ActionTarget target)
        {
            if (splayer == null)
            {
                return null;
            }
            SCreature screature = GetTargetCreature(splayer.SGame, target);
            return screature != null && screature.CanBeControlledBy(splayer.SGame, splayer.Index) ? screature : null;
        }

        static SPlayerModifier getTargetPlayerModifier(SPlayer splayer, ActionTarget target, ActionTarget.Type type)
        {
            if (splayer == null || target.type != type)
            {
                return null;
            }
            SPlayerModifier smodifier = splayer.SGame.GetEntity<SPlayerModifier>(target.iid);
            return smodifier != null && smodifier.HasCard && smodifier.controller == splayer.Index ? smodifier : null;
        }

        static SPlayerModifier GetTargetPlayerModifier(SPlayer splayer, ActionTarget target)
        {
            return getTargetPlayerModifier(splayer, target, ActionTarget.Type.PlayerModifier);
        }

        static SPlayerModifier GetTargetBrand(SPlayer splayer, ActionTarget target)
        {
            return getTargetPlayerModifier(splayer, target, ActionTarget.Type.Brand);
        }

        /// <summary>
        /// The index of a lane of splayer's team named by target, or null.
        /// </summary>
        static int? GetTargetLaneIdx(SPlayer splayer, ActionTarget target)
        {
            if (splayer == null || target.type != ActionTarget.Type.Lane || target.TeamIdx != splayer.TeamIndex)
            {
                return null;
            }
            STeam steam = splayer.SGame.GetTeam(target.TeamIdx);
            if (steam == null || target.index < 0 || target.index >= steam.lanes.Count)
            {
                return null;
            }
            return target.index;
        }

        /// <summary>
        /// Resolves each target to its entity (None to NullSEntity, a lane to its lane entity, a
        /// modifier slot to its player's slot).
        /// Targets that resolve to nothing are left out, so callers compare the lengths.
        /// </summary>
        static ISEntity[] GetEntitiesFromActionTargets(SGame sgame, ActionTarget[] targets)
        {
            if (targets == null)
            {
                return null;
            }
            var entities = new List<ISEntity>(targets.Length);
            foreach (ActionTarget target in targets)
            {
                ISEntity entity;
                switch (target.type)
                {
                    case ActionTarget.Type.None:
                        entity = NullSEntity.Instance;
                        break;
                    case ActionTarget.Type.Lane:
                        STeam steam = target.TeamIdx >= 0 && target.TeamIdx < sgame.teams.Length ? sgame.GetTeam(target.TeamIdx) : null;
                        entity = steam != null && target.index >= 0 && target.index < steam.lanes.Count ? steam.GetLaneEntity(target.index) : null;
                        break;
                    case ActionTarget.Type.Player:
                        entity = sgame.IsValidPlayerIndex(target.PlayerIdx) ? sgame.GetPlayer(target.PlayerIdx) : null;
                        break;
                    case ActionTarget.Type.PlayerModifierSlot:
                        entity = sgame.IsValidPlayerIndex(target.PlayerIdx) ? sgame.GetPlayer(target.PlayerIdx).GetPlayerModifierSlot(target.index) : null;
                        break;
                    default:
                        entity = sgame.GetEntity(target.iid);
                        break;
                }
                if (entity != null)
                {
                    entities.Add(entity);
                }
            }
            return entities.ToArray();
        }

        /// <summary>
        /// Breaks the stealth of a creature that enters combat; the caller presents the reveals of
        /// the creatures it collects.
        /// </summary>
        static void tryRevealCreatureStealth(SGame sgame, SCreature screature, ref List<SCreature> revealedCreatures)
        {
            if (screature == null || !screature.HasCard || !screature.HasStealth || screature.HasBrokenStealth)
            {
                return;
            }
            if (screature.SCard.revealedStealth != sgame.AllPlayersRevealedFlags)
            {
                screature.RevealStealthAll(sgame);
            }
            screature.HasBrokenStealth = true;
            SAbilities.TriggerAbilities(new SActivationContext(sgame, screature, Trigger.BreakStealth, screature));
            if (revealedCreatures == null)
            {
                revealedCreatures = new List<SCreature>();
            }
            revealedCreatures.Add(screature);
        }

        static int getMaxStartingHandSize(SGame sgame)
        {
            int max = 0;
            foreach (SPlayer splayer in sgame.players)
            {
                max = Math.Max(max, splayer.StartingHandSize);
            }
            return max;
        }

        /////////////////////////////////////////////////////////////////////////////
        //
        // MOVE
        //
        /////////////////////////////////////////////////////////////////////////////

        static string ApplyMoveAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            presentation.DebugDesc = "ApplyMoveAction";

            SPlayer splayer = GetActingPlayerAndCheckTurn(sgame, action);
            if (splayer == null)
            {
                return "invalid Move action: invalid acting player";
            }

            SCreature screature = GetTargetCreature(splayer, action.actor);
            if (screature == null)
            {
                return "invalid Move action: invalid creature";
            }

            int? targetLaneIdx = GetTargetLaneIdx(splayer, action.Target);
            if (targetLaneIdx == null)
            {
                return "invalid Move action: invalid target lane";
            }

            // A lane held by another creature takes a SwapMove.
            STeam steam = screature.Team;
            int dstLane = targetLaneIdx.Value;
            if (steam.GetCreatureFromLane(dstLane) != null)
            {
                return "invalid Move action: target lane is occupied";
            }

            int lanePlayer = sgame.GetDefaultPlayerIndexFromTeamAndLaneIndex(steam.TeamIndex, dstLane);
            if (!screature.CanMoveToLane(sgame, splayer.Index, lanePlayer, steam.TeamIndex, dstLane))
            {
                return "invalid Move action: creature cannot move to lane";
            }

            int srcLane = screature.lane;
            screature.ConsumeMoveAction();
            moveCreature(sgame, steam, screature, srcLane, dstLane, presentation);

            cancelSoftEndTurn(sgame, splayer, presentation);
            return null;
        }

        static string ApplySwapMoveAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            presentation.DebugDesc = "ApplySwapMoveAction";

            SPlayer splayer = GetActingPlayerAndCheckTurn(sgame, action);
            if (splayer == null)
            {
                return "invalid SwapMove action: invalid acting player";
            }

            SCreature screature = GetTargetCreature(splayer, action.actor);
            if (screature == null)
            {
                return "invalid SwapMove action: invalid creature";
            }

            // The other creature must be an ally the same player may move as well.
            SCreature other = GetTargetCreature(splayer, action.Target);
            if (other == null || other == screature || other.Team != screature.Team)
            {
                return "invalid SwapMove action: invalid creature to swap with";
            }

            STeam steam = screature.Team;
            int srcLane = screature.lane;
            int dstLane = other.lane;
            int lanePlayer = sgame.GetDefaultPlayerIndexFromTeamAndLaneIndex(steam.TeamIndex, dstLane);
            if (!screature.CanMoveToLane(sgame, splayer.Index, lanePlayer, steam.TeamIndex, dstLane))
            {
                return "invalid SwapMove action: creatures cannot swap";
            }

            screature.ConsumeMoveAction();
            other.ConsumeMoveAction();

            // Both leave their lanes before either enters, so no lane ever holds two creatures.
            steam.RemoveCreatureFromLane(screature);
            steam.RemoveCreatureFromLane(other);
            moveCreature(sgame, steam, screature, srcLane, dstLane, presentation, false);
            moveCreature(sgame, steam, other, dstLane, srcLane, presentation, false);

            cancelSoftEndTurn(sgame, splayer, presentation);
            return null;
        }

        /// <summary>
        /// Puts the creature in its new lane, fires its Move triggers and presents the move.
        /// </summary>
        static void moveCreature(SGame sgame, STeam steam, SCreature screature, int srcLane, int dstLane, Presentation presentation, bool removeFromLane = true)
        {
            if (removeFromLane)
            {
                steam.RemoveCreatureFromLane(screature);
            }
            steam.AddCreatureToLane(screature, dstLane);
            screature.MovedThisTurn = true;

            SAbilities.TriggerAbilities(new SActivationContext(sgame, screature, Trigger.Move, screature, srcLane, dstLane));

            if (presentation.IsActive)
            {
                const float moveAnimTime = 0.75f;
                IID creatureIid = screature.Iid;
                IID laneIid = steam.GetLaneEntity(dstLane).Iid;
                int playerIndex = screature.GetPlayerIdx(sgame);
                var cflags = screature.flags;
                presentation.Block(laneIid, PresentationChannel.Property, 0f, 0f);
                presentation.Sequence(creatureIid, PresentationChannel.Position | PresentationChannel.Fx, 0f, moveAnimTime, () =>
                {
                    if (GameController.Instance.Players.IsValidIdx(playerIndex))
                    {
                        Player player = GameController.GetPlayer(playerIndex);
                        Creature creature = GameController.Instance.TryGetObject<Creature>(creatureIid);
                        if (player != null && creature != null)
                        {
                            player.RemoveCreatureFromLane(creature);
                            player.AddCreatureToLane(creature, player.GetLaneByIndex(dstLane), creature.GetLaneLine(), true);
                            creature.Flags = cflags;
                            creature.UpdateActionIndicators();
                        }
                    }
                });
            }
        }

        /////////////////////////////////////////////////////////////////////////////
        //
        // DISCARD
        //
        /////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Discards cards chosen from the acting player's hand. An end-of-turn discard (value0 1)
        /// may not take the hand below its limit.
        /// </summary>
        static string ApplyDiscard(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            presentation.DebugDesc = "ApplyDiscard";

            SPlayer splayer = GetActingPlayerAndCheckTurn(sgame, action);
            if (splayer == null)
            {
                return "invalid Discard action: invalid acting player";
            }

            if (action.TargetCount == 0)
            {
                return "invalid Discard action: no cards";
            }

            var scards = new List<SCard>(action.TargetCount);
            foreach (ActionTarget target in action.targets)
            {
                SCard scard = GetTargetCard(splayer, target);
                if (scard == null || splayer.GetIndexInHand(scard) < 0 || scards.Contains(scard))
                {
                    return "invalid Discard action: card is not in hand";
                }
                scards.Add(scard);
            }

            if (action.value0 != 0 && splayer.HandCount - scards.Count < splayer.HandCountMax)
            {
                return "invalid Discard action: discarding below the hand limit";
            }

            string error = DiscardEffect.DiscardCard(sgame, splayer, scards);
            if (error != null)
            {
                return "invalid Discard action: " + error;
            }
            return null;
        }

        /////////////////////////////////////////////////////////////////////////////
        //
        // END TURN
        //
        /////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// A player of the current turn raises its end-turn stage. Ready asks to end; once every
        /// player of the turn is ready the local ones are asked for a hard end (in four-player games
        /// the game then waits in the EndTurn phase, for discards and hard ends only). When every
        /// one has ended hard (or by the timer), hands above their limit are discarded at random,
        /// the end-of-turn steps run (EndTurn) and a pending EndTurn phase state is pushed, which
        /// ApplyAction's trigger processing activates to finalize the turn (FinalizeEndTurn).
        /// </summary>
        static string ApplyEndTurnAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            // ApplyAction has cleared the acting player; the ending player is the actor.
            if (action.actor.type != ActionTarget.Type.Player || !sgame.IsValidPlayerIndex(action.actor.PlayerIdx))
            {
                return "invalid EndTurn action: invalid player";
            }
            SPlayer splayer = sgame.GetPlayer(action.actor.PlayerIdx);
            if (!splayer.IsCurrentTurn || !splayer.IsAlive)
            {
                return "invalid EndTurn action: not the player's turn";
            }

            PhaseState phase = sgame.CurrentPhaseState;
            if (phase != null && phase.GamePhase != GamePhaseT.EndTurn)
            {
                return "invalid EndTurn action: a decision is pending";
            }

            var stage = (EndTurnStage)action.value0;
            if (stage < EndTurnStage.Ready || stage > EndTurnStage.Timer)
            {
                return "invalid EndTurn action: invalid stage";
            }

            if (stage > splayer.EndTurnStage)
            {
                splayer.EndTurnStage = stage;
                if (presentation.IsActive)
                {
                    int playerIndex = splayer.Index;
                    presentation.Sequence(splayer.Iid, PresentationChannel.None, 0f, 0f, () =>
                    {
                        Player player = GameController.GetPlayer(playerIndex);
                        if (player != null && player.EndTurnStage < stage)
                        {
                            player.EndTurnStage = stage;
                        }
                    });
                }
            }

            if (!areAllTurnPlayersEnding(sgame, EndTurnStage.Hard))
            {
                if (sgame.IsFourPlayer && areAllTurnPlayersEnding(sgame, EndTurnStage.Ready))
                {
                    sgame.GamePhase = GamePhaseT.EndTurn;
                }
                checkAndPresentHardEnd(sgame, presentation);
                return null;
            }

            foreach (SPlayer p in sgame.players)
            {
                if (p.IsCurrentTurn && p.HandCount > p.HandCountMax)
                {
                    // Forced end with too many cards: the excess goes at random.
                    var picker = new Picker<SCard>();
                    picker.AddRange(p.hand);
                    var discards = new List<SCard>();
                    for (int excess = p.HandCount - p.HandCountMax; excess > 0; --excess)
                    {
                        discards.Add(picker.PickAndRemove(sgame.rng));
                    }
                    string error = DiscardEffect.DiscardCard(sgame, p, discards);
                    if (error != null)
                    {
                        return "invalid EndTurn action: " + error;
                    }
                }
            }

            // The end-of-turn steps run first; the pending EndTurn phase state then finalizes the
            // turn once ApplyAction has settled the trigger queue.
            string endTurnError = EndTurn(sgame, presentation, isLocalUIAction);
            if (endTurnError != null)
            {
                return endTurnError;
            }
            sgame.PushEndTurnPhaseState();
            return null;
        }

        static bool areAllTurnPlayersEnding(SGame sgame, EndTurnStage stage)
        {
            foreach (SPlayer p in sgame.players)
            {
                if (p.IsCurrentTurn && p.IsAlive && p.EndTurnStage < stage)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// When every player of the turn is ready but the turn has not ended, the local players
        /// are asked (in the presentation) to end it hard.
        /// </summary>
        static void checkAndPresentHardEnd(SGame sgame, Presentation presentation)
        {
            if (!presentation.IsActive || !sgame.IsGameOn
                || !areAllTurnPlayersEnding(sgame, EndTurnStage.Ready) || areAllTurnPlayersEnding(sgame, EndTurnStage.Hard))
            {
                return;
            }
            int turn = sgame.Turn;
            presentation.Sequence(Globals.GameIid, PresentationChannel.None, 0f, () =>
            {
                SceneSingleton<GameController>.Instance.EndTurnAll(turn);
            });
        }

        /// <summary>
        /// Ends the turn once its end-of-turn steps are done: the creatures of the ending team
        /// finalize, the next player's turn begins and draws.
        /// </summary>
        public static void FinalizeEndTurn(SGame sgame, bool isLocalUIAction)
        {
            if (sgame.IsPresentation)
            {
                using (Presentation presentation = Presentation.Build(sgame, "FinalizeEndTurn"))
                {
                    presentation.UpdateTimeToCurrent(0f);
                    presentation.Sequence(Globals.GameIid, PresentationChannel.None, 0f, () =>
                    {
                        ModalStates.Instance.Set(ModalState.BetweenTurns, null);
                        GameController.Instance.OnTurnEndedPresentation();
                    });
                }
            }

            int ci = sgame.CurrentTeam;
            sgame.teams[ci].FinalizeEndTurn(sgame, true);
            sgame.teams[1 - ci].FinalizeEndTurn(sgame, false);

            sgame.NextTurn();
            BeginTurn(sgame, true);
        }

        /////////////////////////////////////////////////////////////////////////////
        //
        // CONCEDE, RETRY, FORCE DECISION
        //
        /////////////////////////////////////////////////////////////////////////////

        static SPlayer getActorPlayer(SGame sgame, GameAction action)
        {
            return action.actor.type == ActionTarget.Type.Player && sgame.IsValidPlayerIndex(action.actor.PlayerIdx)
                ? sgame.GetPlayer(action.actor.PlayerIdx) : null;
        }

        /// <summary>
        /// The conceding player drops to 0 health, which ends the game.
        /// </summary>
        static string ApplyConcedeAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            SPlayer splayer = getActorPlayer(sgame, action);
            if (splayer == null || splayer.Index != sgame.ActingPlayer)
            {
                return "invalid Concede action: invalid player";
            }
            if (sgame.IsGameOver || !splayer.IsAlive)
            {
                return "invalid Concede action: game is over";
            }
            splayer.SetHealth(sgame, splayer, 0, false);
            return null;
        }

        /// <summary>
        /// A puzzle is given up to be played again: the game ends as a loss marked Retry.
        /// </summary>
        static string ApplyRetryAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            SPlayer splayer = getActorPlayer(sgame, action);
            if (splayer == null || splayer.Index != sgame.ActingPlayer)
            {
                return "invalid Retry action: invalid player";
            }
            if (sgame.IsGameOver || !splayer.IsAlive)
            {
                return "invalid Retry action: game is over";
            }
            sgame.Retry = true;
            splayer.SetHealth(sgame, splayer, 0, false);
            return null;
        }

        /// <summary>
        /// The deciding player's time is up: the pending decision is closed for it.
        /// </summary>
        static string ApplyForceDecision(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            PhaseState phase = sgame.CurrentPhaseState;
            if (phase == null)
            {
                return "invalid ForceDecision action: no decision pending";
            }
            if (!phase.CanAct(sgame, sgame.ActingPlayer))
            {
                return "invalid ForceDecision action: not the deciding player";
            }
            return phase.HardClose(sgame, isLocalUIAction);
        }

        /// <summary>
        /// At the end of the game the phase states still open are dropped, and the phase stays
        /// GameOver.
        /// </summary>
        static void closeOpenPhases(SGame sgame, bool isLocalUIAction)
        {
            while (sgame.CurrentPhaseState != null)
            {
                sgame.CurrentPhaseState.Cancel(sgame);
            }
            sgame.GamePhase = GamePhaseT.GameOver;
        }
    }
}
