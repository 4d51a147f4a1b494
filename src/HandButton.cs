/*
 * Connects a Button's click to a caller-supplied action and shows a count in a text label.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	public class HandButton : MonoBehaviour {
		private Button button;
		public Text Count;

		public void SetClickAction(UnityAction action) {
			if (XDebug.Verify((button = GetComponent<Button>()) != null)) {
				// Clearing the listeners first means each call replaces the click action instead
				// of adding to it.
				button.onClick.RemoveAllListeners();
				button.onClick.AddListener(action);
			}
		}

        public void UpdateCount(int count) {
			if (XDebug.Verify(Count != null)) {
				Count.text = count.ToString();
			}
        }
    }
}
