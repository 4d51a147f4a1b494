/*
 * Drives the replay control bar: speed, pause and timeline-jump buttons that act on GameRecorder
 * and GameController. Show wires the handlers and labels and refreshes the speed buttons. It
 * disables both jump buttons until Update sees a turn change; Update then re-enables them from
 * CanJumpBack and CanJumpForward and redraws the speed text. Speed buttons step
 * GameRecorder.SpeedSetting and are dimmed at its min and max, which keeps it in range. Update
 * also pauses the replay while the settings menu is open.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  public class ReplayUi : XPanel
  {
    #region UI Controls
    public ProxyButton SlowButton;
    public ProxyButton PauseButton;
    public ProxyButton FastButton;

    public ProxyButton JumpBackButton;
    public ProxyButton JumpForwardButton;
    public Text JumpBackText;
    public Text JumpForwardText;
    /// <summary>
    /// Only shown as the jump button labels; the click handlers pass a fixed 15 to JumpTimeline.
    /// </summary>
    public int JumpInterval = 15;

    public Image SlowButtonIcon;
    public Image PauseButtonIcon;
    public Image FastButtonIcon;
    public Sprite PauseIcon;
    public Sprite PlayIcon;

    public Text SpeedText;
    #endregion UI Controls

    /// <summary>
    /// Turn used for the last refresh; -1 makes the first Update with a valid game refresh, as long
    /// as Turn differs from it.
    /// </summary>
    private int lastTurnUpdate = -1;

    public override void Show(bool immediate = false)
    {
      base.Show(immediate);

      ProxyButton.VerifySetButtonClickHandler(PauseButton, clickPause);
      ProxyButton.VerifySetButtonClickHandler(SlowButton, clickSlow);
      ProxyButton.VerifySetButtonClickHandler(FastButton, clickFast);
      ProxyButton.VerifySetButtonClickHandler(JumpBackButton, clickJumpBack);
      ProxyButton.VerifySetButtonClickHandler(JumpForwardButton, clickJumpForward);

      UITextUtility.VerifySetText(JumpBackText, JumpInterval.ToString());
      UITextUtility.VerifySetText(JumpForwardText, JumpInterval.ToString());

      updateControls();
      ProxyButton.VerifySetButtonInteractable(JumpBackButton, false);
      ProxyButton.VerifySetButtonInteractable(JumpForwardButton, false);
    }

    private void Update()
    {
      // The IsPaused test stops SetPause running every frame. Nothing in this class resumes when
      // the menu closes, so only the pause button's toggle unpauses.
      if (GameRecorder.IsReplay && ModalStates.Instance.IsActive(ModalState.SettingsMenu) && !GameRecorder.IsPaused)
      {
        SetPause(true);
      }

      if (GameController.IsGameValid && lastTurnUpdate != SceneSingleton<GameController>.Instance.SGame.Turn)
      {
        lastTurnUpdate = SceneSingleton<GameController>.Instance.SGame.Turn;
        updateText();
        ProxyButton.VerifySetButtonInteractable(JumpBackButton, SceneSingleton<GameController>.Instance.CanJumpBack);
        ProxyButton.VerifySetButtonInteractable(JumpForwardButton, SceneSingleton<GameController>.Instance.CanJumpForward);
      }
    }

    private void SetPause(bool value)
    {
      GameRecorder.SetPause(value);
      if (XDebug.Verify(PauseButtonIcon != null))
      {
        // Reads IsPaused after setting it, so a paused replay shows the play icon.
        var icon = GameRecorder.IsPaused ? PlayIcon : PauseIcon;
        if (XDebug.Verify(icon != null))
        {
          PauseButtonIcon.sprite = icon;
        }
      }

      updateControls();
    }

    private void clickPause()
    {
      if (XDebug.Verify(GameRecorder.IsInstantiated))
      {
        SetPause(!GameRecorder.IsPaused);
      }
    }

    private void clickSlow()
    {
      if (XDebug.Verify(GameRecorder.IsInstantiated))
      {
        // No bounds check here; updateControls disables this button once SpeedSetting reaches
        // MinSpeedSetting.
        --GameRecorder.SpeedSetting;
        updateControls();
      }
    }

    private void clickFast()
    {
      if (XDebug.Verify(GameRecorder.IsInstantiated))
      {
        ++GameRecorder.SpeedSetting;
        updateControls();
      }
    }

    private void clickJumpBack()
    {
      if (XDebug.Verify(GameRecorder.IsInstantiated && GameRecorder.IsReplay))
      {
        SceneSingleton<GameController>.Instance.JumpTimeline(-15f);
      }
    }

    private void clickJumpForward()
    {
      if (XDebug.Verify(GameRecorder.IsInstantiated))
      {
        SceneSingleton<GameController>.Instance.JumpTimeline(15f);
      }
    }

    private void updateText()
    {
      if (XDebug.Verify(SpeedText != null))
      {
        // SpeedSetting indexes the localized format keys, and GameSpeed fills in the number with
        // two significant digits, e.g. 1.5 gives "1.5".
        string state = string.Format(Localization.Get(GameRecorder.ReplaySpeedText[GameRecorder.SpeedSetting]), GameRecorder.GameSpeed.ToString("G2"));
        if (GameRecorder.IsPaused)
        {
          state = state + " " + Localization.Get("ReplaySpeed_Paused");
        }

        if (GameController.IsGameValid)
        {
          // Turn is shown one-based, so Turn 0 reads as turn 1.
          state = state + " " + string.Format(Localization.Get("Replay_TurnIndicator"), SceneSingleton<GameController>.Instance.SGame.Turn + 1);
        }

        SpeedText.text = state;
      }
    }

    private void updateControls()
    {
      setInteractable(SlowButton, SlowButtonIcon, (GameRecorder.SpeedSetting > GameRecorder.MinSpeedSetting));
      setInteractable(FastButton, FastButtonIcon, (GameRecorder.SpeedSetting < GameRecorder.MaxSpeedSetting));

      updateText();
    }

    private void setInteractable(ProxyButton button, Image icon, bool value)
    {
      ProxyButton.VerifySetButtonInteractable(button, value);
      if (XDebug.Verify(icon != null))
      {
        // Disabled buttons keep their colour but drop to 75% alpha.
        icon.color = new Color(1.0f, 1.0f, 1.0f, value ? 1.0f : 0.75f);
      }
    }
  }
}
