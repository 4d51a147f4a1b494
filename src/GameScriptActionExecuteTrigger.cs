/*
 * Runs another trigger of the current scenario script, found by name, as a deferred step of the
 * active presentation. The trigger runs in its own nested presentation with a fresh context that
 * shares the caller's key-value store.
 */
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class GameScriptActionExecuteTrigger : IGameScriptAction
	{
		public string TriggerName;

		/// <summary>
		/// Set by the first Execute that finds a matching trigger name and reused after that. It
		/// stays null when no name matches, so the search repeats on each call.
		/// </summary>
		GameScriptTrigger CachedTrigger;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger) { }

		public void Execute(ref GameScriptContext context)
		{
			if (XDebug.Verify(!string.IsNullOrEmpty(TriggerName)))
			{
				ScenarioScript scenarioScript = context.SGame.ScenarioScript;
				if (XDebug.Verify(scenarioScript != null))
				{
					if (CachedTrigger == null)
					{
						foreach (var it in scenarioScript.Triggers)
						{
							if (it.Name == TriggerName)
							{
								CachedTrigger = it;
								break;
							}
						}
						XDebug.Verify(CachedTrigger != null, "Failed to find trigger named: {0}", TriggerName);
					}

					if (CachedTrigger != null && context.Presentation.IsActive)
					{
						var sgame = context.SGame;
						// Copied into locals because the lambda cannot capture the ref context.
						var kvs = context.KeyValueStore;
						context.Presentation.Sequence(IID.None, 0f, () =>
						{
							using (var pres = Presentation.Build(sgame, string.Format("ExecuteTrigger.{0}", TriggerName)))
							{
								var triggerContext = GameScriptContext.None(sgame, pres);
								triggerContext.KeyValueStore = kvs;
								scenarioScript.TryExecuteTrigger(CachedTrigger, ref triggerContext);
							}
						});
					}
				}
			}
		}
	}
}
