/*
 * Makes a player discard a number of cards from a target player's hand. The state records the
 * target by index and IID, plus the card, the ability and the count. Activate and Present hand off
 * to DiscardEffect. HardClose resolves the discard without a choice from the player: it takes the
 * whole hand when count covers it, or else random cards. It then applies a discard-effect action
 * for the acting player and returns an error string, or null on success.
 */
using System.Text;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class DiscardEffectPhaseState : BasePhaseState
    {
        /// <summary>
        /// Index and IID are both stored and hashed, but HardClose looks the target up only by
        /// index.
        /// </summary>
        public int      targetPlayerIndex;
        public IID      targetPlayerIID;

        public GUID     cardGuid;
        public GUID     abilityGuid;

        /// <summary>
        /// Cards to discard; a count of zero or less on a non-empty hand yields no targets, because
        /// the pick loop never runs.
        /// </summary>
        public int      count;

        private DiscardEffectPhaseState()
        {
        }

        /// <summary>
        /// Reads Index and Iid from targetPlayer at once, so the target must be non-null here.
        /// </summary>
        public DiscardEffectPhaseState(IID iid, SPlayer actingPlayer, SPlayer targetPlayer, GUID cardguid, GUID ability, int count)
            : base(iid, GamePhaseT.DiscardEffect, actingPlayer)
        {
            targetPlayerIndex   = targetPlayer.Index;
            targetPlayerIID     = targetPlayer.Iid;

            cardGuid    = cardguid;
            abilityGuid  = ability;

            this.count  = count;
        }

        /// <summary>
        /// cardGuid is copied here along with the other fields; the checksum does not cover it.
        /// </summary>
        public override PhaseState Clone(SGame sgame)
        {
            var that = new DiscardEffectPhaseState();

            that.clone(this);

            that.targetPlayerIndex  = targetPlayerIndex;
            that.targetPlayerIID    = targetPlayerIID;

            that.cardGuid           = cardGuid;
            that.abilityGuid        = abilityGuid;
            that.count              = count;

            return that;
        }

        public override uint Checksum(uint crc, ChecksumFlags checksumFlags = ChecksumFlags.None)
        {
            crc = base.Checksum(crc, checksumFlags);

            // The signed index and IID are cast to uint before hashing; PrintInternal must add the
            // same values in this order to print matching CRCs.
            crc = CRC32.Add((uint)targetPlayerIndex, crc);
            crc = CRC32.Add((uint)targetPlayerIID, crc);

            crc = CRC32.Add(abilityGuid.value, crc);
            crc = CRC32.Add(count, crc);

            return crc;
        }

        protected override uint PrintInternal(StringBuilder strb, uint crc, ChecksumFlags checksumFlags = ChecksumFlags.None)
        {
            crc = base.PrintInternal(strb, crc, checksumFlags);

            strb.AppendFormat("targetPlayerIndex:{0} [{1:x}]\n", targetPlayerIndex, crc = CRC32.Add((uint)targetPlayerIndex, crc));
            strb.AppendFormat("targetPlayerIID:{0} [{1:x}]\n", targetPlayerIID, crc = CRC32.Add((uint)targetPlayerIID, crc));

            strb.AppendFormat("abilityGuid:{0} [{1:x}]\n", abilityGuid, crc = CRC32.Add(abilityGuid.value, crc));
            strb.AppendFormat("count:{0} [{1:x}]\n", count, crc = CRC32.Add(count, crc));

            return crc;
        }

        public override void Activate(SGame sgame)
        {
            DiscardEffect.ActivatePhaseState(sgame);
        }

        public override bool CanPerform(SGame sgame, GameAction gameAction)
        {
            // The action's type is not checked: any action passes when sgame is non-null, this
            // state's acting player is the game's acting player, and that player is alive.
            return sgame != null && actingPlayerIndex == sgame.ActingPlayer && sgame.IsPlayerAlive(sgame.ActingPlayer);
        }

        public override string HardClose(SGame sgame, bool isLocalUIAction)
        {
            var actingPlayer = sgame.GetPlayer(actingPlayerIndex);

            if (actingPlayer == null)
            {
                return "invalid acting player in discard effect state";
            }

            var targetPlayer = sgame.GetPlayer(targetPlayerIndex);

            if (targetPlayer == null)
            {
                return "invalid target player in discard effect state";
            }

            var targets = new System.Collections.Generic.List<ActionTarget>();

            // For example, count 3 with a hand of 2 discards both cards, while count 2 with a hand
            // of 5 picks two cards at random.
            if (count >= targetPlayer.HandCount)
            {
                foreach (var hand in targetPlayer.hand)
                {
                    targets.Add(hand.BuildActionTarget());
                }
            }
            else
            {
                var picker = new Util.Picker<SCard>();

                picker.AddRange(targetPlayer.hand);

                // count is below the hand size here, so the picker never runs empty.
                for (int ii = 0; ii < count; ++ii)
                {
                    // Each pick draws on the game's rng and removes the card, so no card is chosen
                    // twice.
                    var card = picker.PickAndRemove(sgame.rng);

                    targets.Add(card.BuildActionTarget());
                }
            }

            // The discard is built and applied for the acting player, not the target; a non-null
            // error from ApplyAction is wrapped in the returned message.
            var ga  = GameAction.BuildDiscardEffect(actingPlayer, targets.ToArray());
            var err = GameSimulator.ApplyAction(sgame, actingPlayer.Index, ga, isLocalUIAction, null);

            if (err != null)
            {
                return "failed to resolve active discard effect: " + err;
            }

            return null;
        }

        public override void Present(SGame sgame, Presentation presentation, bool isReload)
        {
            base.Present(sgame, presentation, isReload);

            DiscardEffect.PresentDiscardChoices(sgame, presentation, this, isReload);
        }
    }
}
