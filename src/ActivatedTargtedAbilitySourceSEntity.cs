namespace BrisaTec.Ccg
{
    using BrisaTec.Util;

    using System;
    using UnityEngine;

    /// <summary>
    /// A simulated entity.
    /// </summary>
    public class ActivatedTargtedAbilitySourceSEntity : ISEntity
    {
        private IID iid;
        private GUID cardGuid;

        private int playerIndex;
        private int laneIndex;
        private SAbilities abilities;

        /// <summary>
        /// The unique identification of this simulated entity.
        /// </summary>
        public IID Iid { get { return this.iid;  } }
        /// <summary>
        /// Fixed type name rather than per-instance detail; ToString returns the same text.
        /// </summary>
        public string Desc { get { return "ActivatedTargtedAbilitySourceSEntity"; } }

        /// <summary>
        /// The player this entity is owned by.
        /// </summary>
        public int GetPlayerIdx(SGame sgame) { return this.playerIndex; }
        /// <summary>
        /// The team is looked up from the game each call, so it follows whatever team mapping the
        /// given game holds.
        /// </summary>
        public int GetTeamIndex(SGame sgame) { return sgame.GetTeamIndex(this.playerIndex); }

        /// Whether this entity has a simulated card.
        public bool HasCard { get { return false; } }

        /// The simulated card of the entity, if any.
        public SCard SCard { get { return null; } }

        public GUID CardGuid { get { return this.cardGuid; } }
        /// <summary>
        /// Looked up from the card database on every access; nothing is cached, so a guid unknown
        /// to the database yields whatever GetCardData returns for it.
        /// </summary>
        public CardData CardData { get { return CardDatabase.Instance.GetCardData(this.cardGuid); } }

        /// <summary>
        /// The zone this entity is in.
        /// </summary>
        public TargetZone Zone { get { return TargetZone.InPlay; } }

        /// <returns>
        /// Final abilities. Best served readonly.
        /// </returns>
        public SAbilities Abilities { get { return this.abilities; } }

        /// The lane of this entity.
        public int Lane { get { return this.laneIndex; } }

        public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.UntypedSource; } }

        /// <summary>
        /// Build an action target for this entity.
        /// </summary>
        public ActionTarget BuildActionTarget()
        {
            return ActionTarget.BuildUntypedSource(this.iid, this.playerIndex);
        }

        /// <summary>
        /// The ability set is fixed at construction, so add/remove notifications are ignored.
        /// </summary>
        public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
        {
        }

        bool ISEntity.ImplementsValuesStore { get { return false; } }

        /// <summary>
        /// Both stores are fresh empty objects on every call; writes to the mutable one are
        /// discarded.
        /// </summary>
        SValueStore ISEntity.ValueStoreImmutable { get { return new SValueStore(); } }
        SValueStore ISEntity.ValueStoreMutable { get { return new SValueStore(); } }

        /// Whether this entity has the given effect flag.
        public bool HasEffectFlag(CardEffectFlagSet flag) { return false; }

        /// <summary>
        /// Contributes nothing to the checksum, so two games differing only in this entity hash the
        /// same.
        /// </summary>
        public uint Checksum(uint cur, ChecksumFlags checksumFlags)
        {
            return cur;
        }

        public override string ToString()
        {
            return "ActivatedTargtedAbilitySourceSEntity";
        }

        /// <summary>
        /// Parameterless constructor kept private so instances are only built with an ability.
        /// </summary>
        private ActivatedTargtedAbilitySourceSEntity() { }

        public ActivatedTargtedAbilitySourceSEntity(IID iid, GUID cardGuid, int playerIndex, int lane, SCardAbility ability)
        {
            this.iid = iid;
            this.cardGuid = cardGuid;
            this.playerIndex = playerIndex;
            this.laneIndex = lane;
            // Holds exactly the one ability passed in; the context from adding it is not kept.
            this.abilities = new SAbilities();

            var addOrRemoveAbilities = new AddOrRemoveAbilityContext();
            // CardData reads cardGuid, so cardGuid must be assigned before this line.
            this.abilities.AddAbility(CardData, ability, ref addOrRemoveAbilities);
        }
    }
}
