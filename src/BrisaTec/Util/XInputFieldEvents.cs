using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace BrisaTec.Util {
	/// <summary>
	/// Events a proxy raises for its input field, set up in the inspector.
	/// </summary>
	[Serializable]
	public class XInputFieldEvents {
		[Serializable]
		public class BaseEvent : UnityEvent<BaseEventData> {
		}

		[Serializable]
		public class StringEvent : UnityEvent<string> {
		}

		public BaseEvent onSelect = new BaseEvent();
		public BaseEvent onDeselect = new BaseEvent();
		public StringEvent onValueChanged = new StringEvent();
		public StringEvent onEndEdit = new StringEvent();
	}
}
