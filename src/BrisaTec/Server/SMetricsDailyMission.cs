using BrisaTec;

namespace BrisaTec.Server
{
	/// <summary>
	/// A metrics event about one of the account's daily missions.
	/// </summary>
	public abstract class SMetricsDailyMission : SMetricsRecord
	{
		public readonly GUID DailyMissionGuid;

		protected SMetricsDailyMission(DBID accountId, GUID dailyMissionGuid) : base(accountId)
		{
			DailyMissionGuid = dailyMissionGuid;
		}

		public override string ToString()
		{
			return string.Format("{0} DailyMission={1}", base.ToString(), DailyMissionGuid);
		}
	}

	/// <summary>A daily mission was given to the account.</summary>
	public class SMetricsDailyMissionAdd : SMetricsDailyMission
	{
		public SMetricsDailyMissionAdd(DBID accountId, GUID dailyMissionGuid) : base(accountId, dailyMissionGuid) { }
	}

	/// <summary>The account claimed a completed daily mission's reward.</summary>
	public class SMetricsDailyMissionClaim : SMetricsDailyMission
	{
		public SMetricsDailyMissionClaim(DBID accountId, GUID dailyMissionGuid) : base(accountId, dailyMissionGuid) { }
	}

	/// <summary>The account rerolled (replaced) a daily mission.</summary>
	public class SMetricsDailyMissionReroll : SMetricsDailyMission
	{
		public SMetricsDailyMissionReroll(DBID accountId, GUID dailyMissionGuid) : base(accountId, dailyMissionGuid) { }
	}
}
