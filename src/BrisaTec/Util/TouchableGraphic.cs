using UnityEngine.UI;

namespace BrisaTec.Util {
	/// <summary>
	/// An invisible graphic that only catches pointer raycasts over its rect.
	/// </summary>
	public class TouchableGraphic : Graphic {
		protected override void OnPopulateMesh(VertexHelper vh) {
			vh.Clear();
		}
	}
}
