/*
 * Script action that calls a named public method on a game object during the presentation.
 * Initialize parses the Object expression. Execute, which runs only while a presentation is
 * active, queues a step that finds the object and tries the method on the object itself, then on
 * each of its MonoBehaviour components.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class GameScriptActionCallGameObjectFunction : IGameScriptAction
	{
		public string Object;
		public string Function;
		public object[] Arguments;

		private IEval<GameObject> ObjectEval;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
		{
			GameScriptEval.ParseOrLog(Object, out ObjectEval);
		}

		public void Execute(ref GameScriptContext context)
		{
			if (XDebug.Verify(ObjectEval != null) && XDebug.Verify(!string.IsNullOrEmpty(Function)) && context.Presentation.IsActive)
			{
				// A lambda cannot use a ref parameter, so it captures a copy, and the object is
				// resolved when the step runs.
				GameScriptContext contextCopy = context;
				context.Presentation.Sequence(default(IID), PresentationChannel.None, 0f, () =>
				{
					GameObject obj = GameScriptEval.Evaluate(ObjectEval, ref contextCopy);
					if (XDebug.Verify(obj != null))
					{
						if (TryCallFunction(obj, Function, Arguments))
						{
							return;
						}

						MonoBehaviour[] components = obj.GetComponents<MonoBehaviour>();
						foreach (MonoBehaviour current in components)
						{
							if (TryCallFunction(current, Function, Arguments))
							{
								return;
							}
						}

						XDebug.Verify(false, "Failed to find function named: {0} on {1} to call", Function, obj);
					}
				});
			}
		}

		/// <summary>
		/// Type.GetMethod(string) searches only public methods. If the call throws, the exception
		/// is logged and false is returned, so the caller moves on to the next component.
		/// </summary>
		private static bool TryCallFunction(object obj, string name, object[] args)
		{
			System.Reflection.MethodInfo methodInfo = obj.GetType().GetMethod(name);
			if (methodInfo != null)
			{
				try
				{
					methodInfo.Invoke(obj, args);
					return true;
				}
				catch (System.Exception ex)
				{
					XDebug.LogWarning("Exception occurred while invoking {0} on {1}. Ex: {2}", name, obj, ex);
				}
			}

			return false;
		}
	}
}
