using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	// An arrow between two visual history tiles, with a style and an icon
	public class VisualHistoryArrow : MonoBehaviour {
		public Image Image;
		public Image Icon;
	}
}
