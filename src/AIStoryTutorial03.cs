using System;
using System.Linq;
using BrisaTec;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Scripted opponent for the third story tutorial; Stone Mother is kept in hand and every other
    /// card may be burned.
    /// </summary>
    public class AIStoryTutorial03 : ScriptAI
    {
        private bool tutorialActive = false;

        private static readonly BrisaTec.GUID StoneMotherCardGuid = new BrisaTec.GUID(807180978756029077ul);
        public AIStoryTutorial03(AIData aiData, SGame sgame, int playerIndex, ulong rngseed) : base(aiData, sgame, playerIndex, rngseed)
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

            int currentTurn = (sgame.Turn / sgame.players.Count) + 1;

            if (BrisaTec.XDebug.Verify(splayer != null, BrisaTec.ParamGuard.Default))
            {
                if (BrisaTec.XDebug.Verify(opponentSPlayer != null, BrisaTec.ParamGuard.Default))
                {
                    if (tutorialActive)
                    {
                        switch (currentTurn)
                        {
                        // 	PlayerStep1 - Use this step to explain what the Burn action does and to draw attention to the resource meter.
                        //  Hallowed Mother is not in this deck
                            case 1:
                            {
                                // Rounds 1 and 2 burn and then return Invalid instead of ending
                                // the turn.
                                if (splayer.IsBurnActionAvailable)
                                {
                                    SCard cardToBurn = splayer.hand.Find(card => card.CardGuid != StoneMotherCardGuid);
                                    if (BrisaTec.XDebug.Verify(cardToBurn != null, BrisaTec.ParamGuard.Default))
                                    {
                                        return GameAction.BuildBurn(cardToBurn);
                                    }
                                }

                                return GameAction.Invalid;
                            }

                        // 	PlayerTap3 - Use this step to explain the effect of tapping. Don't use the Burn action until it has been explained in the 	subsequent step. If the player uses the Burn action, the tutorial will halt. If that happens they have to restart the level.
                        // Hallowed Mother is not in this deck
                            case 2:
                            {
                                if (splayer.IsBurnActionAvailable)
                                {
                                    SCard cardToBurn = splayer.hand.Find(card => card.CardGuid != StoneMotherCardGuid);
                                    if (BrisaTec.XDebug.Verify(cardToBurn != null, BrisaTec.ParamGuard.Default))
                                    {
                                        return GameAction.BuildBurn(cardToBurn);
                                    }
                                }

                                return GameAction.Invalid;
                            }

                        // PlayerStep2 - Use this step to explain that Burning reduces your Fortitude and typically you don't want to do this because the goal of the game is to reduce your opponent \'s Fortitude to 0, not your own.
                            case 3:
                            {
                                if (splayer.IsBurnActionAvailable)
                                {
                                    SCard cardToBurn = splayer.hand.Find(card => card.CardGuid != StoneMotherCardGuid);
                                    if (BrisaTec.XDebug.Verify(cardToBurn != null, BrisaTec.ParamGuard.Default))
                                    {
                                        return GameAction.BuildBurn(cardToBurn);
                                    }
                                }

                                // Summon a creature than can be healled
                                GameAction action = TrySummonBlocker(splayer, opponentSPlayer);
                                if (action != GameAction.Invalid)
                                {
                                    return action;
                                }

                                // The turn ends only once Stone Mother is on the board; otherwise
                                // Invalid is returned.
                                if (splayer.Lanes.Creatures.Count(creature => creature.CardGuid == StoneMotherCardGuid) > 0)
                                {
                                    return GameAction.BuildEndTurn(splayer, EndTurnStage.Ready);
                                }
                                return GameAction.Invalid;
                            }
                        }
                    }
                }
            }

            return GameAction.Invalid;
        }
        /// <summary>
        /// Summons Stone Mother once, preferring lanes beside our own creatures, then lanes beside
        /// opposing creatures; rules are tried in the order written and the first fit wins.
        /// </summary>
        private GameAction TrySummonBlocker(SPlayer splayer, SPlayer opponent )
        {
            if (splayer.mana[6] > 0) // we have an artifact gem
            {
                SCard creatureHandSCard = null;

                bool hasStoneMother = splayer.Lanes.Creatures.Count(creature => creature.CardGuid == StoneMotherCardGuid) > 0;
                if (creatureHandSCard == null && !hasStoneMother)
                {
                    creatureHandSCard = splayer.hand.Find(card => card.CardGuid == StoneMotherCardGuid);
                }

                if (creatureHandSCard != null)
                {
                    // First we try to summon a creature in a lane that was already occupied previously,
                    // (this is to avoid sorted list sorting it according to lanePosition (it sometimes does that))
                    SLanes lanes = splayer.Lanes;
                    // First rule: a lane beside one of our creatures that is also within one lane
                    // of an opposing creature.
                    foreach(SCreature screature in lanes.Creatures)
                    {
                        int optimalLaneLeft = screature.Lane - 1; // lane left of screature if exists
                        if (splayer.CanSummonInLane(creatureHandSCard, optimalLaneLeft))
                        {
                            foreach (SCreature opponentSCreature in opponent.Lanes.Creatures)
                            {
                                if (Math.Abs(opponentSCreature.Lane - optimalLaneLeft) <= 1)
                                {
                                    return GameAction.BuildSummon(creatureHandSCard, splayer.TeamIndex, optimalLaneLeft);
                                }
                            }
                        }

                        int optimalLaneRight = screature.Lane + 1; // lane right of screature if exists
                        if (splayer.CanSummonInLane(creatureHandSCard, optimalLaneRight))
                        {
                            foreach (SCreature opponentSCreature in opponent.Lanes.Creatures)
                            {
                                if (Math.Abs(opponentSCreature.Lane - optimalLaneRight) <= 1)
                                {
                                    return GameAction.BuildSummon(creatureHandSCard, splayer.TeamIndex, optimalLaneRight);
                                }
                            }
                        }
                    }

                    // Next, try summoning a creature occupying a lane left or right of another creature occupying
                    // an already occupied lane:
                    foreach (SCreature screature in splayer.Lanes.Creatures)
                    {
                        int optimalLaneLeft = screature.Lane - 1;
                        if (splayer.CanSummonInLane(creatureHandSCard, optimalLaneLeft))
                        {
                            return GameAction.BuildSummon(creatureHandSCard, splayer.TeamIndex, optimalLaneLeft);
                        }

                        int optimalLaneRight = screature.Lane + 1;
                        if (splayer.CanSummonInLane(creatureHandSCard, optimalLaneRight))
                        {
                            return GameAction.BuildSummon(creatureHandSCard, splayer.TeamIndex, optimalLaneRight);
                        }
                    }

                    // Check if player can summon in one of opponent's occupied lane(s)
                    foreach (SCreature opponentSCreature in opponent.Lanes.Creatures)
                    {
                        int optimalLane = opponentSCreature.Lane;
                        if (splayer.CanSummonInLane(creatureHandSCard, optimalLane))
                        {
                            return GameAction.BuildSummon(creatureHandSCard, splayer.TeamIndex, optimalLane);
                        }
                    }

                    // Check if player can summon in one of the lane(s) left or right of opponent's occupied lane(s)
                    foreach (SCreature opponentSCreature in opponent.Lanes.Creatures)
                    {
                        int optimalLaneLeft = opponentSCreature.Lane - 1;
                        if (splayer.CanSummonInLane(creatureHandSCard, optimalLaneLeft))
                        {
                            return GameAction.BuildSummon(creatureHandSCard, splayer.TeamIndex, optimalLaneLeft);
                        }

                        int optimalLaneRight = opponentSCreature.Lane + 1;
                        if (splayer.CanSummonInLane(creatureHandSCard, optimalLaneRight))
                        {
                            return GameAction.BuildSummon(creatureHandSCard, splayer.TeamIndex, optimalLaneRight);
                        }
                    }
                }
            }

            return GameAction.Invalid;
    }

}
}
