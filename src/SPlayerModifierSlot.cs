/*
 * Represents one player-modifier slot as a game entity so that it can be targeted. Its identity is
 * a static IID made from the player index and the slot index. Every card, ability and value-store
 * member returns false, null, Invalid or a default value. The slot reports the InPlay zone and
 * lane -1, and its checksum returns the incoming value unchanged.
 */
using System;
using BrisaTec;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg {
    public class SPlayerModifierSlot : SEntity, ISEntity {
        readonly IID iid;
        readonly int playerIndex;
        readonly int slotIndex;
        public SPlayerModifierSlot(SGame sgame, int playerIndex, int slotIndex) {
            this.playerIndex = playerIndex;
            this.slotIndex = slotIndex;
            // Built once in the constructor from the two indexes and never changed afterwards.
            iid = sgame.CreateStaticIID(SGame.StaticIIDType.PlayerModifier, playerIndex, slotIndex);
        }
        public SAbilities Abilities { get { return default(SAbilities); } }
        public bool HasEffectFlag(CardEffectFlagSet flag) { return false; }
        public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.PlayerModifierSlot; } }
        public CardData CardData { get { return null; } }
        public GUID CardGuid { get { return GUID.Invalid; } }
        /// <summary>
        /// For example, player 1 slot 0 gives "Player[1].ModifierSlot[0]"; ToString returns the
        /// same text.
        /// </summary>
        public string Desc { get { return string.Format("Player[{0}].ModifierSlot[{1}]", playerIndex, slotIndex); } }
        public bool HasCard { get { return false; } }
        public TargetZone Zone { get { return TargetZone.InPlay; } }
        public IID Iid { get { return iid; } }
        public int Lane { get { return -1; } }
        public int GetPlayerIdx(SGame sgame) { return playerIndex; }
        /// <summary>
        /// Passes the stored player index to the game to look up the team.
        /// </summary>
        public int GetTeamIndex(SGame sgame) { return sgame.GetTeamIndex(playerIndex); }
        public SCard SCard { get { return null; } }
        public SGame SGame { get { return null; } }

        /// <summary>
        /// Passes the SGame property, which is null here, along with this slot.
        /// </summary>
        public ActionTarget BuildActionTarget() { return ActionTarget.BuildPlayerModifierSlot(SGame, this); }
        public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context) { }
        bool ISEntity.ImplementsValuesStore { get { return false; } }
        SValueStore ISEntity.ValueStoreImmutable { get { return default(SValueStore); } }
        SValueStore ISEntity.ValueStoreMutable { get { return default(SValueStore); } }
        public override ISEntity ISEntity { get { return this; } }


        public int SlotIndex { get { return slotIndex; } }

        /// <summary>
        /// Returns cur as is, so the slot does not change a game checksum.
        /// </summary>
        public uint Checksum(uint cur, ChecksumFlags checksumFlags) { return cur; }
        public override string ToString() { return Desc; }
    }
}
