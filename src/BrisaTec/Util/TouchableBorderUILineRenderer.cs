/*
 * Adapts a UI Extensions UILineRenderer to the TouchableBorderLineRenderer base: Color,
 * LineThickness and Points read and write the assigned UILineRenderer directly, so that field must
 * be set before any of them is used.
 */
using UnityEngine;

namespace BrisaTec.Util {
    public class TouchableBorderUILineRenderer : TouchableBorderLineRenderer {
        /// <summary>
        /// Backing renderer for every overridden property.
        /// </summary>
        public UnityEngine.UI.Extensions.UILineRenderer UILineRenderer;

        public override Color Color {
            get { return UILineRenderer.color; }
            set { UILineRenderer.color = value; }
        }

        public override float LineThickness {
            get { return UILineRenderer.LineThickness; }
            set { UILineRenderer.LineThickness = value; }
        }

        public override System.Collections.Generic.List<Vector2> Points {
            get {
                return UILineRenderer.Points;
            }
            set {
                UILineRenderer.Points = value;
            }
        }
    }
}
