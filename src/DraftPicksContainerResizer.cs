/*
 * Grows or shrinks a layout element's minimum size between an off and an on size as the base lerp
 * toggle moves.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	public class DraftPicksContainerResizer : LerpToggleBase {

		public RectTransform RectTransform { get; private set; }

		public LayoutElement layoutElement;
		public Vector2 sizeDeltaOn;
		public Vector2 sizeDeltaOff;


		void Awake() {
			RectTransform = GetComponent<RectTransform>();
		}


		protected override void UpdateAffected() {
			if(layoutElement != null) {
				// conversionProportion 0 gives sizeDeltaOff and 1 gives sizeDeltaOn; the x and y
				// go to the minimum width and height.
				var value = Vector2.Lerp(sizeDeltaOff, sizeDeltaOn, conversionProportion);
				layoutElement.minWidth = value.x;
				layoutElement.minHeight = value.y;
			}
		}
	}
}
