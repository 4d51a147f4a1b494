/*
 * Rarity tiers with explicit values; Count is 4, the number of tiers before it.
 */
namespace BrisaTec.Ccg
{
  public enum CardRarity
  {
    Common = 0,
    Uncommon = 1,
    Rare = 2,
    Epic = 3,
    Count = 4
  }
}
