using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// The game script of a match: the scenario's triggers (from the mission or setup data, saved
	/// with the game) and the session triggers that daily missions and achievements add each time
	/// a game is set up or resumed (not saved). FireEvent runs every trigger listening to the
	/// event whose conditions hold. The variables the script's actions set live only in memory:
	/// they can hold scene objects (GameScriptActionInstantiatePrefab), which are not saved.
	/// </summary>
	[Serializable]
	public class ScenarioScript
	{
		public List<GameScriptTrigger> Triggers = new List<GameScriptTrigger>();

		[NonSerialized]
		private List<GameScriptTrigger> sessionTriggers = new List<GameScriptTrigger>();
		[NonSerialized]
		private Dictionary<string, object> variables = new Dictionary<string, object>();

		public static void FireEvent(GameScriptContext context)
		{
			ScenarioScript script = context.SGame != null ? context.SGame.ScenarioScript : null;
			if (script == null)
				return;

			foreach (var trigger in script.Triggers)
				if (trigger.Events.HasFlags(context.Event))
					script.TryExecuteTrigger(trigger, ref context);
			foreach (var trigger in script.sessionTriggers)
				if (trigger.Events.HasFlags(context.Event))
					script.TryExecuteTrigger(trigger, ref context);
		}

		/// <summary>
		/// Runs the trigger's actions when its conditions hold; false when they do not.
		/// </summary>
		public bool TryExecuteTrigger(GameScriptTrigger trigger, ref GameScriptContext context)
		{
			if (context.KeyValueStore == null)
				context.KeyValueStore = variables;
			if (!trigger.Evaluate(ref context))
				return false;
			trigger.Execute(ref context);
			return true;
		}

		public void Initialize()
		{
			foreach (var trigger in Triggers)
				trigger.Initialize(false);
		}

		public void ClearSessionTriggers()
		{
			sessionTriggers.Clear();
		}

		public void AddSessionTrigger(GameScriptTrigger trigger)
		{
			sessionTriggers.Add(trigger);
		}

		public void InitializeSessionTriggers()
		{
			foreach (var trigger in sessionTriggers)
				trigger.Initialize(true);
		}

		/// <summary>
		/// Adds the other script's triggers to this one.
		/// </summary>
		public void Merge(ScenarioScript other)
		{
			Triggers.AddRange(other.Triggers);
		}

		/// <summary>
		/// The triggers are shared (they hold no per-game state); the variables are copied, so a
		/// clone's changes stay in the clone.
		/// </summary>
		public ScenarioScript Clone()
		{
			return new ScenarioScript
			{
				Triggers = new List<GameScriptTrigger>(Triggers),
				sessionTriggers = new List<GameScriptTrigger>(sessionTriggers),
				variables = new Dictionary<string, object>(variables),
			};
		}
	}
}
