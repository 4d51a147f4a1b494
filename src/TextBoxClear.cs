using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Attach to [UI Input Field] object. Will make the Input Field clearable
    /// Requires:  object hierarchy created by [Text Box Clear] prefab
    /// </summary>
    public class TextBoxClear : MonoBehaviour
    {
        public InputField TextBox;                   // Field to clear
        public RectTransform Text;                   // TextBox's Text field whose pivot will be adjusted to
                                                     // accommodate for the Clear button's width
        public Button ClearButton;                   // Clear Button

        // Size parameters
        private float TextBoxWidth;
        /// <summary>
        /// Width taken from sizeDelta, which equals the drawn width only when the anchors do not
        /// stretch.
        /// </summary>
        private float ClearButtonWidth;
        private float PivotDx;

        void Awake()
        {
            CalculateSizes();
        }

        /// <summary>
        /// Calculate the sizes of the textbox and the clear button, and the delta pivot x whenever the button becomes active or inactive
        /// </summary>
        public void CalculateSizes()
        {
            ClearButtonWidth = ClearButton.GetComponent<RectTransform>().sizeDelta.x;
            TextBoxWidth = TextBox.GetComponent<RectTransform>().sizeDelta.x;
            // Pivot shift that recenters the text in the narrowed area. Example: box 200, button
            // 40: (1 - 160/200) * 0.5 = 0.1. A zero box width gives 0 to avoid dividing by zero.
            PivotDx = TextBoxWidth != 0
                ? (1f - ((TextBoxWidth - ClearButtonWidth) / TextBoxWidth)) * 0.5f
                : 0;
        }
 
        public void OnTextChanged(string value)
        {
            // The activeSelf checks make each adjustment run once per show or hide, so the shifts
            // never pile up.
            if (!string.IsNullOrEmpty(value) && !ClearButton.gameObject.activeSelf)
            {
                ClearButton.gameObject.SetActive(true);

                // Need to adjust Offsets/Pivots so that visible text is shifted over to the center of the new box area
                var maxOffset = Text.offsetMax.x;
                var minOffset = Text.offsetMin.x;

                Text.pivot = new Vector2(Text.pivot.x + PivotDx, Text.pivot.y);
                // Shrinks the text's right edge by the button width; the same amount is given back
                // when the button hides.
                Text.offsetMax = new Vector2(maxOffset - ClearButtonWidth, Text.offsetMax.y);
                Text.offsetMin = new Vector2(minOffset, Text.offsetMin.y);
            }
            else if (string.IsNullOrEmpty(value) && ClearButton.gameObject.activeSelf)
            {
                ClearButton.gameObject.SetActive(false);

                // Need to adjust Offsets/Pivots so that visible text is shifted over to the center of the new box area
                var maxOffset = Text.offsetMax.x;
                var minOffset = Text.offsetMin.x;
                Text.pivot = new Vector2(Text.pivot.x - PivotDx, Text.pivot.y);
                Text.offsetMax = new Vector2(maxOffset + ClearButtonWidth, Text.offsetMax.y);
                Text.offsetMin = new Vector2(minOffset, Text.offsetMin.y);
            }
        }

        public void Clear()
        {
            // Setting text to empty should raise the field's change event, which hides the button
            // through OnTextChanged if it is wired there.
            TextBox.text = string.Empty;
        }
    }
}
