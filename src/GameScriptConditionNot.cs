/*
 * Inverts a single subcondition. A missing subcondition fails verification in both Initialize and
 * Evaluate, and Evaluate then returns false.
 */
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class GameScriptConditionNot : IGameScriptCondition
	{
		public IGameScriptCondition Subcondition;

		public void Initialize(GameScriptTrigger trigger)
		{
			if (XDebug.Verify(Subcondition != null))
			{
				Subcondition.Initialize(trigger);
			}
		}

		public bool Evaluate(ref GameScriptContext context)
		{
			return XDebug.Verify(Subcondition != null) && !Subcondition.Evaluate(ref context);
		}
	}
}
