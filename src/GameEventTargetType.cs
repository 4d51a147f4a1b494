
/*
 * Kinds of target a game event can have: creature, lane enchantment, player or card.
 */
namespace BrisaTec.Ccg
{
  public enum GameEventTargetType
  {
    Creature,
    LaneEnchantment,
    Player,
    Card,
  }
}
