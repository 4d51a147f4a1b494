/*
 * Hint identifiers, with None as zero, for zooming, burning, summoning, attacking, blocking, life,
 * deck-out, hand size, gems, powers, casting cost and the deck editor.
 */
namespace BrisaTec.Ccg
{
  public enum Hint
  {
    None,
    Zoom,
    ZoomMinion,
    ZoomEnchant,
    ZoomSpell,
    ZoomArtifact,
    Burn,
    BurnOnce,
    BurnShuffle,
    Summon,
    SummonHaste,
    SummonDefender,
    Enchant,
    CantPlayNoMana,
    CantPlay,
    CardHighlight,
    PlayMinion,
    CanAttackPlayer,
    CanAttackLurker,
    CanAttackDefender,
    CanAttackMinion,
    SummoningSickness,
    ClearAttack,
    EdgeLane,
    BlockEnemy,
    AnyBlocker,
    MultiBlocker,
    Move,
    Combat,
    PlayerLife,
    Deckout,
    HandMax,
    SpentGem,
    EphemeralZ,
    Awaken,
    Demise,
    DeckEditor,
    Power,
    CastingCost,
    DeckTracker,
  }
}
