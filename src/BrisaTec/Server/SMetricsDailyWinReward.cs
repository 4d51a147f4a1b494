using BrisaTec;

namespace BrisaTec.Server
{
	/// <summary>
	/// The account got a daily win reward: its daily win count after it, and what gave it.
	/// </summary>
	public class SMetricsDailyWinReward : SMetricsRecord
	{
		public readonly int DailyWins;
		public readonly string Source;

		public SMetricsDailyWinReward(DBID accountId, int dailyWins, string source) : base(accountId)
		{
			DailyWins = dailyWins;
			Source = source;
		}

		public override string ToString()
		{
			return string.Format("{0} DailyWins={1} Source={2}", base.ToString(), DailyWins, Source);
		}
	}
}
