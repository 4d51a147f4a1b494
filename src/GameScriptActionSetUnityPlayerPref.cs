/*
 * Writes Value to Unity PlayerPrefs under Key in a deferred presentation step, choosing the setter
 * by runtime type. A string, int or float is stored and null deletes the key, each followed by
 * PlayerPrefs.Save. Any other type is reported and nothing is saved.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class GameScriptActionSetUnityPlayerPref : IGameScriptAction
	{
		public string Key;
		public object Value;

		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger) { }

		public void Execute(ref GameScriptContext context)
		{
			if (context.Presentation.IsActive)
			{
				context.Presentation.Sequence(IID.None, PresentationChannel.None, 0, () =>
				{
					string stringValue = Value as string;
					bool saveNeeded = true;
					if (stringValue != null)
					{
						PlayerPrefs.SetString(Key, stringValue);
					}
					else if (Value is int)
					{
						PlayerPrefs.SetInt(Key, (int)Value);
					}
					else if (Value is float)
					{
						// Only a boxed float matches here; a boxed double or long falls through to
						// the unhandled branch.
						PlayerPrefs.SetFloat(Key, (float)Value);
					}
					else if (Value == null)
					{
						PlayerPrefs.DeleteKey(Key);
					}
					else
					{
						saveNeeded = false;
						XDebug.Verify(false, "Failed to set unity player prefs key: {0} to value: {1}. Unhandled type: {2}", Key, Value, Value != null ? Value.GetType().ToString() : "(null)");
					}

					if (saveNeeded)
					{
						PlayerPrefs.Save();
					}
				});
			}
		}
	}
}
