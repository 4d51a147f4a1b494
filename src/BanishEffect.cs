/*
 * Banishes each target of the activation, or only checks whether it could. The same routine runs
 * with perform false for CanTarget and true for Activate. When the effect respects warding,
 * creatures with the Warded flag are not banished; WardEffect is called on them instead, and the
 * result is marked Warded. The first banish error ends the loop with an error result.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  public class BanishEffect : CardEffect
  {
    public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyRelation | new TargetFlagSet(TargetFlag.Creature, TargetFlag.Card, TargetFlag.LaneEnchantment, TargetFlag.PlayerModifier); } }

    /// <summary>
    /// Set at construction. When false, warded creatures are banished like any other target.
    /// </summary>
    private bool respectWarded = false;

    public BanishEffect(bool respectWarded)
    {
      this.respectWarded = respectWarded;
    }

    /// <summary>
    /// Dry run: only whether an error string came back matters, so a NoTargets or warded result
    /// still counts as targetable.
    /// </summary>
    public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool scheduleLogic)
    {
      return (internalActivate(ref context, ability, effectIndex, false).Error == null);
    }

    public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
    {
      return internalActivate(ref context, ability, effectIndex, true);
    }

    private ActivationResult internalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
    {
      ActivationResult result = new ActivationResult(ActivationResultType.NoTargets, null);
      InitializeActivationResultStealth(ref result, context.sactor, ability);

      foreach (ISEntity entity in context.GetTargets())
      {
        // Stealth handling runs for every target before the type check, warded creatures included.
        TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, entity, null, perform);
        
        SCreature creature = entity as SCreature;
        if (creature != null)
        {
          if (respectWarded && creature.HasEffectFlag(CardEffectFlag.Warded))
          {
            // Runs only when perform is true, never during a dry run.
            if (perform)
              creature.WardEffect(context.sgame);
            // A warded creature leaves NoTargets and Success unchanged here; only the Warded flag
            // records it.
            result.Warded = true;
          }
          else
          {
            string errors = GameSimulator.Banish(context.sgame, creature, perform);
            if (errors != null)
              return new ActivationResult(ActivationResultType.Error, errors);
        
            result.NoTargets = false;
            result.Success = true;
          }
        }
        else
        {
          string errors = GameSimulator.Banish(context.sgame, entity, perform);
          if (errors != null)
            return new ActivationResult(ActivationResultType.Error, errors);
        
          result.NoTargets = false;
          result.Success = true;
        }
      }

      return result;
    }
  }
}
