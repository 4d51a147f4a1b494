/*
 * Removes an ability from a targeted creature, player or lane enchantment. It passes the effect's
 * secondary ability, or a fallback, to GameSimulator.RemoveAbility together with a fresh context
 * that holds only the game and the target.
 */
namespace BrisaTec.Ccg
{
    public class RemoveAbilityEffect : CardEffect
    {
        private readonly bool useSourceIid; // when false, uses IID.Invalid

        public override TargetFlagSet ValidTargetFlags =>
            TargetFlagPreset.AnyRelation |
            new TargetFlagSet(new[] {TargetFlag.Creature, TargetFlag.Player, TargetFlag.LaneEnchantment});

        public override string ToString()
        {
            return "RemoveAbilityEffect";
        }

        public RemoveAbilityEffect(bool useSourceIid)
        {
            this.useSourceIid = useSourceIid;
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            CardAbilityData secondaryAbility = GetSecondaryAbility(ability.Data, effectIndex);
            if (secondaryAbility == null)
                return new ActivationResult(ActivationResultType.Error, "simulate RemoveAbilityEffect: invalid ability");


            var actor = context.sactor;
            // The source IID is passed only when the flag is set and an actor exists; in every
            // other case IID.Invalid is passed.
            IID actorIid = actor != null && useSourceIid ? actor.Iid : IID.Invalid;
            ISEntity target = context.STarget;
            if (!XDebug.Verify(target != null))
                return new ActivationResult(ActivationResultType.Error, "simulate RemoveAbilityEffect: null target");

            // A new context is built instead of reusing the caller's, so RemoveAbility works only
            // from the game and the target.
            var sActivationContext = new SActivationContext(context.sgame, target);
            string error = GameSimulator.RemoveAbility(ref sActivationContext, secondaryAbility, actorIid);
            if (error != null)
                return new ActivationResult(ActivationResultType.Error, error);

            return new ActivationResult(ActivationResultType.Success, null);
        }

        private CardAbilityData GetSecondaryAbility(CardAbilityData abilityData, int effectIndex)
        {
            // When the effect at effectIndex has no SecondaryAbility, the database's
            // AttackHealthModifier ability is removed instead; effectIndex must be a valid index
            // into effects.
            return abilityData.effects[effectIndex].SecondaryAbility ??
                   Util.MTSingleton<CardAbilityDatabase>.Instance.AttackHealthModifier;
        }
    }
}
