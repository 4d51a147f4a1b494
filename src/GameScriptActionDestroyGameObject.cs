/*
 * Script action that, while a presentation is active, queues a step that destroys the game object
 * chosen by the parsed Object expression. The object is looked up when that step runs, not when
 * the action executes.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class GameScriptActionDestroyGameObject : IGameScriptAction
	{
		public string Object;

		private IEval<GameObject> ObjectEval;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
		{
			GameScriptEval.ParseOrLog(Object, out ObjectEval);
		}

		public void Execute(ref GameScriptContext context)
		{
			if (context.Presentation.IsActive)
			{
				if (XDebug.Verify(ObjectEval != null))
				{
					GameScriptContext contextCopy = context;
					context.Presentation.Sequence(default(IID), PresentationChannel.None, 0f, () =>
					{
						UnityEngine.Object.Destroy(GameScriptEval.Evaluate(ObjectEval, ref contextCopy));
					});
				}
			}
		}
	}
}
