using UnityEngine;

namespace BrisaTec.Ccg {
	/// <summary>
	/// A proxy for a prefab with no particular component; Instance is the instance's transform.
	/// </summary>
	[ExecuteInEditMode]
	public class ProxyGameObject : ProxyPrefabBase<Transform> {
	}
}
