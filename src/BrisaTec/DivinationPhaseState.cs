/*
 * Holds a pending Divination choice, in which the acting player picks from a synced list of
 * candidate cards, alongside the target player, source card, ability and requested count. Activate
 * and Present defer to DivinationEffect. HardClose draws random candidates and applies a
 * divination-choice GameAction. Candidates carry full card state, so Clone, Checksum,
 * PrintInternal and both deserialization passes walk the list, and each of them skips it when it
 * is null.
 */
using System.Collections.Generic;

using BrisaTec.Util;


namespace BrisaTec
{
    namespace Ccg
    {
        // Represents a state where a player can choose which card to draw for the [Divination] game mechanic.
        public class DivinationPhaseState : BasePhaseState
        {
            public int targetPlayerIndex;
            public IID targetPlayerIID;

            public GUID cardGuid;  // The card that has the Divination effect
            public GUID abilityGuid;  // The ability that has the Divination effect

            public int count;  // Number of cards the player should choose.
            public List<SCard> Candidates;  // The candidate cards to choose from (this is synched)

            private DivinationPhaseState() : base()
            {
            }

            // PhaseState interface implementation.

            public DivinationPhaseState(IID iid, GamePhaseT gamePhase, SPlayer actingPlayer, SPlayer targetPlayer, GUID cardguid, GUID ability, int count) : base(iid, gamePhase, actingPlayer)
            {
                this.targetPlayerIndex = targetPlayer.Index;
                this.targetPlayerIID = targetPlayer.Iid;
                this.cardGuid = cardguid;
                this.abilityGuid = ability;
                this.count = count;
            }

            /// <summary>
            /// Candidates are cloned card by card with the game passed in. A null clone is dropped,
            /// so the copied list can hold fewer cards than this one.
            /// </summary>
            public override PhaseState Clone(SGame sgame)
            {
                DivinationPhaseState clone = new DivinationPhaseState();
                clone.clone(this);

                clone.targetPlayerIndex = targetPlayerIndex;
                clone.targetPlayerIID = targetPlayerIID;

                clone.cardGuid = cardGuid;
                clone.abilityGuid = abilityGuid;

                clone.count = count;
                if (Candidates != null)
                {
                    clone.Candidates = new List<SCard>(Candidates.Count);
                    foreach (var c in Candidates)
                    {
                        SCard scardclone = c.Clone(sgame);
                        if (scardclone != null)
                            clone.Candidates.Add(scardclone);
                    }
                }

                return clone;
            }

            public override uint Checksum(uint crc, ChecksumFlags checksumFlags = ChecksumFlags.None)
            {
                crc = base.Checksum(crc, checksumFlags);

                crc = CRC32.Add((uint)targetPlayerIndex, crc);
                crc = CRC32.Add((uint)targetPlayerIID, crc);
                crc = CRC32.Add(abilityGuid.value, crc);
                // count goes in converted to float, matching PrintInternal. Changing the
                // conversion in only one of the two would make the printed CRC trace disagree with
                // Checksum.
                crc = CRC32.Add((float)count, crc);
                if (Candidates != null)
                {
                    foreach (var c in Candidates)
                        crc = c.Checksum(crc, checksumFlags);
                }

                return crc;
            }

            protected override uint PrintInternal(System.Text.StringBuilder strb, uint crc, ChecksumFlags checksumFlags = ChecksumFlags.None)
            {
                crc = base.PrintInternal(strb, crc, checksumFlags);

                strb.AppendFormat("targetPlayerIndex:{0} [{1:x}]\n", targetPlayerIndex, crc = CRC32.Add((uint)targetPlayerIndex, crc));
                strb.AppendFormat("targetPlayerIID:{0} [{1:x}]\n", targetPlayerIID, crc = CRC32.Add((uint)targetPlayerIID, crc));
                strb.AppendFormat("abilityGuid:{0} [{1:x}]\n", abilityGuid, crc = CRC32.Add(abilityGuid.value, crc));
                strb.AppendFormat("count:{0} [{1:x}]\n", count, crc = CRC32.Add((float)count, crc));
                // Candidates print inside a brace block after the scalar fields, and each card
                // folds into the running CRC in list order.
                if (Candidates != null)
                {
                    strb.Append(" DivinationChoices:{\n");
                    foreach (SCard c in Candidates)
                    {
                        crc = c.Print(strb, crc, checksumFlags);
                    }
                    strb.Append("}");
                }

                return crc;
            }

            public override bool OnAfterJsonDeserialize1Self(SGame sgame)
            {
                if (!base.OnAfterJsonDeserialize1Self(sgame))
                    return false;

                // Candidates exist only once the phase is active. When they do, the acting player
                // must exist with a matching IID, and that player's reveal mask is passed as both
                // mask arguments, so each card is restored under the acting player's mask.
                if (Candidates != null)
                {
                    SPlayer player = sgame.GetPlayer(actingPlayerIndex);
                    if (!XDebug.Verify(player != null) || !XDebug.Verify(player.Iid == actingPlayerIID))
                        return false;
                    uint playerRevealMask = sgame.RevealMask(player.Index);

                    foreach (var c in Candidates)
                    {
                        if (!c.OnAfterJsonDeserialize1Self(sgame, null, playerRevealMask, playerRevealMask))
                            return false;
                    }
                }

                return true;
            }

            public override bool OnAfterJsonDeserialize2Post(SGame sgame)
            {
                if (!base.OnAfterJsonDeserialize2Post(sgame))
                    return false;

                if (Candidates != null)
                {
                    // The per-card return value is ignored here, so this pass succeeds whenever
                    // the base pass does.
                    foreach (var c in Candidates)
                        c.OnAfterJsonDeserialize2Post(sgame, c);
                }

                return true;
            }

            public override void Activate(SGame sgame)
            {
                DivinationEffect.ActivatePhaseState(sgame);
            }

            // Automatically resolves the active Divination effect. Does NOT advance to the next phase state.
            // Returns an error message if unable to resolve the effect for any reason, otherwise null.
            public override string HardClose(SGame sgame, bool isLocalUIAction)
            {
                // This close should only be called in an active phase state
                if (Candidates == null || Candidates.Count <= 0)
                    return ("invalid divination state");
                SPlayer actingPlayer = sgame.GetPlayer(actingPlayerIndex);
                if (actingPlayer == null)
                {
                    return ("invalid acting player in divination state");
                }

                int playedCount;
                int choicesCount;
                CardAbilityData abilityData;
                int abilityIndex;
                // Only playedCount, the number of cards to pick, is used below; choicesCount,
                // abilityData and abilityIndex are filled but not read.
                DivinationEffect.GetDivinationEffect(sgame, this, out playedCount, out choicesCount, out abilityData, out abilityIndex);

                // Choose from candidates.
                // Resolve the top played cards.
                List<SCard> achosenCards = new List<SCard>();
                // Picks playedCount distinct candidates at random with the game rng, removing each
                // one from the picker. With 4 candidates and playedCount 2, two different cards
                // are chosen and two are left. The Candidates list itself is not modified.
                Picker<SCard> candidates = new Picker<SCard>();
                candidates.AddRange(Candidates);
                for (int i = 0; i < playedCount; i++)
                {
                    SCard pickedCandidate = candidates.PickAndRemove(sgame.rng);
                    achosenCards.Add(pickedCandidate);
                }

                // The choice is built and applied for the acting player, and an error is wrapped
                // into the returned message.
                GameAction gameAction = GameAction.BuildDivinationChoice(actingPlayer, achosenCards);
                string error = GameSimulator.ApplyAction(sgame, actingPlayer.Index, gameAction, isLocalUIAction);
                if (error != null)
                {
                    return ("failed to resolve active divination: " + error);
                }

                return null;
            }


            public override void Present(SGame sgame, Presentation presentation, bool isReload)
            {
                base.Present(sgame, presentation, isReload);

                // The base marquee is shown first, then the choice UI for this state, with
                // isReload forwarded unchanged.
                DivinationEffect.PresentDivinationChoices(sgame, presentation, this, isReload);
            }
        }
    }
}
