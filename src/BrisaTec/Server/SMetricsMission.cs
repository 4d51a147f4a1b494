/*
 * Metrics records for a story mission or puzzle outcome. Each adds the mission's GUID to the
 * account and time kept by SMetricsRecord and writes it after them in ToString. The four concrete
 * classes add no fields, so only the class name printed by the base ToString tells complete from
 * fail and mission from puzzle.
 */
using BrisaTec;

namespace BrisaTec.Server
{
	/// <summary>
	/// A metrics event about a story mission or a puzzle the account played.
	/// </summary>
	public abstract class SMetricsMission : SMetricsRecord
	{
		public readonly GUID MissionGuid;

		protected SMetricsMission(DBID accountId, GUID missionGuid) : base(accountId)
		{
			MissionGuid = missionGuid;
		}

		public override string ToString()
		{
			return string.Format("{0} Mission={1}", base.ToString(), MissionGuid);
		}
	}

	public class SMetricsMissionComplete : SMetricsMission
	{
		public SMetricsMissionComplete(DBID accountId, GUID missionGuid) : base(accountId, missionGuid) { }
	}

	public class SMetricsMissionFail : SMetricsMission
	{
		public SMetricsMissionFail(DBID accountId, GUID missionGuid) : base(accountId, missionGuid) { }
	}

	public class SMetricsPuzzleComplete : SMetricsMission
	{
		public SMetricsPuzzleComplete(DBID accountId, GUID puzzleGuid) : base(accountId, puzzleGuid) { }
	}

	public class SMetricsPuzzleFail : SMetricsMission
	{
		public SMetricsPuzzleFail(DBID accountId, GUID puzzleGuid) : base(accountId, puzzleGuid) { }
	}
}
