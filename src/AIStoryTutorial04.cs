/*
 * A scripted opponent for a tutorial that lasts one round. While a burn is available, it burns any
 * hand card other than the FrekiScout one. Then, if the creature in lane 3 can attack, it attacks.
 * Otherwise, when the gem count is positive, it summons the FrekiScout card into lane 3. It
 * returns GameAction.Invalid when nothing applies and in every later round, and it builds no
 * end-turn action.
 */
using System;
using System.Linq;
using BrisaTec;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class AIStoryTutorial04 : ScriptAI
    {
        private bool tutorialActive = false;

        private static readonly BrisaTec.GUID FrekiScoutCardGuid = new BrisaTec.GUID(551509847956179085ul);

        private const int FrekiScoutLaneIndex = 3;
        public AIStoryTutorial04(AIData aiData, SGame sgame, int playerIndex, ulong rngseed) : base(aiData, sgame, playerIndex, rngseed)
        {
            tutorialActive = TutorialController.IsActive();
        }

        protected override GameAction Think(SGame sgame)
        {
            SPlayer splayer = sgame.GetPlayer(this.PlayerIndex);
            STeam steam = splayer.Team;

            int oppositePlayerIndex = sgame.GetOppositePlayerIndex(this.PlayerIndex);
            SPlayer opponentSPlayer = sgame.GetPlayer(oppositePlayerIndex);
            STeam opponentSTeam = opponentSPlayer.Team;

            // Turn counts each player's turn, so only Turn values below the player count give
            // round 1 and take the scripted branch.
            int currentTurn = (sgame.Turn / sgame.players.Count) + 1;

            if (BrisaTec.XDebug.Verify(splayer != null, BrisaTec.ParamGuard.Default))
            {
                if (BrisaTec.XDebug.Verify(opponentSPlayer != null, BrisaTec.ParamGuard.Default))
                {
                    if (tutorialActive &&
                        currentTurn == 1) // Hallowed Mother explanation does not have multiple turns
                    {
                        if (splayer.IsBurnActionAvailable)
                        {
                            // Burning skips the FrekiScout card, so it is still in hand for the
                            // summon below.
                            SCard cardToBurn = splayer.hand.Find(card => card.CardGuid != FrekiScoutCardGuid);
                            if (BrisaTec.XDebug.Verify(cardToBurn != null, BrisaTec.ParamGuard.Default))
                            {
                                return GameAction.BuildBurn(cardToBurn);
                            }
                        }

                        // Once the scout is in lane 3 and able to attack, attacking comes before
                        // any summon.
                        SCreature attackerLane3 = steam.GetCreatureFromLane(FrekiScoutLaneIndex);
                        // ActingPlayer is set to this AI before CanAttack receives the game state.
                        sgame.ActingPlayer = PlayerIndex;
                        if (attackerLane3 != null && attackerLane3.CanAttack(sgame))
                            {
                            // let's search for creature to attack
                            SCreature targetSCreature = opponentSTeam.GetCreatureFromLane(attackerLane3.lane);
                            // Targets are tried in the order same lane, then lane - 1, then lane +
                            // 1, and otherwise the player. For example, an attacker in lane 3
                            // checks lanes 3, 2 and then 4.
                            if (targetSCreature == null)
                            {
                                // attack left lane
                                targetSCreature = opponentSTeam.GetCreatureFromLane(attackerLane3.lane - 1);
                            }
                            if (targetSCreature == null)
                            {
                                // attack right lane
                                targetSCreature = opponentSTeam.GetCreatureFromLane(attackerLane3.lane + 1);
                            }

                            if (targetSCreature != null)
                            {
                                return GameAction.BuildAttack(attackerLane3, ActionTarget.BuildCreature(targetSCreature));
                            }

                            // attack player if nothing to attack
                            return GameAction.BuildAttack(attackerLane3, ActionTarget.BuildPlayer(opponentSPlayer, attackerLane3.lane));
                        }

                        if (splayer.mana[6] > 0) // we have an artifact gem
                        {
                            SCard frekiScoutSCard = splayer.hand.Find(card => card.CardGuid == FrekiScoutCardGuid);

                            // If the card is missing or lane 3 is blocked, Verify fails and the
                            // method returns Invalid.
                            if (BrisaTec.XDebug.Verify(frekiScoutSCard != null, BrisaTec.ParamGuard.Default))
                            {
                                if (BrisaTec.XDebug.Verify(splayer.CanSummonInLane(frekiScoutSCard, FrekiScoutLaneIndex), BrisaTec.ParamGuard.Default))
                                {
                                    return GameAction.BuildSummon(frekiScoutSCard, splayer.TeamIndex, FrekiScoutLaneIndex);
                                }
                            }
                        }

                        return GameAction.Invalid;
                    }
                }
            }


            return GameAction.Invalid;
        }
    }
}
