using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Tracks the managed memory in use and its high-water mark, naming where the mark was reached.
	/// A mark that grows by ReportStep or more past the last reported one raises
	/// OnNewUsedMemoryHighwaterMark. Safe to call from any thread.
	/// </summary>
	public static class MemoryChecker
	{
		private const long ReportStep = 64L * 1024 * 1024;

		private static readonly object sync = new object();
		private static MemoryStats stats;
		private static long reportedHighwaterMark;

		public static event Action<MemoryStats> OnNewUsedMemoryHighwaterMark;

		/// <summary>
		/// Starts tracking from the memory in use now.
		/// </summary>
		public static void Initialize()
		{
			lock (sync)
			{
				stats = new MemoryStats();
				stats.usedMemorySize = GC.GetTotalMemory(false);
				stats.usedMemoryHighwaterMark = stats.usedMemorySize;
				stats.usedMemoryHighwaterContext = "Initialize";
				reportedHighwaterMark = stats.usedMemoryHighwaterMark;
			}
		}

		public static MemoryStats GetMemoryStats()
		{
			lock (sync)
			{
				return stats;
			}
		}

		/// <summary>
		/// Measures the memory in use now; context names the caller if this is a new high.
		/// </summary>
		public static MemoryStats UpdateMemoryStats(string context)
		{
			MemoryStats result;
			bool report = false;
			lock (sync)
			{
				stats.usedMemorySize = GC.GetTotalMemory(false);
				if (stats.usedMemorySize > stats.usedMemoryHighwaterMark)
				{
					stats.usedMemoryHighwaterMark = stats.usedMemorySize;
					stats.usedMemoryHighwaterContext = context;
					if (stats.usedMemoryHighwaterMark >= reportedHighwaterMark + ReportStep)
					{
						reportedHighwaterMark = stats.usedMemoryHighwaterMark;
						report = true;
					}
				}
				result = stats;
			}
			if (report)
			{
				OnNewUsedMemoryHighwaterMark?.Invoke(result);
			}
			return result;
		}
	}
}
