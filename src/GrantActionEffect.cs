/*
 * Gives a creature target an extra standard or move action. CanTarget and Activate share
 * InternalActivate. CanTarget runs it with perform false, so the same target, life and action-type
 * checks decide validity without changing state. On a performed activation in a presentation game,
 * the creature's flags and action counts are snapshotted and applied to the client creature, whose
 * action indicators are then refreshed.
 */
using System;

namespace BrisaTec.Ccg {

  [CardEffect(CardEffect.Type.GrantAction)]
  public class GrantActionEffect : CardEffect {

    /// <summary>
    /// Standard and Move fix the action kind; Legacy reads it from an ability value at activation
    /// time.
    /// </summary>
    public enum GrantActionType {
      Legacy,
      Standard,
      Move
    }

    public GrantActionEffect(GrantActionType type) {
      ActionType = type;
    }

    public override TargetFlagSet ValidTargetFlags {
      get {
        return TargetFlagPreset.AnyRelation | TargetFlag.Creature; // same as damage effect
      }
    }

    /// <summary>
    /// Valid whenever the dry run sets no Error.
    /// </summary>
    public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling) {
      return InternalActivate(ref context, ability, effectIndex, false).Error == null;
    }

    public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex) {
      return InternalActivate(ref context, ability, effectIndex, true);
    }

    private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform) {

      if (context.STarget.ActionTargetType != ActionTarget.Type.Creature) {
        return new ActivationResult(ActivationResultType.Error, "simulate GrantActionEffect: invalid target type");
      }

      SCreature targetCreature = context.STarget as SCreature;
      if (targetCreature == null) {
        return new ActivationResult(ActivationResultType.Error, "simulate GrantActionEffect: invalid target");
      }

      // A creature that is out of play or dead yields Destroyed before any stealth handling.
      if (targetCreature.IsInPlay(context.sgame) == false || targetCreature.IsAlive == false) {
        return new ActivationResult(ActivationResultType.Destroyed);
      }

      // The stealth reveal and presentation also happen only when perform is true.
      ActivationResult activation = CardEffect.InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, perform);

      switch (ActionType) {
        case GrantActionType.Legacy:
          // Legacy reads Values[effectIndex], not Values[0]. A value of 1 grants a standard action
          // and 4 a move action; any other value is an Error, which also makes CanTarget fail.
          int action = ability.Values[effectIndex].EvaluateInteger(ref context);
          switch (action) {
            case 1:
              if (perform) {
                targetCreature.GrantStandardAction();
              }
              break;
            case 4:
              if (perform) {
                targetCreature.GrantMoveAction();
              }
              break;
            default:
              return new ActivationResult(ActivationResultType.Error, string.Format("simulate GrantActionEffect: invalid legacy action type: {0}", action));
          }
          break;
        case GrantActionType.Standard:
          if (perform) {
            targetCreature.GrantStandardAction();
          }
          break;
        case GrantActionType.Move:
          if (perform) {
            targetCreature.GrantMoveAction();
          }
          break;
        default:
          return new ActivationResult(ActivationResultType.Error, string.Format("simulate GrantActionEffect: invalid action type: {0}", ActionType));
      }

      // Client doesn't know about granted actions ATM, so needs to be told about the updated creature.
      // Indicators updating is somewhat misnamed - it actually handles updating the action buttons, which we need to perform here (since we'll have
      // granted the action client-side too by now).
      if (context.sgame.IsPresentation && perform) {
        using (Presentation presentation = new Presentation("GrantAction")) {
          // These are copied into locals before the sequence is queued, and the callback reads
          // only the locals, not targetCreature.
          var cid = targetCreature.Iid;
          var cflags = targetCreature.flags;
          var standard = targetCreature.StandardActions;
          var move = targetCreature.MoveActions;
          presentation.Sequence(cid, PresentationChannel.Property, 0, () => {
            var c = GameController.Instance.GetObject<Creature>(cid);
            if (XDebug.Verify(c != null)) {
              c.Flags = cflags;
              c.StandardActions = standard;
              c.MoveActions = move;
              c.Controller.UpdateCreatureActionIndicators();
              c.Controller.UpdatePlayerModifierActionIndicators();
            }
          });
        }
      }

      return activation;
    }

    /// <summary>
    /// Set only by the constructor.
    /// </summary>
    private GrantActionType ActionType;

  }
  
}
