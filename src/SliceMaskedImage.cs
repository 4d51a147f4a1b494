using UnityEngine.UI;

namespace BrisaTec.Ccg {
	/// <summary>
	/// A sliced image whose shader shows a second texture (_BackTex) through the sprite's shape.
	/// </summary>
	public class SliceMaskedImage : Image {
	}
}
