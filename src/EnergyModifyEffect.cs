/*
 * Adds to or sets the energy of each target, which may be a creature, a player modifier or a
 * relic. InternalActivate walks the context's targets and branches on each target's simulation
 * type. Each branch clamps the new value and writes it when performing; in a presentation game it
 * also queues an animation that pushes the new value to the matching view object. CanTarget runs
 * the same walk without writing and accepts any result that has no error.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Energy modify effects.
  /// </summary>
  public class EnergyModifyEffect : CardEffect
  {
    /// <summary>
    /// Add adds the evaluated value to the current energy; Set replaces the current energy with it.
    /// </summary>
    public enum ModifyType
    {
      Add,
      Set
    }

    private ModifyType modifyType;

    public EnergyModifyEffect(ModifyType type)
    {
      modifyType = type;
    }

    public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyRelation | TargetFlag.Creature; } }

    public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool scheduleLogic)
    {
      // With no targets, the result is NoTargets with no error, so this returns true.
      return InternalActivate( ref context, ability, 0, false ).Error == null;
    }

    private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
    {
      // The result starts as NoTargets; each target that gets modified clears NoTargets and sets
      // Success, so one valid target is enough.
      ActivationResult ar = new ActivationResult( ActivationResultType.NoTargets, null );
      InitializeActivationResultStealth(ref ar, context.sactor, ability);

      foreach (var target in context.GetTargets())
      {
        var targetCreature = target as SCreature;
        if (targetCreature != null)
        {
          // Creatures that are out of play or dead are skipped and flagged Destroyed; creatures
          // without energy are skipped and flagged Fizzled below.
          if (!targetCreature.IsInPlay( context.sgame ) || !targetCreature.IsAlive)
          {
            ar.Destroyed = true;
            continue;
          }

          if (!targetCreature.HasEnergy)
          {
            ar.Fizzled = true;
            continue;
          }

          TryRevealStealthAndPresent(ref ar, context.sgame, context.sactor, context.STarget, null, perform);

          if (perform)
          {
            switch (modifyType)
            {
            case ModifyType.Add:
              // The result is clamped at 0: energy 2 with a value of -5 becomes 0.
              targetCreature.Energy = XMath.Max(0, targetCreature.Energy + ability.Values[effectIndex].EvaluateInteger(ref context));
              break;

            case ModifyType.Set:
              // Set on a creature has a floor of -1, so a value of -3 stores -1; the
              // player-modifier and relic branches floor Set at 0.
              targetCreature.Energy = XMath.Max(-1, ability.Values[effectIndex].EvaluateInteger(ref context));
              break;

            default:
              XDebug.LogError("Unhandled energy modify type.");
              break;
            }

            if (context.sgame.IsPresentation)
            {
              // The IID and new energy are copied into locals, so the queued animation shows the
              // value from this step rather than whatever the entity holds when the animation
              // runs.
              IID targetIid = targetCreature.Iid;
              var newEnergy = targetCreature.Energy;

              using (var presentation = Presentation.Build(context.sgame, ""))
              {
                float time = GameDatabase.Instance.uiData.CreatureEnergyAnimationTime;

                presentation.Sequence(targetIid, PresentationChannel.Property, 0f, time, () =>
                {
                  Creature targetCreature_ = GameController.Instance.TryGetObject<Creature>(targetIid);
                  if (XDebug.Verify(targetCreature_ != null))
                  {
                    targetCreature_.UpdateEnergy(newEnergy);
                  }
                });
              }
            }
          }

          // These flags are also set when not performing, so the dry run reports the same outcome
          // Activate would.
          ar.NoTargets = false;
          ar.Success = true;
        }
        else
        {
          var playerMod = target as SPlayerModifier;
          if (playerMod != null)
          {
            TryRevealStealthAndPresent(ref ar, context.sgame, context.sactor, context.STarget, null, perform);

            if (perform)
            {
              switch (modifyType)
              {
              case ModifyType.Add:
                playerMod.Energy = XMath.Max(0, playerMod.Energy + ability.Values[effectIndex].EvaluateInteger(ref context));
                break;

              case ModifyType.Set:
                playerMod.Energy = XMath.Max(0, ability.Values[effectIndex].EvaluateInteger(ref context));
                break;

              default:
                XDebug.LogError("Unhandled energy modify type.");
                break;
              }

              if (context.sgame.IsPresentation)
              {
                IID targetIid = playerMod.Iid;
                var newEnergy = playerMod.Energy;

                using (var presentation = Presentation.Build(context.sgame, ""))
                {
                  float time = GameDatabase.Instance.uiData.CreatureEnergyAnimationTime;

                  presentation.Sequence(targetIid, PresentationChannel.Property, 0f, time, () =>
                  {
                    PlayerModifier targetPlayerModifier = GameController.Instance.TryGetObject<PlayerModifier>(targetIid);
                    if (XDebug.Verify(targetPlayerModifier != null))
                    {
                      targetPlayerModifier.UpdateEnergy(newEnergy);
                    }
                  });
                }
              }
            }

            ar.NoTargets = false;
            ar.Success = true;
          }
          else
          {
            var relicTarget = target as SRelic;
            if (relicTarget != null)
            {
              TryRevealStealthAndPresent(ref ar, context.sgame, context.sactor, context.STarget, null, perform);

              if (perform)
              {
                switch (modifyType)
                {
                case ModifyType.Add:
                  relicTarget.Energy = XMath.Max(0, relicTarget.Energy + ability.Values[effectIndex].EvaluateInteger(ref context));
                  break;

                case ModifyType.Set:
                  relicTarget.Energy = XMath.Max(0, ability.Values[effectIndex].EvaluateInteger(ref context));
                  break;

                default:
                  XDebug.LogError("Unhandled energy modify type.");
                  break;
                }

                if (context.sgame.IsPresentation)
                {
                  IID targetIid = relicTarget.Iid;
                  var newEnergy = relicTarget.Energy;

                  using (var presentation = Presentation.Build(context.sgame, ""))
                  {
                    float time = GameDatabase.Instance.uiData.CreatureEnergyAnimationTime;

                    presentation.Sequence(targetIid, PresentationChannel.Property, 0f, time, () =>
                    {
                      RelicObject targetRelic = GameController.Instance.TryGetObject<RelicObject>(targetIid);
                      if (XDebug.Verify(targetRelic != null))
                      {
                        targetRelic.UpdateEnergy(newEnergy);
                      }
                    });
                  }
                }
              }

              ar.NoTargets = false;
              ar.Success = true;
            }
            else
            {
              // Any other target type ends the walk with an error; when performing, targets
              // earlier in the list keep their changes.
              ar.SetError("simulate EnergyModifyEffect: invalid target");
              return ar;
            }
          }
        }
      }

      return ar;
    }

    public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
    {
      return InternalActivate(ref context, ability, effectIndex, true);
    }
  }
}
