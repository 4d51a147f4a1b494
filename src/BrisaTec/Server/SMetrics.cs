using System;
using BrisaTec;

namespace BrisaTec.Server
{
	/// <summary>
	/// One metrics event: which account, when, and what happened (the subclass).
	/// </summary>
	public abstract class SMetricsRecord
	{
		public readonly DBID AccountId;
		public readonly DateTime Time;

		protected SMetricsRecord(DBID accountId)
		{
			AccountId = accountId;
			Time = DateTime.UtcNow;
		}

		public override string ToString()
		{
			return string.Format("{0} {1:u} AccountId={2}", GetType().Name, Time, AccountId);
		}
	}

	/// <summary>
	/// The server's metrics sink: BeginWrite hands a record over and returns at once; records go
	/// to the log, one line each.
	/// </summary>
	public class SMetrics
	{
		public static SMetrics Instance { get; } = new SMetrics();

		public void BeginWrite(SMetricsRecord record)
		{
			if (record != null)
				XDebug.Log("Metrics: {0}", record);
		}
	}
}
