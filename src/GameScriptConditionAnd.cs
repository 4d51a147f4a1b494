/*
 * Logical AND over Subconditions: Initialize passes the trigger to each child, and Evaluate stops
 * at the first false. A null list or an empty list both count as true.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	public class GameScriptConditionAnd : IGameScriptCondition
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
				if (it.Evaluate(ref context) == false)
				{
					return false;
				}
			}

			return true;
		}
	}
}
