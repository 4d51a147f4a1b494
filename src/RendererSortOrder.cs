using UnityEngine;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Keeps its renderer on the given sorting layer and order.
	/// </summary>
	[ExecuteInEditMode]
	public class RendererSortOrder : MonoBehaviour {
		[SerializeField]
		int sortingLayerID;
		public int orderInLayer;

		public int SortingLayerID {
			get { return sortingLayerID; }
			set {
				sortingLayerID = value;
				apply();
			}
		}

		void OnEnable() {
			apply();
		}

		void LateUpdate() {
			apply();
		}

		void apply() {
			Renderer r = GetComponent<Renderer>();
			if (r != null) {
				r.sortingLayerID = sortingLayerID;
				r.sortingOrder = orderInLayer;
			}
		}
	}
}
