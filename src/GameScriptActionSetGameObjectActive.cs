/*
 * Parses the Object expression once in Initialize, then schedules a presentation step that
 * evaluates it to a GameObject and sets its active state.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class GameScriptActionSetGameObjectActive : IGameScriptAction
	{
		public string Object;
		public bool SetActive;

		IEval<GameObject> ObjectEval;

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
					// A ref parameter cannot be captured by the lambda, so a copy is used; an
					// expression that resolves to null makes the step do nothing.
					GameScriptContext contextCopy = context;
					context.Presentation.Sequence(IID.None, PresentationChannel.None, 0, () =>
					{
						GameObject gameObject = GameScriptEval.Evaluate(ObjectEval, ref contextCopy);
						if (gameObject != null)
						{
							gameObject.SetActive(SetActive);
						}
					});
				}
			}
		}
	}
}
