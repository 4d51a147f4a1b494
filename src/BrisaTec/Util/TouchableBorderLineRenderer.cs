using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Util {
	/// <summary>
	/// Draws the outline of a touchable border; a subclass hands the values to its line renderer.
	/// </summary>
	public abstract class TouchableBorderLineRenderer : MonoBehaviour {
		public abstract Color Color { get; set; }
		public abstract float LineThickness { get; set; }
		public abstract List<Vector2> Points { get; set; }
	}
}
