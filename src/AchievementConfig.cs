/*
 * Achievement aggregation methods, and per-level specs that pair a threshold with a currency
 * reward.
 */
namespace BrisaTec.Ccg
{
  public enum AchievementAggregationMethod
  {
    Sum,
    Max,
  }

  public struct AchievementLevelSpec
  {
    public long Threshold;
    public Currency RewardCurrency;
    public int RewardAmount;
  }
}
