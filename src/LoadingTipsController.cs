/*
 * Shows rotating loading tips while loading is in progress. ShowLoadingTips prepares the tip
 * picker with the player's data and starts a coroutine that swaps between two text/toggle pairs
 * every few seconds. HideLoadingTips stops the coroutine and turns both pairs off. The isShowing
 * flag makes repeated show or hide calls do nothing until the opposite call is made.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg {
public class LoadingTipsController : MonoBehaviour {
	public bool IsShowing {
		get { return isShowing; }
	}

	public void ShowLoadingTips() {
		if (!isShowing) {
			// The picker gets a context built from a placeholder game setup and the current player
			// data. It is initialized on every show, before the coroutine's first Pick.
			var dummyGame = new SGame(GameSetup.CreateDummy());
			SActivationContext activationContext = new SActivationContext(
				dummyGame,
				new PlayerDataSEntityAdapter(ClientController.Instance.PlayerData)
			);

			LoadingTipsPicker.Instance.Initialize(ref activationContext);

			MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref ShowLoadingTipsCoroutine, DoShowLoadingTips());
			isShowing = true;
		}
	}

	public void HideLoadingTips() {
		if (isShowing) {
			MonoBehaviourUtil.SafeStopCoroutine(this, ref ShowLoadingTipsCoroutine);
			if (LoadingTipLerpToggle0 != null) {
				LoadingTipLerpToggle0.IsOn = false;
			}
			if (LoadingTipLerpToggle1) {
				LoadingTipLerpToggle1.IsOn = false;
			}
			isShowing = false;
		}
	}

	private void Awake() {
		// Slot 0 starts as current. The first iteration swaps first, so the first tip appears in
		// slot 1 while slot 0 is turned off.
		LoadingTipTextCurrent = LoadingTipText0;
		LoadingTipTextOff      = LoadingTipText1;
		LoadingTipLerpToggleCurrent = LoadingTipLerpToggle0;
		LoadingTipLerpToggleOff = LoadingTipLerpToggle1;
	}

	private IEnumerator DoShowLoadingTips() {
		while (true) {
			LoadingTipData data = LoadingTipsPicker.Instance.Pick();
			if (data != null) {
				if (XDebug.Verify(LoadingTipTextCurrent != null) &&
				    XDebug.Verify(LoadingTipTextOff != null) &&
				    XDebug.Verify(LoadingTipLerpToggleCurrent != null) &&
				    XDebug.Verify(LoadingTipLerpToggleOff != null)) {
					// Swapping first makes the hidden pair current. The new tip is written there
					// and switched on, while the pair that showed the previous tip is switched
					// off.
					Algorithm.Swap(ref LoadingTipTextCurrent, ref LoadingTipTextOff);
					Algorithm.Swap(ref LoadingTipLerpToggleCurrent, ref LoadingTipLerpToggleOff);
					LoadingTipTextCurrent.text = Localization.Get(data.StringKey);
					LoadingTipLerpToggleCurrent.IsOn = true;
					LoadingTipLerpToggleOff.IsOn = false;
				}
			}

			// The interval is read on every pass, so a changed setting applies from the next tip.
			// A null pick still waits the full interval.
			yield return new WaitForSeconds(GlobalSingleton<GameDatabase>.Instance.uiData.LoadingTipDisplaySeconds);
		}
	}

	public Text LoadingTipText0;
	public Text LoadingTipText1;
	public LerpToggleBase LoadingTipLerpToggle0;
	public LerpToggleBase LoadingTipLerpToggle1;

	private Text LoadingTipTextCurrent;
	private Text LoadingTipTextOff;
	private LerpToggleBase LoadingTipLerpToggleCurrent;
	private LerpToggleBase LoadingTipLerpToggleOff;

	private Coroutine ShowLoadingTipsCoroutine;
	private bool isShowing;
}
}
