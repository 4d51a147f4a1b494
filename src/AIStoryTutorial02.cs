/*
 * A scripted tutorial opponent that chooses one action per call, based on the round number. It
 * finds cards in hand and on the board by fixed GUIDs. Each round first burns a chosen card while
 * a burn is available, then tries its scripted plays. Round one summons in lane 3; round two
 * attacks, casts a spell or summons; rounds three and four summon a blocker and then attack. The
 * two helpers return GameAction.Invalid when they find nothing, so Think moves on to its next
 * option and finally ends the turn.
 */
using System;
using System.Linq;
using BrisaTec;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class AIStoryTutorial02 : ScriptAI
    {
        private bool tutorialActive = false;

        /// <summary>
        /// Find compares each hand card's CardGuid with these values. If no matching card is in
        /// hand, Find returns null and the Verify around it fails.
        /// </summary>
        private static readonly BrisaTec.GUID StrigoiPupCardGuid = new BrisaTec.GUID(501535519090742263ul);
        private static readonly BrisaTec.GUID HellionCardGuid = new BrisaTec.GUID(822085162858791767ul);
        private static readonly BrisaTec.GUID IgnitionCardGuid = new BrisaTec.GUID(343709281869802715ul);
        private static readonly BrisaTec.GUID ScruffyVampireCardGuid = new BrisaTec.GUID(602516263119843307ul);

        /// <summary>
        /// The round-one summon goes into this lane, and round two looks here for its attacker.
        /// </summary>
        private const int summonLaneIndex = 3;
        private const int summonLaneIndex2 = 4;

        public AIStoryTutorial02(AIData aiData, SGame sgame, int playerIndex, ulong rngseed) : base(aiData, sgame, playerIndex, rngseed)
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

            // This gives a 1-based round, because Turn counts each player's turn. With two
            // players, Turn 4 and 5 are round 3.
            int currentTurn = (sgame.Turn / sgame.players.Count) + 1;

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
                                // Round one: burning comes first. Once no burn is available and
                                // the gem count is positive, the scripted creature is summoned in
                                // lane 3. Otherwise the turn ends.
                                if (splayer.IsBurnActionAvailable)
                                {
                                    SCard cardToBurn = splayer.hand.Find(card => card.CardGuid == HellionCardGuid);
                                    if (BrisaTec.XDebug.Verify(cardToBurn != null, BrisaTec.ParamGuard.Default))
                                    {
                                        return GameAction.BuildBurn(cardToBurn);
                                    }
                                }
                                else if (splayer.mana[6] > 0)
                                {
                                    // Summoning creature in hand
                                    SCard cardToSummon = splayer.hand.Find(card => card.CardGuid == StrigoiPupCardGuid);

                                    if (BrisaTec.XDebug.Verify(cardToSummon != null, BrisaTec.ParamGuard.Default))
                                    {
                                        int laneIdx = summonLaneIndex;

                                        bool canSummon = splayer.CanSummonInLane(cardToSummon, laneIdx);

                                        if (BrisaTec.XDebug.Verify(canSummon, BrisaTec.ParamGuard.Default))
                                        {
                                            return GameAction.BuildSummon(cardToSummon, splayer.TeamIndex, laneIdx);
                                        }
                                    }
                                }

                                return GameAction.BuildEndTurn(splayer, EndTurnStage.Ready);
                            }
                            case 2:
                            {
                                if (splayer.IsBurnActionAvailable)
                                {
                                    SCard cardToBurn = splayer.hand.Find(card => card.CardGuid == HellionCardGuid);
                                    if (BrisaTec.XDebug.Verify(cardToBurn != null, BrisaTec.ParamGuard.Default))
                                    {
                                        return GameAction.BuildBurn(cardToBurn);
                                    }
                                }

                                // Round two: if the creature in lane 3 can attack, it attacks
                                // before a spell or summon is considered.
                                SCreature attackerLane3 = steam.GetCreatureFromLane(summonLaneIndex);
                                // ActingPlayer is set to this AI before CanAttack receives the
                                // game state.
                                sgame.ActingPlayer = PlayerIndex;
                                if (attackerLane3 != null && attackerLane3.CanAttack(sgame))
                                    {
                                    // let's search for creature to attack
                                    SCreature targetSCreature = opponentSTeam.GetCreatureFromLane(attackerLane3.lane);
                                    // Targets are tried in the order same lane, left lane, right
                                    // lane. For example, an attacker in lane 3 checks enemy lanes
                                    // 3, 2 and then 4. If all are empty, it attacks the player.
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
                                    // With an empty enemy board, the spell card is cast at the
                                    // opponent if it is in hand. Otherwise a blocker is taken only
                                    // from the three scripted GUIDs, because allowAnyCreature is
                                    // false.
                                    SCreature opponentSCreature = opponentSPlayer.Lanes.Creatures.FirstOrDefault();
                                    if (opponentSCreature == null)
                                    {
                                        SCard ignitionSCard = splayer.hand.Find(card => card.CardGuid == IgnitionCardGuid);

                                        if (ignitionSCard != null)
                                        {
                                            return GameAction.BuildCastSpell(ignitionSCard, opponentSPlayer.BuildActionTarget());
                                        }
                                    }
                                    else
                                    {
                                        GameAction action = TrySummonBlocker(splayer, opponentSPlayer, false);
                                        if (action != GameAction.Invalid)
                                        {
                                            return action;
                                        }
                                    }
                                }

                                // This is reached when no attack, spell or summon applies.
                                return GameAction.BuildEndTurn(splayer, EndTurnStage.Ready);
                            }
                            case 3:
                            {
                                // Rounds three and four use the same order: burn, then summon a
                                // blocker with any affordable creature allowed, then attack.
                                if (splayer.IsBurnActionAvailable)
                                {
                                    SCard cardToBurn = splayer.hand.Find(card => card.CardGuid == HellionCardGuid);
                                    if (BrisaTec.XDebug.Verify(cardToBurn != null, BrisaTec.ParamGuard.Default))
                                    {
                                        return GameAction.BuildBurn(cardToBurn);
                                    }
                                }

                                // Try to summon a creature that can block
                                GameAction action = TrySummonBlocker(splayer, opponentSPlayer, true);
                                if (action != GameAction.Invalid)
                                {
                                    return action;
                                }

                                // Attack creature that is not a lurker, but could potentially block
                                action = TryAttackNoLurkerBlocker(sgame, splayer, opponentSPlayer);
                                if (action != GameAction.Invalid)
                                {
                                    return action;
                                }

                                return GameAction.BuildEndTurn(splayer, EndTurnStage.Ready);
                            }
                            case 4:
                            {
                                if (splayer.IsBurnActionAvailable)
                                {
                                    // Round four burns the first hand card that does not have the
                                    // ScruffyVampire GUID, so that card stays available to
                                    // TrySummonBlocker.
                                    SCard cardToBurn = splayer.hand.Find(card => card.CardGuid != ScruffyVampireCardGuid);
                                    if (BrisaTec.XDebug.Verify(cardToBurn != null, BrisaTec.ParamGuard.Default))
                                    {
                                        return GameAction.BuildBurn(cardToBurn);
                                    }
                                }

                                // Try to summon a creature that can block
                                GameAction action = TrySummonBlocker(splayer, opponentSPlayer, true);
                                if (action != GameAction.Invalid)
                                {
                                    return action;
                                }

                                // Attack creature that is not a lurker, but could potentially block
                                action = TryAttackNoLurkerBlocker(sgame, splayer, opponentSPlayer);
                                if (action != GameAction.Invalid)
                                {
                                    return action;
                                }

                                return GameAction.BuildEndTurn(splayer, EndTurnStage.Ready);
                            }
                        }
                    }
                }
            }

            // This is reached when the tutorial is off, the round is past four, or a player check
            // fails.
            return GameAction.Invalid;
        }

        /// <summary>
        /// Returns true if ThreatensLane reports Lurking against any creature of the player
        /// opposite this creature's owner. With no such creatures, it returns false.
        /// </summary>
        private bool isCreatureThreateningLurker(SGame sgame, SCreature screature)
        {
            foreach (SCreature opponentSCreature in sgame.GetOppositePlayer(screature.GetPlayerIdx(sgame)).Lanes.Creatures)
            {
                if (screature.ThreatensLane(sgame, opponentSCreature.TeamIndex, opponentSCreature.Lane) == ThreatenResult.Lurking)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Works in two passes and takes the first match in Creatures order. First, any of this
        /// player's creatures that can attack hits an enemy creature whose lane it can reach and
        /// that threatens no lurker. Then a creature able to reach the opponent through its own
        /// lane attacks the player. If neither pass finds an attack, the result is Invalid.
        /// </summary>
        private GameAction TryAttackNoLurkerBlocker(SGame sgame, SPlayer splayer, SPlayer opponent)
        {
            sgame.ActingPlayer = splayer.Index;
            // Let's first try to attack an opposing creature that does not threaten a lurker
            SLanes lanes = splayer.Lanes;
            foreach (SCreature creature in lanes.Creatures)
            {
                // ActingPlayer is reassigned before each CanAttack call. So each check starts with
                // this player as the actor, even after the inner loop's calls on sgame.
                sgame.ActingPlayer = splayer.Index;
                if (creature != null && creature.CanAttack(sgame))
                {
                    foreach (SCreature opponentCreature in opponent.Lanes.Creatures)
                    {
                        if (creature.CanAttackLane(sgame, opponentCreature.GetTeamIndex(sgame), opponentCreature.lane) && !isCreatureThreateningLurker(sgame, opponentCreature))
                        {
                            return GameAction.BuildAttack(creature, ActionTarget.BuildCreature(opponentCreature));
                        }
                    }
                }
            }

            // Get any creature, and attack player if we can
            foreach (SCreature opponentCreature in splayer.Lanes.Creatures)
            {
                // This loop walks this player's own creatures. The first one that can attack and
                // can reach the opponent through the lane it stands in attacks the player.
                if (opponentCreature != null && opponentCreature.CanAttack(sgame) && opponentCreature.CanAttackPlayerThroughLane(sgame, opponent.TeamIndex, opponentCreature.lane))
                {
                    return GameAction.BuildAttack(opponentCreature, ActionTarget.BuildPlayer(opponent, opponentCreature.lane));
                }
            }
            return GameAction.Invalid;
        }

        /// <summary>
        /// Picks a card to summon in this order: StrigoiPup, then Hellion, then ScruffyVampire.
        /// Each is taken only if none with that GUID is on this player's board and one is in hand.
        /// The first pick found stops the later checks, because each one tests creatureHandSCard ==
        /// null. With allowAnyCreature true, it falls back to the first creature in hand whose cost
        /// can be paid.
        /// </summary>
        private GameAction TrySummonBlocker(SPlayer splayer, SPlayer opponent, bool allowAnyCreature)
        {
            if (splayer.mana[6] > 0) // we have an artifact gem
            {
                SCard creatureHandSCard = null;

                // A count above zero means the creature is already fielded, so that GUID is
                // skipped and not summoned a second time.
                bool hasStrigoiPup = splayer.Lanes.Creatures.Count(creature => creature.CardGuid == StrigoiPupCardGuid) > 0;
                if (creatureHandSCard == null && !hasStrigoiPup)
                {
                    creatureHandSCard = splayer.hand.Find(card => card.CardGuid == StrigoiPupCardGuid);
                }

                bool hasHellion = splayer.Lanes.Creatures.Count(creature => creature.CardGuid == HellionCardGuid) > 0;

                if (creatureHandSCard == null && !hasHellion)
                {
                    creatureHandSCard = splayer.hand.Find(card => card.CardGuid == HellionCardGuid);
                }

                bool hasScruffyVampire = splayer.Lanes.Creatures.Count(creature => creature.CardGuid == ScruffyVampireCardGuid) > 0;

                if (creatureHandSCard == null && !hasScruffyVampire)
                {
                    creatureHandSCard = splayer.hand.Find(card => card.CardGuid == ScruffyVampireCardGuid);
                }

                // Try summoning any creature we can pay for
                if (creatureHandSCard == null && allowAnyCreature==true)
                {
                    // This fallback runs only in rounds three and four, and only if none of the
                    // scripted GUIDs was chosen.
                    creatureHandSCard = splayer.hand.Find(card => card.CardData.type == CardType.Creature && splayer.CanPayCastingCost(card));
                }

                if (creatureHandSCard != null)
                {
                    // For each enemy creature, the lanes are tried opposite it, then one to the
                    // left, then one to the right. For example, an enemy in lane 2 tries lanes 2,
                    // 1 and then 3. An empty enemy board, or no open lane, gives Invalid.
                    foreach (SCreature opponentSCreature in opponent.Lanes.Creatures)
                    {
                        int optimalLane = opponentSCreature.Lane;
                        if (!splayer.CanSummonInLane(creatureHandSCard, optimalLane))
                        {
                            optimalLane = opponentSCreature.Lane - 1;
                            if (!splayer.CanSummonInLane(creatureHandSCard, optimalLane))
                            {
                                // The right lane is set without its own check, because the
                                // CanSummonInLane test below decides the final candidate.
                                optimalLane = opponentSCreature.Lane + 1;
                            }
                        }

                        if (splayer.CanSummonInLane(creatureHandSCard, optimalLane))
                        {
                            return GameAction.BuildSummon(creatureHandSCard, splayer.TeamIndex, optimalLane);
                        }
                    }
                }
            }

            return GameAction.Invalid;
        }
    }

}
