/*
 * Event arguments that pair a pointer event type with the Unity pointer data it came from; both
 * fields are readonly and set once in the constructor.
 */
using System;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
	public class PointerEventArgs : EventArgs
	{
		public readonly PointerEventType Type;

		public readonly PointerEventData Data;

		public PointerEventArgs(PointerEventType type, PointerEventData data)
		{
			this.Type = type;
			this.Data = data;
		}
	}
}
