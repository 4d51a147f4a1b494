/*
 * Logical OR over Subconditions: Evaluate returns true at the first true child. A null list counts
 * as true, but an empty list yields false.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	public class GameScriptConditionOr : IGameScriptCondition
	{
		public List<IGameScriptCondition> Subconditions;

		public void Initialize(GameScriptTrigger trigger)
		{
			if (Subconditions != null)
			{
				foreach (var it in Subconditions)
				{
					it.Initialize(trigger);
				}
			}
		}

		public bool Evaluate(ref GameScriptContext context)
		{
			if (Subconditions == null)
			{
				return true;
			}

			foreach (var it in Subconditions)
			{
				if (it.Evaluate(ref context))
				{
					return true;
				}
			}

			return false;
		}
	}
}
