/*
 * Plain data holder for a daily mission's progress range and completion flag.
 */
namespace BrisaTec.Ccg
{
	public class DailyMissionProgress
	{
		public long ProgressStart;

		public long ProgressEnd;

		public bool IsComplete;
	}
}
