/*
 * A scripted opponent for a tutorial match. Think does not search; it picks a fixed action from
 * the round number and the current hand. In round one it burns the first hand card when a burn is
 * available and otherwise ends the turn. In round two it burns, or summons the first hand card
 * facing the first enemy creature, and then ends the turn. In any other round, or when the
 * tutorial is inactive, it returns GameAction.Invalid.
 */
using System;
using BrisaTec;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class AIStoryTutorial01 : ScriptAI
    {
        private bool tutorialActive = false;

        public AIStoryTutorial01(AIData aiData, SGame sgame, int playerIndex, ulong rngseed) : base(aiData, sgame, playerIndex, rngseed)
        {
            // This is read once at construction, so starting or stopping the tutorial later does
            // not change this instance's behavior.
            tutorialActive = TutorialController.IsActive();
        }

        protected override GameAction Think(SGame sgame)
        {
            SPlayer splayer = sgame.GetPlayer(this.PlayerIndex);
            STeam steam = splayer.Team;

            int oppositePlayerIndex = sgame.GetOppositePlayerIndex(this.PlayerIndex);
            SPlayer opponentSPlayer = sgame.GetPlayer(oppositePlayerIndex);
            STeam opponentSTeam = opponentSPlayer.Team;

            // Turn counts single player turns, so dividing by the player count gives a 1-based
            // round. With two players, Turn 0 and 1 are round 1, and Turn 2 and 3 are round 2.
            int currentTurn = (sgame.Turn / sgame.players.Count) + 1;

            // This lane is used for the round-two summon when the opponent has no creatures.
            int phaseTwoLane = 3;

            if (BrisaTec.XDebug.Verify(splayer != null, BrisaTec.ParamGuard.Default))
            {
                if (BrisaTec.XDebug.Verify(opponentSPlayer != null, BrisaTec.ParamGuard.Default))
                {
                    if (tutorialActive)
                    {
                        switch (currentTurn)
                        {
                            case 1:
                            {
                                if (splayer.IsBurnActionAvailable)
                                {
                                    int handIndex = 0;
                                    SCard cardToBurn = splayer.GetCardInHand(handIndex);
                                    if (BrisaTec.XDebug.Verify(cardToBurn != null, BrisaTec.ParamGuard.Default))
                                    {
                                        return GameAction.BuildBurn(cardToBurn);
                                    }
                                }

                                return GameAction.BuildEndTurn(splayer, EndTurnStage.Ready);
                            }

                            case 2:
                            {
                                if (splayer.IsBurnActionAvailable)
                                {
                                    int handIndex = 0;
                                    SCard cardToBurn = splayer.GetCardInHand(handIndex);
                                    if (BrisaTec.XDebug.Verify(cardToBurn != null, BrisaTec.ParamGuard.Default))
                                    {
                                        return GameAction.BuildBurn(cardToBurn);
                                    }
                                }
                                else
                                {
                                    if (splayer.mana[6] > 0) // we have an artifact gem
                                    {
                                        int handIndex = 0;
                                        SCard cardToPlay = splayer.GetCardInHand(handIndex);
                                        int targetLane = phaseTwoLane;

                                        // Only the first enemy creature in Creatures order counts,
                                        // because the loop breaks at once. On an empty enemy
                                        // board, targetLane stays 3.
                                        foreach (SCreature target in opponentSPlayer.Lanes.Creatures)
                                        {
                                            targetLane = target.lane;
                                            break;
                                        }
                                        // If this lane cannot be summoned into, the branch is
                                        // skipped and the turn ends below.
                                        if (BrisaTec.XDebug.Verify(splayer.CanSummonInLane(cardToPlay, targetLane), BrisaTec.ParamGuard.Default))
                                        {
                                            return GameAction.BuildSummon(cardToPlay, splayer.TeamIndex, targetLane);
                                        }
                                    }
                                }

                                return GameAction.BuildEndTurn(splayer, EndTurnStage.Ready);
                            }
                        }
                    }
                }
            }

            // This is reached when the tutorial is off, the round has no script, or a player check
            // fails.
            return GameAction.Invalid;
        }
    }
}
