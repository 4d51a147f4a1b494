using UnityEngine.UI;

namespace BrisaTec.Util {
	/// <summary>
	/// A graphic that catches pointer raycasts over its rect and draws nothing unless made visible.
	/// </summary>
	public class TouchableGraphic : Graphic {
		bool visible;

		public void SetVisible(bool value) {
			visible = value;
			SetVerticesDirty();
		}

		protected override void OnPopulateMesh(VertexHelper vh) {
			if (visible)
				base.OnPopulateMesh(vh);
			else
				vh.Clear();
		}
	}
}
