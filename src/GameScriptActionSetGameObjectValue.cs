/*
 * Sets a named property or field on a scripted GameObject by reflection in a deferred presentation
 * step. Initialize parses the Object expression and verifies the action is not on a session
 * trigger. At run time the GameObject itself is tried first, then each of its MonoBehaviour
 * components in order, stopping at the first match.
 */
using System.Reflection;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class GameScriptActionSetGameObjectValue : IGameScriptAction
	{
		public string Object;
		public string FieldName;
		public object Value;

		public IEval<GameObject> ObjectEval;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
		{
			XDebug.Verify(!isSessionTrigger);
			GameScriptEval.ParseOrLog(Object, out ObjectEval);
		}

		public void Execute(ref GameScriptContext context)
		{
			if (XDebug.Verify(ObjectEval != null))
			{
				if (XDebug.Verify(!string.IsNullOrEmpty(FieldName)) && context.Presentation.IsActive)
				{
					GameScriptContext contextCopy = context;
					context.Presentation.Sequence(IID.None, PresentationChannel.None, 0, () =>
					{
						GameObject gameObject = GameScriptEval.Evaluate(ObjectEval, ref contextCopy);
						if (XDebug.Verify(gameObject != null))
						{
							if (!TrySetValue(gameObject, FieldName, Value))
							{
								// Reached only when the GameObject has no public member of that
								// name; the first component that accepts the name wins, and later
								// components are left untouched.
								var components = gameObject.GetComponents<MonoBehaviour>();
								foreach (var component in components)
								{
									if (TrySetValue(component, FieldName, Value))
									{
										return;
									}
								}

								XDebug.Verify(false, "Failed to find property or field named: {0} on {1} to set to {2}", FieldName, gameObject, Value);
							}
						}
					});
				}
			}
		}

		/// <summary>
		/// Matches public properties before public fields, by exact case-sensitive name, and
		/// assigns value to the first match. Returns false when neither exists. The value is passed
		/// as is, with no conversion to the member's type.
		/// </summary>
		static bool TrySetValue(object obj, string name, object value)
		{
			System.Type objType = obj.GetType();

			PropertyInfo[] properties = objType.GetProperties();
			foreach (var it in properties)
			{
				if (name == it.Name)
				{
					it.GetSetMethod().Invoke(obj, new object[] { value });
					return true;
				}
			}

			FieldInfo[] fields = objType.GetFields();
			foreach (var it in fields)
			{
				if (name == it.Name)
				{
					it.SetValue(obj, value);
					return true;
				}
			}

			return false;
		}
	}
}
