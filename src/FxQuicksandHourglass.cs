/*
 * Redirects the effect target to a lane when the source is a player modifier. It finds that
 * modifier's ability with a fixed guid, evaluates the value at index 1 as an integer in an
 * activation context for the modifier's game entity, and returns an FxEntity for the player's lane
 * at that index. Any failure logs a warning and falls back to the base target.
 */
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
  public class FxQuicksandHourglass : FxPersistentParamOverride {
    private static readonly GUID TargetAbilityGuid = new GUID(443141045780009599UL);
    /// <summary>
    /// Position within ability.Values of the expression that gives the lane index.
    /// </summary>
    private const int LaneIndexValueIndex = 1;

    protected override FxEntity GetTarget (FxRoot fxRoot) {
      if (fxRoot.FxParams.Source.Entity is PlayerModifier ssourcePlayerModifier) {
        foreach (var ability in ssourcePlayerModifier.Abilities.GetAbilities(ssourcePlayerModifier.CardData)) {
          if (ability.Data.guid == TargetAbilityGuid) {
            if (ability.Values.IsValidIdx(LaneIndexValueIndex)) {
              // The activation context needs the modifier's game-side entity, which is looked up
              // by its Iid.
              var ssourcePlayerModifierIEntity = SceneSingleton<GameController>.Instance.SGame.GetEntity(ssourcePlayerModifier.Iid);
              if (null != ssourcePlayerModifierIEntity) {
                SActivationContext activationContext = new SActivationContext(SceneSingleton<GameController>.Instance.SGame, ssourcePlayerModifierIEntity);
                int laneIndex = ability.Values[LaneIndexValueIndex].EvaluateInteger(ref activationContext);
                Lane lane = ssourcePlayerModifier.Player.GetLaneByIndex(laneIndex);
                if (null != lane) {
                  return new FxEntity(lane);
                } else {
                  XDebug.LogWarning("Failed to quicksand hourglass target lane from lane index: {0}", laneIndex);
                  // Each break ends the search at the first matching ability. Success returns at
                  // once, so the first match also wins.
                  break;
                }
              } else {
                XDebug.LogWarning("Failed to quicksand hourglass ssourcePlayerModifier from iid: {0}", ssourcePlayerModifier.Iid);
                break;
              }
            } else {
              XDebug.LogWarning("Failed to quicksand hourglass lane from values. values index: {0} is invalid", LaneIndexValueIndex);              
              break;              
            }
          }
        }
      }
      return base.GetTarget (fxRoot);
    }
  }
}
