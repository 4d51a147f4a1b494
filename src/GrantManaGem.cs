
/*
 * Adds mana of one type to a player target, either as a permanent gem or, when constructed with
 * temp true, as an amount of temporary mana. CanTarget and Activate share InternalActivate, and
 * CanTarget runs it without performing, so the same checks decide both. Values[0] selects the mana
 * type and Values[1] gives the temporary amount. After a performed activation in a presentation
 * game, the player's mana is captured and pushed to the client mana bar.
 */
namespace BrisaTec.Ccg {

[CardEffect(CardEffect.Type.GrantManaGem)]
public class GrantManaGem : CardEffect
{

  public GrantManaGem(bool temp)
  {
    this.temp = temp;
  }

  public override TargetFlagSet ValidTargetFlags { 
    get {
      return TargetFlagPreset.AnyPlayer; // same as ManaMod
    }
  }

  public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling) {
    return InternalActivate(ref context, ability, effectIndex, false).Error == null;
  }

  private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform) {

    SPlayer p = context.STarget as SPlayer;
    if (p == null) {
      return new ActivationResult(ActivationResultType.Error, "simulate GrantManaGem: invalid player");
    }

    // Only permanent gems need the player to allow new gems; the result is NoTargets rather than
    // Error.
    if (!temp && p.CanAddManaGem == false) {
      return new ActivationResult(ActivationResultType.NoTargets, "simulate GrantManaGem: cannot add gems");
    }

    // Values outside 0 to 6 are rejected before the cast, so -1 or 7 give an Error.
    long value = ability.Values[0].EvaluateLong(ref context);
    if (value < 0 || value >= 7) {
      return new ActivationResult(ActivationResultType.Error, "simulate GrantManaGem: Unknown mana type");
    }
    ManaType type = (ManaType) value;

    // The count is read in both modes but used only for temporary mana, where it must be positive.
    // Each permanent activation adds exactly one gem.
    int count = ability.Values[1].EvaluateInteger(ref context);

    ActivationResult a;
    if (temp) {
      if (count <= 0) {
        return new ActivationResult(ActivationResultType.Error, "simulate GrantManaGem: invalid mana count");
      }
      if (p.CanAddTempManaOfType(type, count) == false) {
        return new ActivationResult(ActivationResultType.Error, "simulate GrantManaGem: cannot add temp mana");
      }
      a = CardEffect.InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, perform);
      if (perform) {
        p.AddTempMana(type, count);
      }
    } else {
      if (p.CanAddManaGemOfType(type) == false) {
        return new ActivationResult(ActivationResultType.Error, "simulate GrantManaGem: cannot add typed mana gem");
      }
      a = CardEffect.InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, perform);
      if (perform) {
        p.AddManaGem(type);
      }
    }

    if (perform && context.sgame.IsPresentation) {
      using (Presentation presentation = new Presentation("GrantManaGem")) {
        int playerIndex = p.Index;
        p.CaptureMana(out var cmanaGems, out var cmana, out var cmanaTemporary);
        presentation.Sequence(p.Iid, PresentationChannel.ManaBar, 0, () => {
          var player = GameController.GetPlayer(playerIndex);
          if (XDebug.Verify(player != null)) {
            player.UpdateMana(ManaBarBase.RefreshCause.AddGems, cmana, cmanaTemporary, cmanaGems);
          }
        });
      }
    }

    // Success is forced true on the result once every check has passed.
    a.Success = true;
    return a;
  }

  public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex) {
    return InternalActivate(ref context, ability, effectIndex, true);
  }
  
  /// <summary>
  /// True selects temporary mana; fixed by the constructor.
  /// </summary>
  private bool temp;

}


} // namespace BrisaTec.Ccg
