using UnityEngine;

namespace BrisaTec.Ccg {
	// Marks where a player's pointer is shown on the board
	public class NetCursor : MonoBehaviour {
	}
}
