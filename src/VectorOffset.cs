using UnityEngine;

namespace BrisaTec.Ccg {
	// An offset set on an object in the editor, for the code that places it
	public class VectorOffset : MonoBehaviour {
		public Vector3 Offset;
	}
}
