
/*
 * Currencies, one of which AchievementLevelSpec uses as its reward currency.
 */
namespace BrisaTec.Ccg
{
  public enum Currency
  {
    Gold,
    Mythril,
    Essence,
    Emblem,
    RealMoney,
  }
}
