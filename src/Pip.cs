/*
 * A clickable indicator dot tints its Graphic with one of six colors chosen from three flags: on
 * or off, pointer inside, and pressed. Pointer events set these flags through properties whose
 * setters all call updateGraphic, which cross-fades to the chosen color. A click reports the pip's
 * Index through OnClick, so one handler shared by a row of pips can tell which one was hit.
 * Nothing is tinted before Start, which sets started and applies the current state once.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[RequireComponent(typeof(RectTransform))]
	public class Pip : UIBehaviour
		, IPointerEnterHandler
		, IPointerExitHandler
		, IPointerDownHandler
		, IPointerUpHandler
		, IPointerClickHandler
	{
		public Graphic Graphic;
		public Color NormalOffColor;
		public Color HighlightOffColor;
		public Color PressedOffColor;
		public Color NormalOnColor;
		public Color HighlightOnColor;
		public Color PressedOnColor;
		public float CrossFadeTime;
		/// <summary>
		/// Setting this before Start only stores the value; the color is applied when Start runs.
		/// </summary>
		public bool IsOn { get { return isOn; } set { isOn = value; updateGraphic(); } }
		public bool IsPointerInside { get { return isPointerInside; } set { isPointerInside = value; updateGraphic(); } }
		public bool IsPressed { get { return isPressed; } set { isPressed = value; updateGraphic(); } }
		public Action<int> OnClick { get; set; }
		public int Index { get; set; }

		protected override void Start()
		{
			base.Start();
			started = true;
			updateGraphic();
		}

		public void OnPointerEnter( PointerEventData eventData )
		{
			IsPointerInside = true;
		}

		public void OnPointerExit( PointerEventData eventData )
		{
			IsPointerInside = false;
		}

		public void OnPointerDown( PointerEventData eventData )
		{
			IsPressed = true;
		}

		public void OnPointerUp( PointerEventData eventData )
		{
			IsPressed = false;
		}

		public void OnPointerClick( PointerEventData eventData )
		{
			if (OnClick != null)
				OnClick( Index );
		}

		/// <summary>
		/// Size of this object's own RectTransform in local space, looked up with GetComponent on
		/// every read.
		/// </summary>
		public Rect Rect { get
			{
				return GetComponent<RectTransform>().rect;
			} }

		private void updateGraphic()
		{
			if (!started)
				return;

			if (!XDebug.Verify(Graphic != null))
				return;

			Color color;
			if (IsOn)
			{
				// Pressed outranks hover: on, pressed and pointer inside gives PressedOnColor, not
				// HighlightOnColor.
				if (IsPressed)
					color = PressedOnColor;
				else
					color = IsPointerInside ? HighlightOnColor : NormalOnColor;
			}
			else
			{
				if (IsPressed)
					color = PressedOffColor;
				else
					color = IsPointerInside ? HighlightOffColor : NormalOffColor;
			}

			// The third argument makes the fade ignore Time.timeScale, and the last leaves the
			// graphic's alpha alone, so only RGB changes.
			Graphic.CrossFadeColor( color, CrossFadeTime, true, false );
		}

		private bool started;
		private bool isOn;
		private bool isPointerInside;
		private bool isPressed;
	};
}
