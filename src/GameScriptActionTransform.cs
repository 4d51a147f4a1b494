/*
 * Gives one scripted GameObject the world position and rotation of another. Both expressions are
 * parsed in Initialize. Execution schedules a presentation step that evaluates both and copies the
 * pose only when both resolve.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class GameScriptActionTransform : IGameScriptAction
	{
		public string Object;
		public string Target;

		IEval<GameObject> ObjectEval;
		IEval<GameObject> TargetEval;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
		{
			GameScriptEval.ParseOrLog(Object, out ObjectEval);
			GameScriptEval.ParseOrLog(Target, out TargetEval);
		}

		public void Execute(ref GameScriptContext context)
		{
			if (XDebug.Verify(ObjectEval != null))
			{
				if (XDebug.Verify(TargetEval != null) &&
					context.Presentation.IsActive)
				{
					// The ref context cannot be captured by the lambda, so both evaluations share
					// this copy.
					GameScriptContext contextCopy = context;
					context.Presentation.Sequence(IID.None, PresentationChannel.None, 0, () =>
					{
						GameObject gameObject = GameScriptEval.Evaluate(ObjectEval, ref contextCopy);
						GameObject target = GameScriptEval.Evaluate(TargetEval, ref contextCopy);
						if (XDebug.Verify(gameObject != null))
						{
							if (XDebug.Verify(target != null))
							{
								// Only position and rotation are copied; scale and parent stay as
								// they were.
								gameObject.transform.position = target.transform.position;
								gameObject.transform.rotation = target.transform.rotation;
							}
						}
					});
				}
			}
		}
	}
}
