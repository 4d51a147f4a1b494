/*
 * Holds a pending DrawACardAndShuffleIt choice, in which the acting player selects cards from the
 * target player's hand to shuffle into the library. It records the acting entity, target player,
 * source card, ability, effect index and allowed count range. Activate and Present defer to
 * DrawCardAndShuffleEffect. HardClose resolves the choice without input by taking one random card
 * from the target's hand and applying a shuffle-into-library GameAction.
 */
using System.Collections.Generic;

using BrisaTec.Util;

using SPlayerActionMask = System.UInt32;

namespace BrisaTec
{
    namespace Ccg
    {
        // Represents a state where a player can choose which cards to draw (to then shuffle into library)
        // for the [DrawACardAndShuffleIt] game mechanic.
        public class DrawCardAndShufflePhaseState : BasePhaseState
        {
            public IID actorIid;
            public int targetPlayerIndex;
            public IID targetPlayerIID;

            /// <summary>
            /// The allowed range for the number of cards chosen; both bounds go into the checksum.
            /// </summary>
            public int minCount;
            public int maxCount;

            public GUID cardGuid;  // The card that has the DrawAndShuffle effect
            public GUID abilityGuid;  // The ability that has the DrawAndShuffle effect
            public int effectIndex;  // Index of the DrawAndShuffle effect

            private DrawCardAndShufflePhaseState() : base()
            {
            }

            // PhaseState interface implementation.

            public DrawCardAndShufflePhaseState(IID iid, SPlayer actingPlayer, IID actorIid, SPlayer targetPlayer,
                    GUID cardguid, GUID ability, int effectIndex,
                    int minCount, int maxCount)
                : base(iid, GamePhaseT.DrawCardAndShuffle, actingPlayer)
            {
                this.actorIid = actorIid;

                this.targetPlayerIndex = targetPlayer.Index;
                this.targetPlayerIID = targetPlayer.Iid;

                this.cardGuid = cardguid;
                this.abilityGuid = ability;
                this.effectIndex = effectIndex;

                this.minCount = minCount;
                this.maxCount = maxCount;
            }
            
            /// <summary>
            /// cardGuid is copied along with the other fields; Checksum and PrintInternal do not
            /// include it.
            /// </summary>
            public override PhaseState Clone(SGame sgame)
            {
                DrawCardAndShufflePhaseState clone = new DrawCardAndShufflePhaseState();
                clone.clone(this);

                clone.actorIid = actorIid;

                clone.targetPlayerIndex = targetPlayerIndex;
                clone.targetPlayerIID = targetPlayerIID;

                clone.minCount = minCount;
                clone.maxCount = maxCount;

                clone.cardGuid = cardGuid;
                clone.abilityGuid = abilityGuid;
                clone.effectIndex = effectIndex;

                return clone;
            }

            /// <summary>
            /// actorIid is added by its raw value, and unlike PillagePhaseState it is not gated by
            /// IgnoreIid. effectIndex goes in as a float, matching PrintInternal.
            /// </summary>
            public override uint Checksum(uint crc, ChecksumFlags checksumFlags = ChecksumFlags.None)
            {
                crc = base.Checksum(crc, checksumFlags);

                crc = CRC32.Add(actorIid.value, crc);

                crc = CRC32.Add((uint)targetPlayerIndex, crc);
                crc = CRC32.Add((uint)targetPlayerIID, crc);
                crc = CRC32.Add(abilityGuid.value, crc);
                crc = CRC32.Add((float)effectIndex, crc);
                crc = CRC32.Add((uint)minCount, crc);
                crc = CRC32.Add((uint)maxCount, crc);

                return crc;
            }

            /// <summary>
            /// Uses the same fields, order and conversions as Checksum, so for these fields the
            /// last printed CRC equals what Checksum adds.
            /// </summary>
            protected override uint PrintInternal(System.Text.StringBuilder strb, uint crc, ChecksumFlags checksumFlags = ChecksumFlags.None)
            {
                crc = base.PrintInternal(strb, crc, checksumFlags);

                strb.AppendFormat("actorIid:{0} [{1:x}]\n", actorIid, crc = CRC32.Add(actorIid.value, crc));
                strb.AppendFormat("targetPlayerIndex:{0} [{1:x}]\n", targetPlayerIndex, crc = CRC32.Add((uint)targetPlayerIndex, crc));
                strb.AppendFormat("targetPlayerIID:{0} [{1:x}]\n", targetPlayerIID, crc = CRC32.Add((uint)targetPlayerIID, crc));
                strb.AppendFormat("abilityGuid:{0} [{1:x}]\n", abilityGuid, crc = CRC32.Add(abilityGuid.value, crc));
                strb.AppendFormat("effectIndex:{0} [{1:x}]\n", effectIndex, crc = CRC32.Add((float)effectIndex, crc));
                strb.AppendFormat("minCount:{0} [{1:x}]\n", minCount, crc = CRC32.Add((uint)minCount, crc));
                strb.AppendFormat("maxCount:{0} [{1:x}]\n", maxCount, crc = CRC32.Add((uint)maxCount, crc));

                return crc;
            }

            public override void Activate(SGame sgame)
            {
                DrawCardAndShuffleEffect.ActivatePhaseState(sgame);
            }

            // Automatically resolves the active DrawCardAndShuffle effect. Does NOT advance to the next phase state.
            // Returns an error message if unable to resolve the effect for any reason, otherwise null.
            public override string HardClose(SGame sgame, bool isLocalUIAction)
            {
                // Both players are resolved from their stored indices. If either is missing, the
                // close ends with an error before anything is applied.
                SPlayer actingPlayer = sgame.GetPlayer(actingPlayerIndex);
                if (actingPlayer == null)
                {
                    return ("invalid acting player in draw and shuffle state");
                }
                SPlayer targetPlayer = sgame.GetPlayer(targetPlayerIndex);
                if (targetPlayer == null)
                {
                    return ("invalid target player in draw and shuffle state");
                }

                // Choose from hand.
                if (targetPlayer.hand.Count <= 0)
                {
                    return ("target player has no cards in hand in draw and shuffle state");
                }
                List<SCard> achosenCards = new List<SCard>();

                // One index is drawn from the game rng with bounds 0 and hand Count-1, and that
                // single card is chosen. With a 3-card hand the bounds passed are 0 and 2.
                int idx = sgame.rng.GenerateInt(0, targetPlayer.hand.Count-1);
                achosenCards.Add(targetPlayer.hand[idx]);

                // The card comes from the target player's hand, yet the action is built and
                // applied for the acting player. A failure is wrapped into the returned error.
                GameAction gameAction = GameAction.BuildShuffleHandCardsIntoLibrary(actingPlayer, achosenCards);
                string error = GameSimulator.ApplyAction(sgame, actingPlayer.Index, gameAction, isLocalUIAction);
                if (error != null)
                {
                    return ("failed to resolve active draw and shuffle action: " + error);
                }

                return null;
            }

            public override void Present(SGame sgame, Presentation presentation, bool isReload)
            {
                base.Present(sgame, presentation, isReload);

                // The base marquee is shown first, then the effect presents the draw-and-shuffle
                // choices for this state.
                DrawCardAndShuffleEffect.PresentDrawAndShuffleChoices(presentation, sgame, this, isReload);
            }
        }
    }
}
