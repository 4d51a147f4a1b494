/*
 * Sizes a horizontal fill bar and its label from a current and a maximum value. Setting either
 * value, enabling the component or resizing its rect recomputes the display. Nothing is updated
 * while the maximum is zero or negative. InitialMaskSize reserves edge glow at each end so that
 * partial fills stay inside it.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class ProgressBar : MonoBehaviour
	{
		public RectTransform Background;

		public RectTransform Fill;

		public RectTransform Filled;

		public Text Text;

		public RectTransform FillRightAnchor;

		[Tooltip("How much of the image is the initial glow on the edges in pixels.")]
		public float InitialMaskSize;

		[SerializeField]
		private float maximumValue;

		[SerializeField]
		private float currentValue;

		public string TextFormatter = "{0:N0}/{1:N0}";

		public float MaximumValue
		{
			get
			{
				return maximumValue;
			}
			set
			{
				if (maximumValue != value)
				{
					maximumValue = value;
					UpdateDisplay();
				}
			}
		}

		public float CurrentValue
		{
			get
			{
				return currentValue;
			}
			set
			{
				if (currentValue != value)
				{
					currentValue = value;
					UpdateDisplay();
				}
			}
		}

		/// <summary>
		/// A zero maximum counts as complete; otherwise the ratio is clamped to 0..1.
		/// </summary>
		public float CompletedProportion
		{
			get
			{
				if (maximumValue == 0f)
				{
					return 1f;
				}
				return Mathf.Clamp(currentValue / maximumValue, 0f, 1f);
			}
		}

		private void OnEnable()
		{
			UpdateDisplay();
		}

		private void OnRectTransformDimensionsChange()
		{
			UpdateDisplay();
		}

		private void UpdateDisplay()
		{
			if (!(maximumValue <= 0f))
			{
				// Filled is stretched to the full background width on every update.
				float width = Background.rect.width;
				if (XDebug.Verify(Filled != null, default(ParamGuard), "D:\\Jenkins\\workspace\\CCGGit_branches_v16.1\\CCG\\Assets\\Scripts\\GameUi\\ProgressBar.cs", 71))
				{
					Filled.sizeDelta = new Vector2(width, Filled.sizeDelta.y);
				}
				// Partial fill maps the proportion onto the span between the two edge margins.
				// With width 200, InitialMaskSize 10 and proportion 0.5, the fill is 180*0.5+10 =
				// 100, clamped to 10..190. If the margins overlap, a partial fill is 0, and a full
				// bar always takes the whole width.
				float minFillWidth = InitialMaskSize;
				float maxFillWidth = width - InitialMaskSize;
				float fillWidth = 0f;
				if (minFillWidth <= maxFillWidth)
				{
					fillWidth = XMath.Clamp((width - (InitialMaskSize * 2f)) * CompletedProportion + InitialMaskSize, minFillWidth, maxFillWidth);
				}
				if (CompletedProportion >= 1f)
				{
					fillWidth = width;
				}
				Fill.sizeDelta = new Vector2(fillWidth, Fill.sizeDelta.y);
				if (Text != null)
				{
					// TextFormatter receives the current value, then the maximum; the default
					// gives text such as 1,500/3,000 in an English culture.
					Text.text = string.Format(TextFormatter, currentValue, maximumValue);
				}
				if (FillRightAnchor != null)
				{
					// Moves the right-edge marker to the end of the fill.
					FillRightAnchor.anchoredPosition = new Vector2(fillWidth, FillRightAnchor.anchoredPosition.y);
				}
			}
		}
	}
}
