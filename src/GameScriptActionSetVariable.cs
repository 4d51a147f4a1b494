/*
 * Stores Value under Variable in the context's key-value store at once, not as a presentation
 * step. Without a store nothing happens, and an empty name fails verification.
 */
using BrisaTec;

namespace BrisaTec.Ccg
{
	public class GameScriptActionSetVariable : IGameScriptAction
	{
		public string Variable;
		public object Value;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger) { }

		public void Execute(ref GameScriptContext context)
		{
			if (context.KeyValueStore != null)
			{
				if (XDebug.Verify(!string.IsNullOrEmpty(Variable)))
				{
					context.KeyValueStore[Variable] = Value;
				}
			}
		}
	}
}
