using System.Collections;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// A coroutine wait that ends as soon as any of its instructions ends.
	/// </summary>
	public class AnyYieldInstruction : IYieldInstruction, IEnumerator
	{
		private readonly IYieldInstruction[] instructions;

		public AnyYieldInstruction(params IYieldInstruction[] instructions)
		{
			this.instructions = instructions;
		}

		public bool keepWaiting
		{
			get
			{
				foreach (IYieldInstruction instruction in instructions)
				{
					if (instruction == null || !instruction.keepWaiting)
					{
						return false;
					}
				}
				return true;
			}
		}

		public object Current { get { return null; } }
		public bool MoveNext() { return keepWaiting; }
		public void Reset() { }
	}
}
