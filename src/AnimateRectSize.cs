using UnityEngine;
using UnityEngine.UI;


namespace BrisaTec.Ccg
{
	/// <summary>
	/// Lerps width and/or height from a timeline Value, where 0 gives Start and 1 gives End. For
	/// example, a width of 100 to 200 at 0.25 gives 125.
	/// </summary>
	public class AnimateRectSize : MonoBehaviour
	{
		public float			Value;


		public	RectTransform		Target;

		public	bool				AnimateWidth;
		public	float				WidthStart;
		public	float				WidthEnd;

		public	bool				AnimateHeight;
		public	float				HeightStart;
		public	float				HeightEnd;


		// Cache the Value to avoid changing the Layout every frame
		private float lastValue = float.NaN;


		protected virtual void OnEnable()
		{
			// If target is empty try to animate from self
			if (Target == null)
			{
				Target = GetComponent<RectTransform>();
			}
		}


		public void Update()
		{
			// Detect changes in the timeline 
			if (lastValue != Value)
			{
				// Check if we have somewhere to animate to
				if (Target != null)
				{
					if (AnimateWidth)
					{
						// Value is clamped by Mathf.Lerp, so values outside 0..1 hold at the ends.
						Target.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Lerp(WidthStart, WidthEnd, Value));
					}

					if (AnimateHeight)
					{
						Target.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Lerp(HeightStart, HeightEnd, Value));
					}


					// Toggling the nearest parent LayoutGroup makes it rebuild with the new size.
					LayoutGroup	layoutGroup = Target.GetComponentInParent<LayoutGroup>();

					// Force the parent layout to rebuild
					if (layoutGroup != null)
					{
						layoutGroup.enabled = false;
						layoutGroup.enabled = true;
					}
				}

				// Update the last value
				lastValue = Value;
			}
		}
	}
}
