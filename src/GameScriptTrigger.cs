using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// A named rule of a scenario script: on any of its Events, when all its Conditions hold, its
	/// Actions run in order.
	/// </summary>
	public class GameScriptTrigger
	{
		public string Name;
		public GameScriptEventSet Events;
		public List<IGameScriptCondition> Conditions = new List<IGameScriptCondition>();
		public List<IGameScriptAction> Actions = new List<IGameScriptAction>();

		public void AddCondition(IGameScriptCondition condition)
		{
			Conditions.Add(condition);
		}

		public void AddAction(IGameScriptAction action)
		{
			Actions.Add(action);
		}

		public void Initialize(bool isSessionTrigger)
		{
			foreach (var condition in Conditions)
				condition.Initialize(this);
			foreach (var action in Actions)
				action.Initialize(this, isSessionTrigger);
		}

		public bool Evaluate(ref GameScriptContext context)
		{
			foreach (var condition in Conditions)
				if (!condition.Evaluate(ref context))
					return false;
			return true;
		}

		public void Execute(ref GameScriptContext context)
		{
			foreach (var action in Actions)
				action.Execute(ref context);
		}
	}
}
