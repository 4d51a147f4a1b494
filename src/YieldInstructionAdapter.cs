using System;
using System.Collections;
using System.Threading;
using UnityEngine;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Makes other things one waits for into an IYieldInstruction.
	/// </summary>
	public class YieldInstructionAdapter : IYieldInstruction, IEnumerator
	{
		private readonly Func<bool> waiting;

		private YieldInstructionAdapter(Func<bool> waiting)
		{
			this.waiting = waiting;
		}

		/// <summary>
		/// Waits until the token is cancelled.
		/// </summary>
		public static YieldInstructionAdapter Create(CancellationToken cancel)
		{
			return new YieldInstructionAdapter(() => !cancel.IsCancellationRequested);
		}

		/// <summary>
		/// Waits until the operation is done.
		/// </summary>
		public static YieldInstructionAdapter Create(AsyncOperation operation)
		{
			return new YieldInstructionAdapter(() => operation != null && !operation.isDone);
		}

		public bool keepWaiting { get { return waiting(); } }

		public object Current { get { return null; } }
		public bool MoveNext() { return keepWaiting; }
		public void Reset() { }
	}
}
