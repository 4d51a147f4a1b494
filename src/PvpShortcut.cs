/*
 * Shows a shortcut button while the client reports match-queue activity outside a multiplayer or
 * story match, and titles it by queue type. Start runs updateButtonVisibility and subscribes it to
 * the client's queue-flag changes. That method also picks the onClick action that opens the
 * matching MainMenu2 panel. Clicking raises a confirm dialog whose yes branch reloads MainMenu2
 * and then runs onClick. Cancel, which Escape also triggers, closes the dialog and stamps
 * lastCancel, which freezes visibility updates for 300 seconds.
 */
using System;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;
using XDebug = BrisaTec.XDebug;

namespace BrisaTec.Ccg
{
  public class PvpShortcut : MonoBehaviour
  {
    public XButton Button;
    public Text Title;

    /// <summary>
    /// Id returned by GameDialog.Show; zero means no dialog is open, and every close path in this
    /// class resets it to zero.
    /// </summary>
    private int pvpDialog;
    private Action onClick;
    /// <summary>
    /// Time.time of the last cancel that closed a dialog; zero means there has been none yet.
    /// </summary>
    private float lastCancel;

    public void Cancel()
    {
      if (pvpDialog != 0)
      {
        GameDialog.Hide(pvpDialog);
        pvpDialog = 0;
        lastCancel = Time.time;
      }
    }

    public void Start()
    {
      updateButtonVisibility();

      // Removing first keeps a repeated Start from adding the handler twice.
      GlobalSingleton<ClientController>.Instance.OnMatchQueueActvityFlagsChanged -= updateButtonVisibility;
      GlobalSingleton<ClientController>.Instance.OnMatchQueueActvityFlagsChanged += updateButtonVisibility;
    }

    public void OnDestroy()
    {
      // Only unsubscribes when the singleton still exists.
      if (GlobalSingleton<ClientController>.IsInstantiated)
      {
        GlobalSingleton<ClientController>.Instance.OnMatchQueueActvityFlagsChanged -= updateButtonVisibility;
      }
    }

    public void Update()
    {
      if (Application.isFocused)
      {
        if (Input.GetKeyUp(KeyCode.Escape))
        {
          Cancel();
        }
      }
    }

    public void OnPvpButtonClick()
    {
      // Ignores clicks while a dialog is already open, or before any queue type has set onClick.
      if (pvpDialog != 0 || onClick == null)
      {
        return;
      }

      var yesCallBack = new Action<int>(
        (dialog) =>
        {
          // Clears the id so a later Cancel does not try to hide this dialog again.
          pvpDialog = 0;
          GlobalSingleton<ClientController>.Instance.ClearSceneStack();
          // onClick runs only after MainMenu2 has started, so its IsInstantiated check can find
          // the menu singleton.
          GlobalSingleton<ClientController>.Instance.AfterSceneStarted += (x, y) =>
          { onClick(); };
          GlobalSingleton<ClientController>.Instance.LoadScene("MainMenu2");
        });

      var noCallBack = new Action<int>((dialog) => { Cancel(); });

      pvpDialog = GameDialog.Show(Title.text, Localization.Get("QuickLaunch_PvpButton"), yesCallBack, Localization.Get("Cancel"), noCallBack, -1);
    }

    private void updateButtonVisibility()
    {
      if (SceneSingleton<GameController>.Instance.SGame == null)
      {
        return;
      }

      var inPvpQueue = GlobalSingleton<ClientController>.Instance.MatchQueueActivityFlags != 0u && !BaseGameMode.IsMultiplayerMatchType(SceneSingleton<GameController>.Instance.SGame.GameSetup.MatchType);
      inPvpQueue &= SceneSingleton<GameController>.Instance.SGame.GameSetup.MatchType != MatchType.Story &&
                    GlobalSingleton<ClientController>.Instance.HasMissionState && GlobalSingleton<ClientController>.Instance.GetCurrentStoryMission() == null;
      // Within 300 seconds of a cancel this returns before hiding or showing anything, so the
      // button and title keep their last state; a lastCancel of zero skips the check.
      if (lastCancel > 0 && Time.time - lastCancel < 300)
      {
        return;
      }

      if (!inPvpQueue && pvpDialog != 0)
      {
        GameDialog.Hide(pvpDialog);
        pvpDialog = 0;
      }

      if (inPvpQueue)
      {
        string titleText = null;

        // Checks run 2v2, then 1v1, then arena, so the first flag that is set wins; with none set,
        // titleText stays null and onClick keeps its previous value.
        if (MatchQueueActivityUpdate_FeCl.HasFlag(GlobalSingleton<ClientController>.Instance.MatchQueueActivityFlags, MatchQueueType.TwoHG))
        {
          titleText = "PvpShortcut_2v2";
          onClick = () => { if (SceneSingleton<MainMenu2>.IsInstantiated) SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.Casual2v2); };
        }
        else if (MatchQueueActivityUpdate_FeCl.HasFlag(GlobalSingleton<ClientController>.Instance.MatchQueueActivityFlags, MatchQueueType.OneV1))
        {
          titleText = "PvpShortcut_Versus";
          onClick = () => { if (SceneSingleton<MainMenu2>.IsInstantiated) SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.Casual1v1); };
        }
        else if (MatchQueueActivityUpdate_FeCl.HasFlag(GlobalSingleton<ClientController>.Instance.MatchQueueActivityFlags, MatchQueueType.Arena))
        {
          titleText = "PvpShortcut_Arena";
          onClick = () => { if (SceneSingleton<MainMenu2>.IsInstantiated) SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.Arena); };
        }

        if (XDebug.Verify(Title != null) && titleText != null)
        {
          Title.text = Localization.Get(titleText);
        }
      }

      if (XDebug.Verify(Button != null))
      {
        Button.gameObject.SetActive(inPvpQueue);
      }
    }
  }
}
