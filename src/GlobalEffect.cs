/*
 * Runs an effect's secondary effect in one of two ways: across everything by handing off to
 * ApplyAllEffect, or against the current target after a secondary targeting check and an optional
 * condition. The globalEffect flag, fixed at construction, chooses between the two paths.
 * AddChangeControllerTriggerFlags adjusts an ability's trigger and target flags during data setup,
 * and PostProcess forwards setup to the secondary effect.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class GlobalEffect : CardEffect
    {
        #region Fields

        /// <summary>
        /// When true, activations that come neither from a global trigger nor from
        /// AddRangedAbilities go through ApplyAllEffect instead of the single-target path.
        /// </summary>
        private bool globalEffect;

        #endregion

        #region Constructors

        public GlobalEffect(bool globalEffect)
        {
            this.globalEffect = globalEffect;
        }

        #endregion

        #region Properties
        public override TargetFlagSet ValidTargetFlags
        {
            get { return TargetFlagPreset.Any; }
        }

        #endregion

        #region Methods

        public override ActivationResult Activate(
            ref SActivationContext context,
            SCardAbility ability,
            int effectIndex)
        {
            CardAbilityData.EffectData effectData = ability.Data.effects[effectIndex];

            ActivationResult result = new ActivationResult(ActivationResultType.Success, null);

            if (globalEffect && !context.triggers.IsGlobal
                && !context.triggers.HasTrigger(Trigger.AddRangedAbilities))
            {
                return ApplyAllEffect.ActivateHelper(ref context, ability, effectIndex);
            }
            else if (context.STarget.ActionTargetType != ActionTarget.Type.None)
            {
                // The secondary flags, tags and max range decide targeting here. A failure returns
                // CantTarget without running anything.
                ISEntity target;
                if (!ability.EffectCanTarget(
                    context,
                    effectIndex,
                    true,
                    effectData.secondaryTargetFlags,
                    effectData.secondaryEffectTargetTags,
                    effectData.SecondaryTargetMaxRange,
                    out target))
                {
                    return new ActivationResult(ActivationResultType.CantTarget, null);
                }

                // The inner context copies the game, actor, triggers, target and value store, and
                // it carries a clone of the ability, so the condition is evaluated against that
                // clone.
                SActivationContext innerContext =
                    new SActivationContext(context.sgame, context.sactor, context.triggers, context.STarget, context.ValueStore);
                innerContext.Ability = ability.Clone(false);

                IEval<long> conditionEval = ability.Data.effects[effectIndex].SecondaryConditionEval;
                // A missing condition counts as true, and otherwise any nonzero result holds. For
                // example, 0 skips the activation and 3 runs it.
                bool conditionHolds =
                    (conditionEval == null) || (conditionEval.Evaluate(ref innerContext) != 0L);
                if (conditionHolds)
                {
                    result = SCardAbility.ActivateWithFx(ref innerContext, ability, effectIndex, true);

                    if (result.Error != null) return result;

                    // Values written by the inner activation are copied back so the outer context
                    // can read them. This step is skipped when the activation returned an Error.
                    context.ValueStore = innerContext.ValueStore;
                }
            }

            // Success is returned unchanged when the target is None or the secondary condition
            // evaluates to 0.
            return result;
        }

        public static void AddChangeControllerTriggerFlags(CardAbilityData abilityData)
        {
            // For equips we target creature but global target anything with greater than 0 range, this is due to the nature of linked
            // abilities.
            // So to watch for creatures changing controller at range, we need OpponentAlly global trigger.
            // Ally and Opponent cards don't need OpponentAlly trigger
            // OpponentAlly relation exists as CAT only due to this situation.
            //
            // There could also be some unique equip cards that target opponent creatures and need opponentAlly trigger

            var powerRelationToTriggers = new BrisaTec.Util.STuple<Trigger, TargetFlag>[] {
                STuple.Create(Trigger.OwnerGlobal, TargetFlag.Owner),
                STuple.Create(Trigger.AllyGlobal, TargetFlag.Ally),
                STuple.Create(Trigger.OpponentGlobal, TargetFlag.Opponent),
                STuple.Create(Trigger.OpponentAllyGlobal, TargetFlag.OpponentAlly)
            };

            var relevantExistingTargetFlags = new TargetFlag[]
            {
                TargetFlag.Creature, TargetFlag.LaneEnchantment,
            };

            //do the global flags, then do the primary flags
            if (abilityData.globalTriggerFlags.HasTrigger(Trigger.EnterPlay))
            {
                // This global part runs only for EnterPlay abilities. For each relation trigger
                // present, if the global target flags contain both that relation's flag and
                // Creature or LaneEnchantment, ChangeController and OwnerGlobal are added, and
                // both loops stop once ChangeController is set. For example, EnterPlay|AllyGlobal
                // with Ally|Creature targets gains ChangeController|OwnerGlobal.
                for (int i = 0; i < powerRelationToTriggers.Length && !abilityData.globalTriggerFlags.HasTrigger(Trigger.ChangeController); i++)
                {
                    var powerRelTrigger = powerRelationToTriggers[i];
                    if (abilityData.globalTriggerFlags.HasTrigger(powerRelTrigger.Item1))
                    {
                        for (int iflag = 0; iflag < relevantExistingTargetFlags.Length && !abilityData.globalTriggerFlags.HasTrigger(Trigger.ChangeController); ++iflag)
                        {
                            TargetFlagSet args = new TargetFlagSet(new[] { powerRelTrigger.Item2, relevantExistingTargetFlags[iflag] });

                            if ((abilityData.globalTargetFlags & args) == args)
                            {
                                abilityData.globalTriggerFlags |= Trigger.ChangeController;
                                abilityData.globalTriggerFlags |= Trigger.OwnerGlobal;
                            }
                        }
                    }
                }
            }

            if (abilityData.triggerFlags.HasTrigger(Trigger.EnterPlay))
            {
                // In this primary part, the inner body runs on the first pass and sets
                // ChangeController, which ends both loops. Any EnterPlay ability without
                // ChangeController therefore gets it, plus an Activator target flag, exactly once.
                // An ability that already has ChangeController is left alone.
                for (int i = 0; i < powerRelationToTriggers.Length && !abilityData.triggerFlags.HasTrigger(Trigger.ChangeController); i++)
                {
                    for (int iflag = 0; iflag < relevantExistingTargetFlags.Length && !abilityData.triggerFlags.HasTrigger(Trigger.ChangeController); ++iflag)
                    {
                        abilityData.triggerFlags |= Trigger.ChangeController;

                        //if we are on the owner of the card then ChangeController is fired on the opponent, make linked ability available
                        //this will be overridden in effect PostProcess() if the ability targets the activator.
                        abilityData.targetFlags |= new TargetFlagSet(TargetFlag.Activator);
                        abilityData.targetFlags.PostProcess();
                    }
                }
            }
        }

        public override void PostProcess(
            CardData cardData,
            int abilityIndex,
            CardAbilityData abilityData,
            int effectIndex)
        {
            base.PostProcess(cardData, abilityIndex, abilityData, effectIndex);

            // Base setup runs first, and then the secondary effect is post-processed with the same
            // card data, ability index and effect index. When there is no secondary effect, only a
            // warning naming the ability is logged.
            var secondaryEff = abilityData.effects[effectIndex].SecondaryEffect;
            if (secondaryEff != null)
            {
                secondaryEff.PostProcess(cardData, abilityIndex, abilityData, effectIndex);
            }
            else
            {
                XDebug.LogWarning(string.Format("{0}[{1}] is missing \"effect[{2}] adjunct ability\"",
                        abilityData.name, abilityData.guid, effectIndex));
            }
        }

        #endregion
    }
}
