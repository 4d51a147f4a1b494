/*
 * Game phase states, with None as zero, covering play, end turn, player choices, pillage and game
 * over.
 */
namespace BrisaTec.Ccg
{
  public enum GamePhaseT
  {
    None,
    Play,
    EndTurn,
    Divination,
    DivinationAndDraw,
    DrawCardAndShuffle,
    ActivateTargetedAbility,
    GameOver,
    Pillage,
    DiscardEffect,
    DefyDeath,
    PlayCardOutOfTurn,
  }
}
