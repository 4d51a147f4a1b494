/*
 * Holds a pending Pillage choice, in which the acting player takes a player modifier referenced by
 * instance id, together with the source card. HardClose resolves it without input by choosing a
 * modifier slot and applying a pillage GameAction. Activate and Present defer to PillageEffect.
 */
using System;
using UnityEngine;

using BrisaTec.Util;
using System.Text;

namespace BrisaTec {
    namespace Ccg {
        /// <summary>
        /// Represents a state where a player resolves a Pillage effect on a player modifier
        /// </summary>
        public class PillagePhaseState : BasePhaseState {
            /// <summary>
            /// Both ids are checksummed and printed only when IgnoreIid is clear, so with that flag
            /// set this state contributes only the base fields.
            /// </summary>
            public IID SourceIid;
            public IID TargetPlayerModifierIid;

            // private constructor used for cloning
            private PillagePhaseState() : base() {
            }

            public PillagePhaseState(IID iid, SPlayer actingPlayer, IID sourceIid, IID targetPlayerModifierIid) : base(iid, GamePhaseT.Pillage, actingPlayer) {
                SourceIid = sourceIid;
                TargetPlayerModifierIid = targetPlayerModifierIid;
            }

            public override PhaseState Clone(SGame sgame) {
                PillagePhaseState clone = new PillagePhaseState();
                clone.clone(this);

                clone.SourceIid = SourceIid;
                clone.TargetPlayerModifierIid = TargetPlayerModifierIid;
                return clone;
            }

            public override uint Checksum(uint crc, ChecksumFlags checksumFlags = ChecksumFlags.None) {
                crc = base.Checksum(crc, checksumFlags);

                if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0) {
                    crc = CRC32.Add(SourceIid.value, crc);
                    crc = CRC32.Add(TargetPlayerModifierIid.value, crc);
                }

                return crc;
            }

            protected override uint PrintInternal(StringBuilder strb, uint crc, ChecksumFlags checksumFlags = ChecksumFlags.None) {
                crc = base.PrintInternal(strb, crc, checksumFlags);

                if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0) {
                    strb.AppendFormat("SourceIid:{0} [{1:x}]\n", SourceIid, crc = CRC32.Add(SourceIid.value, crc));
                    strb.AppendFormat("TargetPlayerModifierIid:{0} [{1:x}]\n", TargetPlayerModifierIid, crc = CRC32.Add(TargetPlayerModifierIid.value, crc));
                }

                return crc;
            }

            public override void Activate(SGame sgame) {
                PillageEffect.ActivatePhaseState(sgame);
            }

            public override string HardClose(SGame sgame, bool isLocalUIAction) {
                SPlayer actingPlayer = sgame.GetPlayer(actingPlayerIndex);
                if (actingPlayer == null) {
                    return "invalid acting player in PillagePhaseState";
                }

                // The source must resolve as an SCard and the target as an SPlayerModifier. A null
                // lookup for either returns an error before anything is applied.
                SCard source = sgame.GetEntity<SCard>(SourceIid);
                if (source == null) {
                    return "invalid source in PillagePhaseState";
                }

                SPlayerModifier targetModifier = sgame.GetEntity<SPlayerModifier>(TargetPlayerModifierIid);
                if (targetModifier == null) {
                    return "invalid target in PillagePhaseState";
                }

                // Prefers the slot that the acting player's cast lookup gives for the modifier's
                // card. A negative result falls back to a random slot drawn with the game rng,
                // bounded by the length of PlayerModifierSlots.
                int newSlotIndex = actingPlayer.GetCastPlayerModifierSlotIndex(targetModifier.SCard);
                if (newSlotIndex < 0) {
                    newSlotIndex = sgame.rng.GenerateInt(actingPlayer.PlayerModifierSlots.Length);
                }

                // Source and target go in as action targets along with the chosen slot. Errors are
                // wrapped, and null means the pillage resolved.
                var gameAction = GameAction.BuildPillage(source.BuildActionTarget(), targetModifier.BuildActionTarget(), newSlotIndex);
                string error = GameSimulator.ApplyAction(sgame, actingPlayer.Index, gameAction, isLocalUIAction);
                if (error != null) {
                    return "failed to resolve PillagePhaseState action: " + error;
                }

                return null;
            }

            public override void Present(SGame sgame, Presentation presentation, bool isReload) {
                base.Present(sgame, presentation, isReload);

                // The base marquee is shown first, then the replacement choices; isReload is not
                // passed on to PillageEffect.
                PillageEffect.PresentReplacementChoices(sgame, presentation, this);
            }
        }
    }
}
