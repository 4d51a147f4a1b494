using System.Collections;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// A coroutine wait that lasts while keepWaiting is true; whoever holds it clears keepWaiting
	/// to end the wait.
	/// </summary>
	public class YieldInstructionBasic : IYieldInstruction, IEnumerator
	{
		public bool keepWaiting { get; set; }

		public YieldInstructionBasic(bool keepWaiting)
		{
			this.keepWaiting = keepWaiting;
		}

		public object Current { get { return null; } }
		public bool MoveNext() { return keepWaiting; }
		public void Reset() { }
	}
}
