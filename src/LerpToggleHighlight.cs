/*
 * Switches the referenced LerpToggle on for any set style flag and off for None.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class LerpToggleHighlight : Highlight
    {
        public LerpToggleBase LerpToggle;

        public override void SetVisibleStyleFlag( HighlightStyleFlags highlightStyleFlags )
        {
            LerpToggle.IsOn = highlightStyleFlags != HighlightStyleFlags.None;
        }
    }
}
