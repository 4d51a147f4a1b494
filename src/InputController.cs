using System;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Raw input helpers: modifier keys, pointer buttons, pointer down/up events for anyone who
	/// wants a press anywhere on screen, and the names of gamepad inputs.
	/// </summary>
	public class InputController : GlobalSingleton<InputController> {
		public enum EGamepadInput {
			A,
			B,
			X,
			Y,
			LeftBumper,
			RightBumper,
			Back,
			Start,
			LeftStick,
			RightStick,
		}

		public event EventHandler OnPointerDown;
		public event EventHandler OnPointerUp;

		public static CreationParams GetCreationParams() {
			return new CreationParams() { AutoInstantiate = true };
		}

		public static bool IsShiftModifier {
			get { return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); }
		}

		public static bool IsControlModifier {
			get {
				return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
					|| Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
			}
		}

		public static bool IsAltModifier {
			get { return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt); }
		}

		public static bool IsAnyModifier {
			get { return IsShiftModifier || IsControlModifier || IsAltModifier; }
		}

		// Ctrl+C (Cmd+C) pressed this frame
		public static bool IsControlC {
			get { return IsControlModifier && Input.GetKeyDown(KeyCode.C); }
		}

		// The left mouse button, or the first finger on a touch screen
		public static bool IsLMBOrTap0(PointerEventData eventData) {
			return eventData != null && eventData.button == PointerEventData.InputButton.Left && eventData.pointerId <= 0;
		}

		public static bool IsRMB(PointerEventData eventData) {
			return eventData != null && eventData.button == PointerEventData.InputButton.Right;
		}

		// The input manager axis name of a gamepad input, e.g. "Joy1_A"
		public static string GetVirtualInputName(int controllerIndex, EGamepadInput input) {
			return string.Format("Joy{0}_{1}", controllerIndex + 1, input);
		}

		void Update() {
			if (Input.GetMouseButtonDown(0))
				OnPointerDown?.Invoke(this, EventArgs.Empty);
			if (Input.GetMouseButtonUp(0))
				OnPointerUp?.Invoke(this, EventArgs.Empty);
		}
	}
}
