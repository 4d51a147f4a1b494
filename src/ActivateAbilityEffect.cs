/*
 * Card effect that runs a secondary ability as a child of the ability that holds it. CanTarget and
 * Activate share InternalActivate, which checks the effect data and prepares the child's values.
 * CanTarget stops before anything is built, so passing it only means the effect data is well
 * formed. Activate goes on to build a child SCardAbility and activate it in a context derived from
 * the caller's.
 */
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;

using Debug = BrisaTec.XDebug;

namespace BrisaTec.Ccg
{
    public class ActivateAbilityEffect : CardEffect
    {
        /// <summary>
        /// When freezeValues is true, non-constant values are evaluated once here at activation and
        /// passed to the child as constants.
        /// </summary>
        public ActivateAbilityEffect(bool freezeValues = true)
        {
            this.freezeValues = freezeValues;
        }

        public override TargetFlagSet ValidTargetFlags
        {
            get { return (TargetFlagSet)TargetFlagPreset.AnyRelation; }
        }

        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
        {
            // Checks against the effect index the caller holds.
            return InternalActivate(ref context, ability, effectIndex, false).Error == null;
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            return InternalActivate(ref context, ability, effectIndex, true);
        }

        /// <summary>
        /// With perform false, the method stops after the checks and value preparation and returns
        /// Success. Any failed Verify returns an Error result whose message names the part that
        /// failed.
        /// </summary>
        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
        {
            if (!Debug.Verify(ability != null))
                return new ActivationResult(ActivationResultType.Error, "null ability");

            if (!Debug.Verify(ability.Data.effects != null && ability.Data.effects.Length > effectIndex))
                return new ActivationResult(ActivationResultType.Error, "invalid effect index");

            var data = ability.Data.effects[effectIndex];
            if (!Debug.Verify(data != null && data.secondaryEffectType == CardEffect.Type.ActivateAbility))
                return new ActivationResult(ActivationResultType.Error, "invalid effect");

            if (!Debug.Verify(data.SecondaryAbility != null))
                return new ActivationResult(ActivationResultType.Error, "missing secondary ability");

            SCardAbility.Flags flags = data.secondaryAbilityFlags;

            // Values set on the effect data take priority over the master ability's own values.
            AbilityValue[] values = data.Values != null ? data.Values : ability.Values;

            // Decouple the child ablity from the master ability
            if (freezeValues)
            {
                // constant stays true only when every value is already constant; in that case the
                // original array is kept and the evaluated copy is dropped. For example, values
                // [3, X], where X is an expression, give a copy [3, current X] with its String
                // form filled in.
                bool constant = true;
                var newvalues = new AbilityValue[values.Length];
                for (int i = 0; i < values.Length; i++)
                {
                    constant &= values[i].IsConstant;
                    if (values[i].EvalLong != null)
                    {
                        var value = values[i].EvaluateLong(ref context);
                        newvalues[i].EvalLong = new EvalConstant<long>(value);
                        newvalues[i].String = value.ToString();
                    }
                    else if (values[i].EvalString != null)
                    {
                        var value = values[i].EvaluateString(ref context);
                        newvalues[i].EvalString = new EvalConstant<string>(value);
                        newvalues[i].String = value;
                    }
                }
                if (!constant)
                {
                    values = newvalues;
                }
            }

            if (!perform)
                return new ActivationResult(ActivationResultType.Success);

            // The child shares the master ability's card guid and source, and takes its flags from
            // the effect data.
            SCardAbility child = new SCardAbility(data.SecondaryAbility, ability.CardGuid, null, flags, values, ability.Source, IID.Invalid, context.sgame.AllPlayersRevealedFlags);
            // The child runs in a new context built from the caller's, with Ability replaced by
            // the child.
            SActivationContext subcontext = new SActivationContext(context);
            subcontext.Ability = child;

            bool canactivate;
            // Any non-null result from the child is reported as an Error; canactivate is not read.
            var res = child.Activate(subcontext, out canactivate);
            if (res != null)
                return new ActivationResult(ActivationResultType.Error, "missing secondary ability");
            else
                return new ActivationResult(ActivationResultType.Success);
        }
        private bool freezeValues = true;
    }
}
