/*
 * A click on the band panel first goes to ModalStates.TryEscape; only if that declines does the
 * main menu pop its band panel.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
public class MainMenuBandPanel : MonoBehaviour, IPointerClickHandler {
	public void OnPointerClick(PointerEventData eventData) {
		if (!XDebug.Verify(SceneSingleton<MainMenu2>.IsInstantiated)) {
			return;
		}

		if (ModalStates.TryEscape()) {
			return;
		}

		MainMenu2.Instance.TryPopBandPanel();
	}
}
}
