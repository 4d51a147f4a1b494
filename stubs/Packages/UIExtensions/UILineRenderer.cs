// Package stand-in for Unity UI Extensions (UILineRenderer): a UI line that keeps its points and thickness; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.UI.Extensions
{
    public class UILineRenderer : MaskableGraphic
    {
        public float LineThickness = 2f;

        /// <summary>
        /// The line's points in local space; the list is kept as given, not copied.
        /// </summary>
        public List<Vector2> Points = new List<Vector2>();
    }
}
