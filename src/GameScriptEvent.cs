
/*
 * Events a game script can react to, covering match flow, play and combat, damage and deaths, UI
 * drags, and meta actions such as packs, decks and missions.
 */
namespace BrisaTec.Ccg
{
  public enum GameScriptEvent
  {
    None, // If it does nothing, it's not an event!
    BeginGame,
    EndGame,
    WinMatch,
    BeginPlayPhase,
    EndPlayPhase,
    Burn,
    PlayCard,
    Summon,
    PreCombatAttack,
    DealDamage,
    DealCombatDamageToPlayer,
    DealCombatDamageToCreature,
    TakeDamage,
    TakeCombatDamage,
    HealthGained,
    HealthLost,
    Death,
    CastSpell,
    CombatKill,
    NonCombatKill,
    SelectionChanged,
    BeginDrag,
    EndDrag,
    UniqueCards,
    CompleteDailyMission,
    WinLastGauntlet,
    BuyPack,
    OpenPack,
    EditDeck,
    CompleteMission,
  }
}
